/*
 * Shows a copy of the workbench's area circle around a core or pillar. Start clones the marker
 * from the piece_workbench prefab, sizes its projector and hides it; without that prefab or marker
 * the component does nothing. Each frame, Update decides visibility, refreshes the radius and
 * recolours the renderers.
 */
using UnityEngine;

namespace YggdrasilNetwork.Pieces
{
    /// <summary>
    /// Marcador de alcance: el círculo nativo del banco de trabajo, visible en modo
    /// construcción cerca del núcleo o del pilar, con su radio real.
    /// </summary>
    public class RangeMarker : MonoBehaviour
    {
        private const float ShowDistance = 80f;
        private static readonly Color CoreColor = new Color(0.3f, 0.65f, 1f, 1f);
        private static readonly Color PillarColor = new Color(0.72f, 0.38f, 1f, 1f);

        private ZNetView _nview;
        private StorageCore _core;
        private GameObject _marker;
        private CircleProjector _projector;
        /// <summary>
        /// Starts at -1 so the first Tint always runs. Later calls redo the work only when the
        /// renderer count changes.
        /// </summary>
        private int _tintedSegments = -1;

        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            _core = GetComponent<StorageCore>();
            GameObject bench = ZNetScene.instance ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            CraftingStation station = bench ? bench.GetComponent<CraftingStation>() : null;
            if (!station || !station.m_areaMarker)
            {
                return;
            }
            // Parented to the piece with a reset local pose, so the circle is centred on the
            // piece.
            _marker = Instantiate(station.m_areaMarker, transform);
            _marker.transform.localPosition = Vector3.zero;
            _marker.transform.localRotation = Quaternion.identity;
            _projector = _marker.GetComponentInChildren<CircleProjector>(true);
            if (_projector)
            {
                _projector.m_radius = CurrentRadius();
                // About 4 segments per unit of radius, clamped to 20–200. Radius 10 gives 40,
                // radius 3 gives 20, radius 60 gives 200. The count is set only here, not when
                // Update changes the radius.
                _projector.m_nrOfSegments = Mathf.Clamp(Mathf.CeilToInt(_projector.m_radius * 4f), 20, 200);
            }
            _marker.SetActive(false);
        }

        private float CurrentRadius()
        {
            // A core draws its own Radius; a pillar draws the configured pillar radius.
            return _core ? _core.Radius : YggdrasilPlugin.PillarRadius.Value;
        }

        private void Update()
        {
            if (!_marker)
            {
                return;
            }
            // Always shown without a valid network view. Otherwise it shows only while the local
            // player is in build mode and within 80 units.
            bool show = !_nview || !_nview.IsValid()
                || (Player.m_localPlayer && Player.m_localPlayer.InPlaceMode()
                    && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < ShowDistance);
            if (_marker.activeSelf != show)
            {
                _marker.SetActive(show);
            }
            if (show && _projector)
            {
                _projector.m_radius = CurrentRadius();
            }
            if (show)
            {
                Tint();
            }
        }

        private void Tint()
        {
            Renderer[] renderers = _marker.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == _tintedSegments)
            {
                return;
            }
            _tintedSegments = renderers.Length;
            Color color = _core ? CoreColor : PillarColor;
            foreach (Renderer renderer in renderers)
            {
                // renderer.material gives this renderer its own material copy, so the workbench
                // prefab's shared material keeps its colour.
                Material material = renderer.material;
                if (material.HasProperty("_Color")) { material.SetColor("_Color", color); }
                if (material.HasProperty("_TintColor")) { material.SetColor("_TintColor", color); }
                if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor", color); }
            }
        }
    }
}
