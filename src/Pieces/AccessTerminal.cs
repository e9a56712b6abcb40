/*
 * A hoverable, usable piece that opens the terminal window linked to the storage core that
 * StorageCore.FindFor returns for the piece's position. Instances with a valid network view join a
 * static registry at Start and leave it on destroy. Hover text and interaction both look the core
 * up again each time they run.
 */
using System.Collections.Generic;
using UnityEngine;
using YggdrasilNetwork.I18n;

namespace YggdrasilNetwork.Pieces
{
    public class AccessTerminal : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Shared registry of live terminals. A terminal enters it only if its network view was
        /// valid at Start.
        /// </summary>
        internal static readonly List<AccessTerminal> All = new List<AccessTerminal>();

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
            return Texts.T("rv_terminal_name");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // Unity's object-to-bool test makes a missing or destroyed core read as false.
            bool hasCore = StorageCore.FindFor(transform.position);
            if (!hasCore)
            {
                return GetHoverName() + "\n<color=red>" + Texts.T("rv_no_core") + "</color>";
            }
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Texts.T("rv_open"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and non-player users are refused. The pattern also binds player for the
            // message below.
            if (hold || !(user is Player player))
            {
                return false;
            }
            // Reports the press as handled while a window is open, so a second window is not
            // opened.
            if (UI.TerminalWindow.IsOpen)
            {
                return true;
            }
            StorageCore core = StorageCore.FindFor(transform.position);
            if (!core)
            {
                player.Message(MessageHud.MessageType.Center, Texts.T("rv_no_core"));
                return false;
            }
            UI.TerminalWindow.Open(this, core);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
