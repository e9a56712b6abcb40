/*
 * A grid cell for the terminal window, built in code: a dark background, an inset icon, an amount
 * label at the bottom right and a quality label at the top left. Show fills the cell from a
 * NetworkItem. Clicks and hover go to the owning TerminalWindow. A static flag records whether the
 * pointer is over any cell. PanelDropTarget sends clicks on the panel itself to
 * StoreDraggedFromCursor.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using YggdrasilNetwork.Network;

namespace YggdrasilNetwork.UI
{
    /// <summary>
    /// Celda del grid: icono + cantidad + calidad. Los clics se delegan en la ventana.
    /// </summary>
    internal class ItemCell : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// One flag shared by every cell: set on enter, cleared on exit.
        /// </summary>
        internal static bool Hovered;
        private TerminalWindow _owner;
        private NetworkItem _item;
        private Image _icon;
        private Text _amount;
        private Text _quality;

        internal static ItemCell Create(Transform parent, TerminalWindow owner)
        {
            // The icon and labels are not raycast targets, so this background image receives all
            // pointer events.
            GameObject go = new GameObject("Cell", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = new Color(0, 0, 0, 0.5f);

            ItemCell cell = go.AddComponent<ItemCell>();
            cell._owner = owner;

            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            RectTransform iconRt = (RectTransform)iconGo.transform;
            iconRt.anchorMin = Vector2.zero;
            iconRt.anchorMax = Vector2.one;
            // Insets the icon 6 pixels from each edge of the cell.
            iconRt.offsetMin = new Vector2(6, 6);
            iconRt.offsetMax = new Vector2(-6, -6);
            cell._icon = iconGo.GetComponent<Image>();
            cell._icon.raycastTarget = false;
            cell._icon.preserveAspect = true;

            cell._amount = MakeLabel(go.transform, TextAnchor.LowerRight, Color.white);
            cell._quality = MakeLabel(go.transform, TextAnchor.UpperLeft, GUIManager.Instance.ValheimOrange);
            return cell;
        }

        private static Text MakeLabel(Transform parent, TextAnchor align, Color color)
        {
            GameObject go = GUIManager.Instance.CreateText("", parent, Vector2.zero, Vector2.one, Vector2.zero,
                GUIManager.Instance.AveriaSerifBold, 13, color, true, Color.black, 0, 0, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(3, 1);
            rt.offsetMax = new Vector2(-3, -1);
            // Looks in children too, because CreateText returns a GameObject whose Text may sit
            // below it.
            Text text = go.GetComponentInChildren<Text>(true);
            text.alignment = align;
            text.raycastTarget = false;
            return text;
        }

        internal void Show(NetworkItem item)
        {
            _item = item;
            gameObject.SetActive(true);

            Sprite sprite = null;
            // Exceptions from GetIcon are swallowed. A null sprite simply hides the icon.
            try { sprite = item.Sample.GetIcon(); } catch { }
            _icon.sprite = sprite;
            _icon.enabled = sprite != null;

            // Amounts of 10000 or more show in thousands with a "k" suffix; smaller amounts show
            // exactly.
            _amount.text = item.Amount >= 10000 ? item.Amount / 1000 + "k" : item.Amount.ToString();
            // Quality 1 or lower shows nothing. Quality 3 shows "★3".
            _quality.text = item.Quality > 1 ? "★" + item.Quality : "";
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks on a cell with no item are ignored.
            if (_item != null)
            {
                _owner.OnCellClick(_item, eventData.button);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Hovered = true;
            if (_item != null)
            {
                _owner.ShowTooltip(_item);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Leaving a cell always clears the flag and restores the help text, even on an empty
            // cell.
            Hovered = false;
            _owner.ShowHelp();
        }
    }

    /// <summary>
    /// Clic en el panel: guarda el item que se está arrastrando con el cursor.
    /// </summary>
    internal class PanelDropTarget : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// A click on the panel background stores whatever item the cursor is dragging.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            TerminalWindow.StoreDraggedFromCursor();
        }
    }
}
