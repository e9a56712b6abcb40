/*
 * Keeps one terminal panel on the host object and opens it in one of two ways: at a physical
 * terminal, or remotely once a pending linked-chest request is completed through NotifyChanged.
 * While the panel is open, Update closes it if the player dies, moves out of range or hides the
 * inventory. Update also blocks game input while a text field or the amount dialog is in use, and
 * refreshes the aggregated item list from StorageNetwork every half second. RedrawGrid filters and
 * sorts that list into pooled cells. Cell clicks lead to Take or to the amount dialog, and drops
 * from the player inventory lead to Store. Every transfer goes through _network, which is null
 * until the first Refresh after opening.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using YggdrasilNetwork.Items;
using YggdrasilNetwork.Network;
using YggdrasilNetwork.Pieces;

namespace YggdrasilNetwork.UI
{
    /// <summary>Terminal window: drawn inventory grid with item icons.
    /// Left click takes up to a stack; right click extracts exactly one;
    /// ctrl+left extracts a full stack; mouse wheel scrolls when many
    /// distinct items exist. Items are deposited by dragging them from
    /// the player inventory onto the panel, or with the "deposit existing"
    /// button. The panel is placed above the inventory panel.</summary>
    internal class TerminalWindow : MonoBehaviour
    {
        /// <summary>
        /// Distance in meters. A local session closes once the player is farther than this from the
        /// terminal.
        /// </summary>
        private const float MaxDistance = 6f;
        /// <summary>
        /// Seconds between automatic list refreshes. NotifyChanged resets the timer so the list
        /// refreshes on the next frame instead.
        /// </summary>
        private const float RefreshSeconds = 0.5f;
        /// <summary>
        /// For this many seconds after opening, a hidden inventory does not count as a reason to
        /// close.
        /// </summary>
        private const float OpenGraceSeconds = 0.4f;
        /// <summary>
        /// Margin in pixels, used as the left and right inset by most Place calls in Build.
        /// </summary>
        private const float Pad = 12f;
        /// <summary>
        /// Width and height of each grid cell in pixels. Build also derives the column count from
        /// it.
        /// </summary>
        private const float CellSize = 56f;
        /// <summary>
        /// Pixels added to the vanilla container's height to get the panel's height.
        /// </summary>
        private const float ExtraHeight = 150f;

        /// <summary>
        /// The single live window. Create adds the component only once, and every static entry
        /// point goes through this reference.
        /// </summary>
        private static TerminalWindow _instance;

        /// <summary>
        /// Aggregated items from the last Refresh. Filtered builds the grid from it, and PendingMax
        /// reads current amounts from it.
        /// </summary>
        private List<NetworkItem> _items = new List<NetworkItem>();
        /// <summary>
        /// Set by Open for local sessions and cleared for remote ones. Update closes a local
        /// session when this or _core no longer exists.
        /// </summary>
        private AccessTerminal _terminal;
        private StorageCore _core;
        /// <summary>
        /// Selects which distance check Update applies. It also turns on the rune check in
        /// IsProtected.
        /// </summary>
        private bool _remote;
        private bool _open;
        /// <summary>
        /// Time.time when ShowPanel ran, compared with OpenGraceSeconds in Update.
        /// </summary>
        private float _openedAt;
        /// <summary>
        /// Time.time at which Update next calls Refresh. A value of zero forces a refresh on the
        /// next open frame.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Rebuilt on every Refresh and cleared on Close. Take, Store and StoreExisting do nothing
        /// while it is null.
        /// </summary>
        private StorageNetwork _network;

        /// <summary>
        /// Selected tab. Its int value equals the button index used in Build and UpdateTabLabels.
        /// </summary>
        private Category _category = Category.Todo;
        private SortMode _sort = SortMode.Cantidad;
        /// <summary>
        /// Input stays blocked up to and including this frame, two frames past the last frame in
        /// which a text field or the dialog was active.
        /// </summary>
        private int _blockUntilFrame;
        /// <summary>
        /// Last state passed to GUIManager.BlockInput, so that call is made only when the state
        /// changes.
        /// </summary>
        private bool _inputBlocked;

        // Main panel.
        private GameObject _panel;
        private Text _chestsText;
        private InputField _search;
        private Text _footer;
        private readonly List<Text> _categoryLabels = new List<Text>();
        private readonly List<Text> _sortLabels = new List<Text>();

        // Grid. _gridContent is the ScrollRect content; we own its GridLayoutGroup.
        private RectTransform _gridContent;
        /// <summary>
        /// Frame of the last drop handled over the panel. For 30 frames afterwards, cell clicks and
        /// StoreDraggedFromCursor are ignored, so the same click is not also handled as a take or a
        /// second store. The start value of -100 leaves the first frames unguarded.
        /// </summary>
        private int _lastDropFrame = -100;

        // Amount dialog (shown when taking more than one item).
        private GameObject _dialog;
        private Text _dialogTitle;
        private InputField _dialogAmount;
        private Text _dialogTakeLabel;
        /// <summary>
        /// Item the amount dialog is for. HideDialog and Close reset it to null.
        /// </summary>
        private NetworkItem _pending;
        /// <summary>
        /// Pooled cells. The pool only grows, and cells beyond the current filtered list are
        /// deactivated.
        /// </summary>
        private readonly List<ItemCell> _cells = new List<ItemCell>();

        /// <summary>
        /// Accessors to InventoryGui's private drag fields: the item on the cursor, its source
        /// inventory and the dragged amount. TryStoreDragged reads all three.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory =
            AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount =
            AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");

        /// <summary>
        /// The order must follow catKeys in Build, because each tab button casts its index to this
        /// enum.
        /// </summary>
        internal enum Category { Todo, Materiales, Comida, Armas, Armaduras, Herramientas, Otros }
        /// <summary>
        /// The order must follow sortKeys in Build, for the same index cast.
        /// </summary>
        private enum SortMode { Cantidad, Nombre, Tipo }

        /// <summary>
        /// Unity's bool conversion makes this false once the component has been destroyed.
        /// </summary>
        internal static bool IsOpen => _instance && _instance._open;

        internal static void Create(GameObject host)
        {
            if (!_instance)
            {
                _instance = host.AddComponent<TerminalWindow>();
            }
        }

        /// <summary>
        /// Opens locally at a physical terminal. It does nothing before Create has run or while the
        /// vanilla inventory GUI does not exist.
        /// </summary>
        internal static void Open(AccessTerminal terminal, StorageCore core)
        {
            if (!_instance || !InventoryGui.instance)
            {
                return;
            }
            _instance._terminal = terminal;
            _instance._core = core;
            _instance._remote = false;
            _instance.ShowPanel();
        }

        /// <summary>
        /// Infinity makes every distance comparison pass, which removes the range limit for
        /// unlimited opens.
        /// </summary>
        private float CurrentRemoteRange => _remoteUnlimited ? float.PositiveInfinity : RemoteRange;

        /// <summary>Opens the terminal remotely using linked chests, as long
        /// as the chests are within range (or without a range limit when
        /// unlimited). Fetches the linked chests first (one round trip), then
        /// opens once the list arrives.</summary>
        internal static void OpenRemote(bool unlimited = false)
        {
            // A request made while the window is already open is ignored.
            if (!_instance || !InventoryGui.instance || IsOpen) { return; }
            // TryFinishRemoteOpen consumes these flags. It is reached through NotifyChanged.
            _instance._remotePending = true;
            _instance._remoteUnlimited = unlimited;
            LinkedChests.Query(true);
        }

        private bool _remotePending;
        private bool _remoteUnlimited;

        /// <summary>
        /// Runs on every NotifyChanged call but acts only once per OpenRemote. The flag is cleared
        /// before any check, so a failed open needs a new OpenRemote call.
        /// </summary>
        private void TryFinishRemoteOpen()
        {
            if (!_remotePending)
            {
                return;
            }
            _remotePending = false;
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return;
            }
            if (!LinkedChests.HasCore)
            {
                player.Message(MessageHud.MessageType.Center,
                    I18n.Texts.T("rv_no_core_world"));
                return;
            }
            // Example: without the unlimited flag, a distance of 3000 exceeds 2500, so the message
            // shows "3000" and "2500". The message always quotes RemoteRange, even though the
            // comparison uses CurrentRemoteRange.
            float distance = LinkedChests.DistanceToNetwork(player.transform.position);
            if (distance > CurrentRemoteRange)
            {
                player.Message(MessageHud.MessageType.Center,
                    I18n.Texts.T("rv_remote_too_far", distance.ToString("0"),
                        RemoteRange.ToString("0")));
                return;
            }
            // Remote sessions have no terminal. The first entry of StorageCore.All that passes
            // Unity's existence check becomes the core.
            _terminal = null;
            _core = StorageCore.All.FirstOrDefault(c => c);
            _remote = true;
            ShowPanel();
        }

        /// <summary>Maximum distance, in meters, for the remote network. A
        /// generous fixed range covering any normal play area, instead of the
        /// fixed 6 m of the physical terminal.</summary>
        internal const float RemoteRange = 2500f;

        /// <summary>
        /// Shared by both open paths. It marks the window open, forces an immediate refresh, opens
        /// the vanilla inventory, builds the UI on first use, then resets the search, category and
        /// dialog. The sort mode is kept between opens.
        /// </summary>
        private void ShowPanel()
        {
            _open = true;
            _openedAt = Time.time;
            _nextRefresh = 0f;
            InventoryGui gui = InventoryGui.instance;
            // Showing the inventory puts the player's own items next to the panel. From then on
            // Update treats a hidden inventory as a request to close.
            gui.Show(null, 1);
            // Builds on the first open, and again if either the panel or the dialog has been
            // destroyed.
            if (!_panel || !_dialog)
            {
                try
                {
                    Build();
                }
                catch (System.Exception ex)
                {
                    // On failure the partial panel is destroyed and the window stays closed, so
                    // the next open tries Build again.
                    YggdrasilPlugin.Log.LogError("No se pudo construir el panel de la terminal: " + ex);
                    if (_panel) { Destroy(_panel); }
                    _panel = null;
                    _open = false;
                    return;
                }
            }
            _search.text = "";
            _category = Category.Todo;
            HideDialog();
            UpdateTabLabels();
            _panel.SetActive(true);
        }

        /// <summary>
        /// Does nothing when already closed. Otherwise it drops the network, items and pending
        /// dialog item, unblocks input and hides the inventory.
        /// </summary>
        private void Close()
        {
            if (!_open)
            {
                return;
            }
            _open = false;
            _pending = null;
            _network = null;
            _items.Clear();
            if (_panel)
            {
                _panel.SetActive(false);
            }
            // Released here so game controls do not stay blocked after the panel goes away.
            SetInputBlocked(false);
            if (InventoryGui.IsVisible() && InventoryGui.instance)
            {
                // Closes inventory.
                InventoryGui.instance.Hide();
            }
        }

        /// <summary>Stores the item attached to the cursor, unless a drop was
        /// already handled in the last few frames.</summary>
        internal static void StoreDraggedFromCursor()
        {
            // Skips the store when the panel is closed, or when a drop was already handled in the
            // last 30 frames.
            if (!IsOpen || Time.frameCount - _instance._lastDropFrame < 30)
            {
                return;
            }
            _instance.TryStoreDragged();
        }

        /// <summary>Called by the storage network after every change: completes
        /// a pending remote open and forces an immediate list refresh, so a
        /// finished transfer shows up right away instead of on the next
        /// half-second refresh tick.</summary>
        internal static void NotifyChanged()
        {
            if (!_instance)
            {
                return;
            }
            // Zero makes the next Update refresh at once. TryFinishRemoteOpen acts only if
            // OpenRemote left a request pending.
            _instance._nextRefresh = 0f;
            _instance.TryFinishRemoteOpen();
        }

        /// <summary>True while the terminal is open remotely and the item in
        /// question is one of the player's own runes (RuneVault's access or
        /// void rune). Remote mode keeps those in place; depositing them goes
        /// back through the local terminal.</summary>
        internal static bool IsProtected(ItemDrop.ItemData item)
        {
            // Returns false when the window is closed or local, the item is null, or the item has
            // no drop prefab.
            if (!IsOpen || !_instance._remote || item == null || !item.m_dropPrefab)
            {
                return false;
            }
            string prefab = item.m_dropPrefab.name;
            return prefab == AccessRune.AccessPrefab
                || prefab == AccessRune.VoidPrefab;
        }

        internal static void StoreFromInventory(ItemDrop.ItemData item, int amount = -1)
        {
            if (!IsOpen)
            {
                return;
            }
            // An amount of zero or less means the item's whole stack.
            _instance.Store(item, amount <= 0 ? item.m_stack : amount);
        }

        /// <summary>
        /// Each frame while open, in this order: close checks, dialog keys, input blocking, drop
        /// handling, then the timed refresh. Closing returns early, so nothing after it runs on
        /// that frame.
        /// </summary>
        private void Update()
        {
            if (!_open)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // During the grace period only a hidden inventory is ignored. Death, a missing panel
            // or dialog, and distance still close the window.
            bool graceOver = Time.time - _openedAt > OpenGraceSeconds;
            bool closed = !InventoryGui.IsVisible();
            bool badState = !player || player.IsDead() || !_panel || !_dialog;
            // A missing player counts as too far. Remote mode measures to the network against
            // CurrentRemoteRange. Local mode needs the terminal and core to exist, with the player
            // within MaxDistance of the terminal.
            bool tooFar = !player || (_remote
                ? LinkedChests.DistanceToNetwork(player.transform.position) > CurrentRemoteRange
                : !_terminal
                    || !_core
                    || Vector3.Distance(player.transform.position, _terminal.transform.position) > MaxDistance);
            if (badState || (graceOver && closed) || tooFar)
            {
                Close();
                return;
            }

            // Escape cancels the open dialog, and Return or keypad Enter confirms it.
            if (_dialog.activeSelf)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    HideDialog();
                }
                else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    ConfirmDialog();
                }
            }

            // Example: if the search is focused on frame 100, input stays blocked through frame
            // 102. Frame 103 is unblocked only if nothing refocused in between.
            if (_search.isFocused || _dialog.activeSelf || (_dialogAmount && _dialogAmount.isFocused))
            {
                _blockUntilFrame = Time.frameCount + 2;
            }
            SetInputBlocked(Time.frameCount <= _blockUntilFrame);

            // Left click over the panel while an item is attached to the
            // cursor stores it.
            if (Input.GetMouseButtonDown(0) && PointerOverPanel() && TryStoreDragged())
            {
                _lastDropFrame = Time.frameCount;
                if (YggdrasilPlugin.DebugLog.Value)
                {
                    YggdrasilPlugin.Log.LogInfo("[Debug] Objeto arrastrado soltado sobre el panel.");
                }
            }

            // Both the timer and NotifyChanged lead here.
            if (Time.time >= _nextRefresh)
            {
                Refresh(player);
            }
        }

        /// <summary>True if the mouse pointer is inside the terminal panel.</summary>
        private bool PointerOverPanel()
        {
            // Without a panel, the pointer always counts as outside.
            RectTransform rt = _panel ? (RectTransform)_panel.transform : null;
            if (!rt)
            {
                return false;
            }
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for the hit test, while other
            // render modes use the canvas's world camera.
            Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam);
        }

        /// <summary>
        /// Schedules the next tick first, then rebuilds the network for the current core and local
        /// player. The item list is replaced as a whole, and the grid is redrawn.
        /// </summary>
        private void Refresh(Player player)
        {
            _nextRefresh = Time.time + RefreshSeconds;

            _network = StorageNetwork.For(_core, player.GetPlayerID());
            _items = _network.AggregateItems();
            _chestsText.text = I18n.Texts.T("rv_chests", _network.ChestCount);
            RedrawGrid();
        }

        private void SetInputBlocked(bool block)
        {
            if (block == _inputBlocked)
            {
                return;
            }
            _inputBlocked = block;
            GUIManager.BlockInput(block);
        }

        /// <summary>
        /// Creates the panel as the sibling right after the vanilla container, aligned with the
        /// container's top edge and ExtraHeight taller. It lays out, top to bottom, the header,
        /// search, tabs, the sort and deposit row, the scrolling grid and the footer. Place
        /// positions each element in pixels from the panel's top-left corner. The panel ends
        /// inactive until ShowPanel activates it.
        /// </summary>
        private void Build()
        {
            if (_panel)
            {
                Destroy(_panel);
            }
            _cells.Clear();
            InventoryGui gui = InventoryGui.instance;
            RectTransform container = gui.m_container;

            _panel = new GameObject("RuneVaultPanel", typeof(RectTransform));
            RectTransform rt = (RectTransform)_panel.transform;
            rt.SetParent(container.parent, false);
            // Anchor and pivot must match the container's top edge exactly,
            // otherwise the panel renders at the bottom of the screen.
            rt.anchorMin = container.anchorMin;
            rt.anchorMax = container.anchorMax;
            rt.pivot = new Vector2(container.pivot.x, 1f);
            // Example: with a container pivot y of 0.5 and a height of 400, the offset is 200,
            // which moves the panel's top-pivot point from the container's center to its top edge.
            rt.anchoredPosition = container.anchoredPosition
                + new Vector2(0f, container.rect.height * (1f - container.pivot.y));
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, container.rect.width);
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, container.rect.height + ExtraHeight);
            // Placed right after the container in sibling order, so the panel draws on top of it.
            rt.SetSiblingIndex(container.GetSiblingIndex() + 1);
            // vanilla SplitDialog lives under the panel parent and draws later.
            if (gui.m_splitDialog && gui.m_splitDialog.transform.parent == rt.parent)
            {
                // Later siblings draw on top, so moving the vanilla split dialog last keeps it
                // visible above the new panel.
                gui.m_splitDialog.transform.SetAsLastSibling();
            }

            float w = rt.rect.width;
            float h = rt.rect.height;

            GameObject wood = GUIManager.Instance.CreateWoodpanel(
                rt, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, false);
            Stretch((RectTransform)wood.transform);
            wood.AddComponent<PanelDropTarget>();

            // The title takes the left 65% of the width. The chest count fills the rest,
            // right-aligned and inset by Pad.
            Place(MakeText(I18n.Texts.T("rv_title"), rt, 18, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft).rectTransform,
                Pad, 8f, w * 0.65f, 26f);
            _chestsText = MakeText("", rt, 15, Color.white, TextAnchor.MiddleRight);
            Place(_chestsText.rectTransform, w * 0.65f, 8f, w * 0.35f - Pad, 26f);

            GameObject search = GUIManager.Instance.CreateInputField(rt, Vector2.zero, Vector2.zero, Vector2.zero,
                InputField.ContentType.Standard, I18n.Texts.T("rv_search"), 16, 100f, 30f);
            _search = search.GetComponentInChildren<InputField>(true);
            _search.characterLimit = 32;
            // Every keystroke re-filters the grid at once, without waiting for the next refresh
            // tick.
            _search.onValueChanged.AddListener(_ => RedrawGrid());
            // The search box width leaves 40 pixels at the right for the clear button.
            Place((RectTransform)search.transform, Pad, 38f, w - Pad * 2f - 40f, 30f);

            Place((RectTransform)MakeButton("X", rt, () => { _search.text = ""; RedrawGrid(); }).transform,
                w - Pad - 34f, 38f, 34f, 30f);

            // Category tabs.
            string[] catKeys = { "rv_cat_all", "rv_cat_materials", "rv_cat_food", "rv_cat_weapons", "rv_cat_armor", "rv_cat_tools", "rv_cat_other" };
            // Example: a width of 600 gives (600 - 24) / 7, about 82.3 pixels per tab, and each
            // button is 2 pixels narrower to leave a gap.
            float catW = (w - Pad * 2f) / catKeys.Length;
            _categoryLabels.Clear();
            for (int i = 0; i < catKeys.Length; i++)
            {
                // Copies the loop variable so each lambda captures its own index.
                int index = i;
                GameObject cat = MakeButton(I18n.Texts.T(catKeys[i]), rt, () =>
                {
                    _category = (Category)index;
                    UpdateTabLabels();
                    RedrawGrid();
                }, 12);
                Place((RectTransform)cat.transform, Pad + i * catW, 74f, catW - 2f, 28f);
                _categoryLabels.Add(cat.GetComponentInChildren<Text>());
            }

            // Sort selector and deposit existing.
            string[] sortKeys = { "rv_sort_amount", "rv_sort_name", "rv_sort_type" };
            float sortW = 80f;
            _sortLabels.Clear();
            for (int i = 0; i < sortKeys.Length; i++)
            {
                int index = i;
                GameObject s = MakeButton(I18n.Texts.T(sortKeys[i]), rt, () =>
                {
                    _sort = (SortMode)index;
                    UpdateTabLabels();
                    RedrawGrid();
                }, 12);
                Place((RectTransform)s.transform, Pad + i * (sortW + 2f), 106f, sortW, 26f);
                _sortLabels.Add(s.GetComponentInChildren<Text>());
            }
            GameObject deposit = MakeButton(I18n.Texts.T("rv_store_existing"), rt, StoreExisting, 12);
            // The deposit button starts after three 80-pixel sort buttons, each with a 2-pixel
            // gap, plus 6 more pixels: x = 12 + 246 + 6 = 264. It fills the remaining width up to
            // the right margin.
            Place((RectTransform)deposit.transform, Pad + sortKeys.Length * (sortW + 2f) + 6f, 106f,
                w - Pad * 2f - (sortKeys.Length * (sortW + 2f) + 6f), 26f);

            // Scrollable grid.
            GameObject scrollHost = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            RectTransform scrollRt = (RectTransform)scrollHost.transform;
            scrollRt.SetParent(rt, false);
            // The grid area starts 138 pixels from the top and leaves 40 pixels at the bottom for
            // the footer.
            Place(scrollRt, Pad, 138f, w - Pad * 2f, h - 138f - 40f);
            scrollHost.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);

            RectTransform viewport = (RectTransform)new GameObject("Viewport",
                typeof(RectTransform), typeof(RectMask2D)).transform;
            viewport.SetParent(scrollRt, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            // The 14-pixel right inset leaves room for the 10-pixel scrollbar anchored to the
            // right edge.
            viewport.offsetMax = new Vector2(-14f, 0f);

            GameObject content = new GameObject("Content", typeof(RectTransform));
            _gridContent = (RectTransform)content.transform;
            _gridContent.SetParent(viewport, false);

            // Custom vertical scrollbar drawn next to the grid, styled with
            // JotunnLib's scrollbar style so it matches the rest of the UI.
            GameObject scrollbarHost = new GameObject("Scrollbar",
                typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            RectTransform scrollbarRt = (RectTransform)scrollbarHost.transform;
            scrollbarRt.SetParent(scrollRt, false);
            scrollbarRt.anchorMin = new Vector2(1f, 0f);
            scrollbarRt.anchorMax = new Vector2(1f, 1f);
            scrollbarRt.pivot = new Vector2(1f, 0.5f);
            scrollbarRt.sizeDelta = new Vector2(10f, 0f);
            scrollbarRt.anchoredPosition = Vector2.zero;

            RectTransform slidingArea = (RectTransform)new GameObject("Sliding Area",
                typeof(RectTransform)).transform;
            slidingArea.SetParent(scrollbarRt, false);
            slidingArea.anchorMin = Vector2.zero;
            slidingArea.anchorMax = Vector2.one;
            slidingArea.offsetMin = slidingArea.offsetMax = Vector2.zero;

            GameObject handleObj = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            RectTransform handleRt = (RectTransform)handleObj.transform;
            handleRt.SetParent(slidingArea, false);
            handleRt.anchorMin = Vector2.zero;
            handleRt.anchorMax = Vector2.one;
            handleRt.offsetMin = handleRt.offsetMax = Vector2.zero;

            Scrollbar scrollbar = scrollbarHost.GetComponent<Scrollbar>();
            scrollbar.handleRect = handleRt;
            scrollbar.targetGraphic = handleObj.GetComponent<Image>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            // Styling failures are ignored; the scrollbar still works unstyled.
            try
            {
                GUIManager.Instance.ApplyScrollbarStyle(scrollbar);
            }
            catch
            {
            }
            ScrollRect scroll = scrollHost.GetComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = _gridContent;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 120f;
            scroll.verticalScrollbar = scrollbar;
            // Clamped movement with a permanent scrollbar keeps the grid from scrolling past its
            // content.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;

            // Remove any LayoutGroup on the content other than the grid.
            foreach (LayoutGroup lg in _gridContent.GetComponents<LayoutGroup>())
            {
                if (!(lg is GridLayoutGroup))
                {
                    DestroyImmediate(lg);
                }
            }
            GridLayoutGroup grid = _gridContent.GetComponent<GridLayoutGroup>();
            if (!grid)
            {
                grid = _gridContent.gameObject.AddComponent<GridLayoutGroup>();
            }
            // Pin the content to the top of the viewport and let the grid grow
            // downward, otherwise a vertical-center layout can push the first
            // cells off the visible top edge.
            _gridContent.anchorMin = new Vector2(0f, 1f);
            _gridContent.anchorMax = new Vector2(1f, 1f);
            _gridContent.pivot = new Vector2(0f, 1f);
            _gridContent.anchoredPosition = Vector2.zero;
            _gridContent.sizeDelta = Vector2.zero;

            // The inner width subtracts both margins and the 14-pixel scrollbar inset.
            float innerWidth = w - Pad * 2f - 14f;
            const float cellSpacing = 4f;
            // Subtracts the grid's 4 + 4 padding, and adds one spacing because the last column has
            // no gap after it. Example: w = 600 gives innerWidth 562, so (562 - 8 + 4) / 60 = 9.3,
            // which floors to 9 columns. The result is never below one column.
            int columns = Mathf.Max(1, Mathf.FloorToInt((innerWidth - 8f + cellSpacing) / (CellSize + cellSpacing)));
            grid.cellSize = new Vector2(CellSize, CellSize);
            grid.spacing = new Vector2(cellSpacing, cellSpacing);
            grid.padding = new RectOffset(4, 4, 4, 4);
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.childAlignment = TextAnchor.UpperLeft;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;

            ContentSizeFitter gridFitter = _gridContent.GetComponent<ContentSizeFitter>();
            if (!gridFitter)
            {
                gridFitter = _gridContent.gameObject.AddComponent<ContentSizeFitter>();
            }
            // The content height follows the number of rows, which is what gives the ScrollRect
            // something to scroll.
            gridFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _footer = MakeText("", rt, 13, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
            Place(_footer.rectTransform, Pad, h - 38f, w - Pad * 2f, 32f);
            ShowHelp();

            // Built last so the dialog sits above every other panel child.
            BuildDialog(rt, w, h);
            UpdateTabLabels();
            _panel.SetActive(false);
        }

        private void BuildDialog(RectTransform parent, float width, float height)
        {
            // A full-panel dimmer. Its Image catches clicks, so the grid behind it cannot be used
            // while the dialog is open.
            _dialog = new GameObject("AmountDialog", typeof(RectTransform), typeof(Image));
            RectTransform root = (RectTransform)_dialog.transform;
            root.SetParent(parent, false);
            Stretch(root);
            _dialog.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);

            float bw = 320f;
            float bh = 160f;
            // A 320 by 160 box centered in the panel. Every Place below measures from the box's
            // top-left corner.
            RectTransform box = (RectTransform)GUIManager.Instance.CreateWoodpanel(
                root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, bw, bh, false).transform;

            _dialogTitle = MakeText("", box, 15, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleCenter);
            Place(_dialogTitle.rectTransform, 10f, 10f, bw - 20f, 24f);

            // AddPending steps from the clamped current value, so the minus button stops at 1.
            Place((RectTransform)MakeButton("-", box, () => AddPending(-1)).transform, 60f, 40f, 34f, 30f);

            GameObject input = GUIManager.Instance.CreateInputField(box, Vector2.zero, Vector2.zero, Vector2.zero,
                InputField.ContentType.IntegerNumber, "", 16, 100f, 30f);
            _dialogAmount = input.GetComponentInChildren<InputField>(true);
            // Six digits is the upper bound on what can be typed. PendingValue still clamps the
            // number to the available amount.
            _dialogAmount.characterLimit = 6;
            // The take button label follows every edit, including the ones SetPending writes.
            _dialogAmount.onValueChanged.AddListener(_ => UpdateTakeLabel());
            Place((RectTransform)input.transform, 100f, 40f, 120f, 30f);

            Place((RectTransform)MakeButton("+", box, () => AddPending(1)).transform, 226f, 40f, 34f, 30f);

            // The index order fixes the cases in QuickPending: 0 is one, 1 is ten, 2 is half, 3 is
            // a stack, and the rest is all.
            string[] quickKeys = { "1", "10", "rv_half", "rv_stack", "rv_all" };
            float qw = (bw - 20f) / quickKeys.Length;
            for (int i = 0; i < quickKeys.Length; i++)
            {
                int index = i;
                // Keys starting with rv_ are translated, while numeric labels are shown as
                // written.
                string labelText = quickKeys[i].StartsWith("rv_") ? I18n.Texts.T(quickKeys[i]) : quickKeys[i];
                GameObject q = MakeButton(labelText, box, () => QuickPending(index), 12);
                Place((RectTransform)q.transform, 10f + i * qw, 78f, qw - 4f, 26f);
            }

            GameObject take = MakeButton("", box, ConfirmDialog);
            _dialogTakeLabel = take.GetComponentInChildren<Text>();
            // The take and cancel buttons share the box width. Each is (320 - 30) / 2 = 145 pixels
            // wide, with 10-pixel outer margins.
            Place((RectTransform)take.transform, 10f, 114f, (bw - 30f) / 2f, 32f);
            GameObject cancel = MakeButton(I18n.Texts.T("rv_cancel"), box, HideDialog);
            Place((RectTransform)cancel.transform, 20f + (bw - 30f) / 2f, 114f, (bw - 30f) / 2f, 32f);

            _dialog.SetActive(false);
        }

        /// <summary>
        /// Does nothing before Build has run or while the window is closed. Otherwise it grows the
        /// pool to the filtered count, fills cells in list order and hides the surplus.
        /// </summary>
        private void RedrawGrid()
        {
            if (!_panel || !_open)
            {
                return;
            }
            List<NetworkItem> list = Filtered();
            while (_cells.Count < list.Count)
            {
                _cells.Add(ItemCell.Create(_gridContent, this));
            }
            for (int i = 0; i < _cells.Count; i++)
            {
                if (i < list.Count)
                {
                    _cells[i].Show(list[i]);
                }
                else
                {
                    _cells[i].gameObject.SetActive(false);
                }
            }
            // Tells an empty network apart from a filter that matches nothing. When items are
            // shown, the help text returns unless ItemCell.Hovered is set.
            if (list.Count == 0)
            {
                _footer.text = _items.Count == 0 ? I18n.Texts.T("rv_empty") : I18n.Texts.T("rv_no_match");
            }
            else if (!ItemCell.Hovered)
            {
                ShowHelp();
            }
        }

        /// <summary>
        /// Filters by tab, then by a case-insensitive substring match on the localized name, then
        /// sorts. Amount sort is the default case, so any other mode value sorts by descending
        /// amount. LINQ ordering is stable, so ties keep the order of the aggregated list.
        /// </summary>
        private List<NetworkItem> Filtered()
        {
            IEnumerable<NetworkItem> list = _items;
            if (_category != Category.Todo)
            {
                list = list.Where(i => CategoryOf(i.Sample) == _category);
            }
            // The search text is trimmed and lower-cased. A blank search applies no name filter.
            string filter = _search ? _search.text.Trim().ToLowerInvariant() : "";
            if (filter.Length > 0)
            {
                list = list.Where(i => Localize(i.Name).ToLowerInvariant().Contains(filter));
            }
            switch (_sort)
            {
                case SortMode.Nombre:
                    list = list.OrderBy(i => Localize(i.Name));
                    break;
                case SortMode.Tipo:
                    // Type sort follows the Category enum order, then the localized name within
                    // each category.
                    list = list.OrderBy(i => CategoryOf(i.Sample)).ThenBy(i => Localize(i.Name));
                    break;
                default:
                    list = list.OrderByDescending(i => i.Amount);
                    break;
            }
            return list.ToList();
        }

        private void UpdateTabLabels()
        {
            for (int i = 0; i < _categoryLabels.Count; i++)
            {
                // The selected tab and sort button are drawn in orange, and the others in white.
                _categoryLabels[i].color = i == (int)_category
                    ? GUIManager.Instance.ValheimOrange : Color.white;
            }
            for (int i = 0; i < _sortLabels.Count; i++)
            {
                _sortLabels[i].color = i == (int)_sort
                    ? GUIManager.Instance.ValheimOrange : Color.white;
            }
        }

        internal void ShowHelp()
        {
            _footer.text = I18n.Texts.T("rv_help_take") + "\n" + I18n.Texts.T("rv_help_store");
        }

        internal void ShowTooltip(NetworkItem item)
        {
            string name = Localize(item.Name);
            // Example: an item with quality 3 and amount 12 shows its name, the level text and "×
            // 12". Quality 1 omits the level.
            _footer.text = item.Quality > 1
                ? $"{name} ({I18n.Texts.T("rv_level", item.Quality)}) × {item.Amount}"
                : $"{name} × {item.Amount}";
        }

        /// <summary>
        /// Checks run in order. A recent drop blocks the click, an item on the cursor is stored
        /// instead, and an open dialog ignores the click. Example with 120 wood and a max stack of
        /// 50: right click takes 1, ctrl+left takes 50, and plain left opens the dialog preset to
        /// 50. With an amount of 1, left click takes it directly. Other buttons do nothing.
        /// </summary>
        internal void OnCellClick(NetworkItem item, PointerEventData.InputButton button)
        {
            if (Time.frameCount - _lastDropFrame < 30)
            {
                return;
            }
            if (TryStoreDragged())
            {
                return;
            }
            if (_dialog.activeSelf)
            {
                return;
            }
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Floored at 1, so ctrl+left always asks for a positive amount.
            int stack = Mathf.Max(1, item.Sample.m_shared.m_maxStackSize);
            if (button == PointerEventData.InputButton.Right)
            {
                Take(item, 1);
            }
            else if (button == PointerEventData.InputButton.Left && ctrl)
            {
                Take(item, Mathf.Min(stack, item.Amount));
            }
            else if (button == PointerEventData.InputButton.Left && item.Amount <= 1)
            {
                Take(item, 1);
            }
            else if (button == PointerEventData.InputButton.Left)
            {
                ShowDialog(item);
            }
        }

        /// <summary>If a dragged item is attached to the cursor, stores it in
        /// the network completely (dropping it over the panel).</summary>
        internal bool TryStoreDragged()
        {
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (!gui || !player)
            {
                return false;
            }
            ItemDrop.ItemData dragged = DragItem(gui);
            if (dragged == null)
            {
                return false;
            }
            // Only items coming from the player's own inventory are stored.
            if (DragInventory(gui) == player.GetInventory())
            {
                // The dragged amount can be a split part of the stack. Store clamps it to the
                // item's stack.
                Store(dragged, DragAmount(gui));
            }
            // Clear the drag so nothing is left attached to the cursor.
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(gui, new object[] { null, null, 1 });
            return true;
        }

        private void ShowDialog(NetworkItem item)
        {
            _pending = item;
            // The preset is one stack, or the whole amount if that is smaller.
            int stack = Mathf.Max(1, item.Sample.m_shared.m_maxStackSize);
            _dialogTitle.text = I18n.Texts.T("rv_take_title", Localize(item.Name), item.Amount);
            SetPending(Mathf.Min(stack, item.Amount));
            _dialog.SetActive(true);
            // Last in sibling order, so the dialog draws over the grid cells.
            _dialog.transform.SetAsLastSibling();
        }

        private void HideDialog()
        {
            _pending = null;
            if (_dialog)
            {
                _dialog.SetActive(false);
            }
        }

        /// <summary>
        /// Takes the current amount from the latest _items entry that matches the pending sample,
        /// so refreshes while the dialog is open change the upper bound. If no entry matches, it
        /// falls back to the snapshot taken when the dialog opened. It is never below 1, and it is
        /// 1 when nothing is pending.
        /// </summary>
        private int PendingMax =>
            _pending == null ? 1 : Mathf.Max(1, (_items.FirstOrDefault(i => i.Matches(_pending.Sample)) ?? _pending).Amount);

        /// <summary>
        /// Text that does not parse becomes 1. Example with 120 available: "999" gives 120, and "0"
        /// gives 1.
        /// </summary>
        private int PendingValue => int.TryParse(_dialogAmount.text, out int n) ? Mathf.Clamp(n, 1, PendingMax) : 1;

        private void SetPending(int n)
        {
            // Writing the text also fires onValueChanged, which runs UpdateTakeLabel as well.
            _dialogAmount.text = Mathf.Clamp(n, 1, PendingMax).ToString();
            UpdateTakeLabel();
        }

        private void AddPending(int delta)
        {
            // Example: 5 becomes 6. At the maximum the clamp in SetPending keeps the value
            // unchanged.
            SetPending(PendingValue + delta);
        }

        private void QuickPending(int index)
        {
            if (_pending == null)
            {
                return;
            }
            int stack = Mathf.Max(1, _pending.Sample.m_shared.m_maxStackSize);
            switch (index)
            {
                case 0: SetPending(1); break;
                case 1: SetPending(10); break;
                // Half of 120 is 60. Half of 1 is 0, which SetPending clamps up to 1.
                case 2: SetPending(PendingMax / 2); break;
                // A full stack can exceed what is available, and SetPending clamps it to
                // PendingMax.
                case 3: SetPending(stack); break;
                default: SetPending(PendingMax); break;
            }
        }

        private void UpdateTakeLabel()
        {
            if (_dialogTakeLabel)
            {
                _dialogTakeLabel.text = I18n.Texts.T("rv_take_n", PendingValue);
            }
        }

        private void ConfirmDialog()
        {
            if (_pending == null)
            {
                return;
            }
            // Copied first, because HideDialog sets _pending to null.
            NetworkItem item = _pending;
            int wanted = PendingValue;
            HideDialog();
            Take(item, wanted);
        }

        /// <summary>
        /// Asks the network for the amount. Only a result of zero shows the failure message, so
        /// partial takes pass silently.
        /// </summary>
        private void Take(NetworkItem item, int wanted)
        {
            Player player = Player.m_localPlayer;
            if (!player || _network == null || wanted <= 0)
            {
                return;
            }
            int removed = _network.RequestTake(player, item, wanted);
            if (removed == 0)
            {
                player.Message(MessageHud.MessageType.Center, I18n.Texts.T("rv_take_failed"));
            }
        }

        /// <summary>
        /// Refuses equipped items and protected runes with a message. Otherwise it asks for at most
        /// the item's current stack, and warns only when nothing was deposited.
        /// </summary>
        private void Store(ItemDrop.ItemData item, int amount)
        {
            Player player = Player.m_localPlayer;
            if (!player || _network == null)
            {
                return;
            }
            if (player.IsItemEquiped(item))
            {
                player.Message(MessageHud.MessageType.Center, I18n.Texts.T("rv_store_equipped"));
                return;
            }
            // In remote mode the player's own runes are kept out of the
            // network; depositing them is still possible from the terminal
            // itself while standing there.
            if (IsProtected(item))
            {
                player.Message(MessageHud.MessageType.Center, I18n.Texts.T("rv_store_rune_in_use"));
                return;
            }
            int deposited = _network.RequestStore(player, item, Mathf.Min(amount, item.m_stack));
            if (YggdrasilPlugin.DebugLog.Value)
            {
                YggdrasilPlugin.Log.LogInfo($"[Debug] Guardar {item.m_shared.m_name} x{amount} (a distancia: {_remote}) → {deposited} enviados.");
            }
            if (deposited == 0)
            {
                player.Message(MessageHud.MessageType.Center, I18n.Texts.T("rv_store_failed", Localize(item.m_shared.m_name)));
            }
        }

        private void StoreExisting()
        {
            Player player = Player.m_localPlayer;
            if (!player || _network == null)
            {
                return;
            }
            // Asks the network to deposit from the player's inventory, and reports only when the
            // result is zero.
            int stored = _network.RequestStoreExisting(player);
            if (stored == 0)
            {
                player.Message(MessageHud.MessageType.Center, I18n.Texts.T("rv_stored_none"));
            }
        }

        /// <summary>
        /// Checks the name token before the item type. Any name containing "bait" counts as a tool
        /// whatever its type, and types not listed fall into Otros.
        /// </summary>
        internal static Category CategoryOf(ItemDrop.ItemData item)
        {
            // Name-based override for items whose type does not reflect their
            // purpose (fishing baits, etc.).
            if (item.m_shared.m_name.ToLowerInvariant().Contains("bait"))
            {
                return Category.Herramientas;
            }
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Trophy:
                    return Category.Materiales;
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Fish:
                    return Category.Comida;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Category.Armas;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return Category.Armaduras;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return Category.Herramientas;
                default:
                    return Category.Otros;
            }
        }

        /// <summary>
        /// Resolves tokens through the game's Localization singleton. Display, search and name
        /// sorting all use this.
        /// </summary>
        internal static string Localize(string token) => Localization.instance.Localize(token);

        /// <summary>
        /// Positions an element from its parent's top-left corner, with y growing downward.
        /// Example: Place(rt, 12, 38, 100, 30) sets anchoredPosition to (12, -38) and the size to
        /// 100 by 30.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Fills the parent completely, with zero offsets.
        /// </summary>
        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Labels are not raycast targets, so clicks pass through them. Text wraps horizontally and
        /// is cut off vertically inside the rectangle Place gives it.
        /// </summary>
        private static Text MakeText(string text, Transform parent, int size, Color color, TextAnchor align)
        {
            Text t = GUIManager.Instance.CreateText(text, parent,
                    Vector2.zero, Vector2.zero, Vector2.zero,
                    GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black)
                .GetComponentInChildren<Text>(true);
            t.alignment = align;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        /// <summary>
        /// Wires the click handler and enables best fit, shrinking the label from fontSize down to
        /// a minimum of 9 so long translated labels fit the narrow buttons.
        /// </summary>
        private static GameObject MakeButton(string text, Transform parent, UnityAction onClick, int fontSize = 14)
        {
            GameObject button = GUIManager.Instance.CreateButton(text, parent, Vector2.zero, Vector2.zero, Vector2.zero);
            button.GetComponentInChildren<Button>(true).onClick.AddListener(onClick);
            Text label = button.GetComponentInChildren<Text>();
            if (label)
            {
                label.fontSize = fontSize;
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 9;
                label.resizeTextMaxSize = fontSize;
            }
            return button;
        }
    }
}
