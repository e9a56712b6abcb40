/*
 * A hoverable rune pillar that registers itself in a static list while its network view is valid.
 * Its hover text shows whether StorageCore.FindFor finds a core for its position, and the
 * configured pillar radius.
 */
using System.Collections.Generic;
using UnityEngine;
using YggdrasilNetwork.I18n;

namespace YggdrasilNetwork.Pieces
{
    /// <summary>
    /// Pilar de runas: muestra si está conectado a un núcleo y con qué radio.
    /// </summary>
    public class RunePillar : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Live pillars only. Start adds a pillar when its view is valid, and OnDestroy removes it.
        /// </summary>
        internal static readonly List<RunePillar> All = new List<RunePillar>();

        private void Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                All.Add(this);
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        public string GetHoverName()
        {
            return Texts.T("rv_pillar_name");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            bool connected = StorageCore.FindFor(transform.position);
            // The radius is rounded to a whole number for display, so 12.6 shows as "13".
            string radius = YggdrasilPlugin.PillarRadius.Value.ToString("0");
            string status = connected
                ? "<color=#9cf09c>" + Texts.T("rv_pillar_connected", radius) + "</color>"
                : "<color=red>" + Texts.T("rv_pillar_disconnected") + "</color>";
            return GetHoverName() + "\n" + status;
        }
    }
}
