// Stand-in for Valheim's assembly_valheim: the inventory window (InventoryGui, InventoryGrid) and
// the centre/top-left messages (MessageHud).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop
    }

    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
    public void SetInventory(Inventory inventory) => m_inventory = inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Transform m_splitDialog;

    private bool m_visible;
    private int m_activeGroup;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public Container GetCurrentContainer() => m_currentContainer;
    public int GetActiveGroup() => m_activeGroup;

    /// <summary>Opens the window with the player's inventory and, if given, a container.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_activeGroup = activeGroup;
        m_playerGrid.SetInventory(player.GetInventory());
        m_containerGrid.SetInventory(container ? container.GetInventory() : null);
        m_visible = true;
        m_container.gameObject.SetActive(true);
    }

    public void Hide()
    {
        SetupDragItem(null, null, 1);
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.SetInventory(null);
        m_visible = false;
        m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        // The container went away (broken, or dropped for range): only the player's side stays.
        if (m_visible && m_containerGrid.GetInventory() != null && !m_currentContainer)
        {
            m_currentContainer = null;
            m_containerGrid.SetInventory(null);
        }
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = item != null ? inventory : null;
        m_dragAmount = item != null ? amount : 1;
    }

    /// <summary>The item held on the cursor, if any.</summary>
    public ItemDrop.ItemData GetDragItem() => m_dragItem;

    /// <summary>Host helper: a click on a grid slot, as the grid would report it.</summary>
    public void ClickGrid(InventoryGrid grid, Vector2i pos, InventoryGrid.Modifier mod)
    {
        OnSelectedItem(grid, grid.GetInventory()?.GetItemAt(pos.x, pos.y), pos, mod);
    }

    /// <summary>Host helper: a click on an item of a grid.</summary>
    public void ClickGrid(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
    {
        OnSelectedItem(grid, item, item != null ? item.m_gridPos : new Vector2i(0, 0), mod);
    }

    /// <summary>
    /// A click on a slot: with an item on the cursor, puts it there; otherwise Select picks the
    /// item up, Split picks up half, Move sends it to the other side, Drop drops it in the world.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        Inventory inventory = grid ? grid.GetInventory() : null;
        if (!player || inventory == null || player.IsDead()) return;

        if (m_dragItem != null)
        {
            if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
                inventory.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;

        switch (mod)
        {
            case InventoryGrid.Modifier.Select:
                SetupDragItem(item, inventory, item.m_stack);
                break;
            case InventoryGrid.Modifier.Split:
                SetupDragItem(item, inventory, Mathf.Max(1, item.m_stack / 2));
                break;
            case InventoryGrid.Modifier.Move:
                Inventory other = grid == m_playerGrid ? m_containerGrid.GetInventory() : m_playerGrid.GetInventory();
                if (other == null || other == inventory || player.IsItemEquiped(item)) return;
                ItemDrop.ItemData moving = item.Clone();
                if (other.CanAddItem(moving, item.m_stack) && inventory.RemoveItem(item, item.m_stack)) other.AddItem(moving);
                break;
            case InventoryGrid.Modifier.Drop:
                if (player.IsItemEquiped(item)) player.UnequipItem(item);
                int amount = item.m_stack;
                if (inventory.RemoveItem(item, amount))
                    ItemDrop.DropItem(item, amount, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                break;
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>Every message shown, oldest first, as "[Center] text" (kept for the host to read).</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        string line = "[" + type + "] " + shown;
        m_shown.Add(line);
        if (m_shown.Count > 200) m_shown.RemoveAt(0);
        Console.WriteLine(line);
    }

    /// <summary>The last message shown ("" when none), as printed.</summary>
    public string LastMessage() => m_shown.Count > 0 ? m_shown[m_shown.Count - 1] : "";
}
