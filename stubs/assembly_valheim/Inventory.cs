// Stand-in for Valheim's assembly_valheim: Inventory, a grid of item stacks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
    private const int Version = 1;

    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Called after every change made through this class.</summary>
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public Sprite GetBkg() => m_bkg;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    /// <summary>The live list: changes to it change the inventory.</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>Whether <paramref name="stack"/> units (the item's own stack when -1) fit in full.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = m_inventory.Where(i => SameKind(i, item)).Sum(i => Mathf.Max(0, max - i.m_stack));
        room += Mathf.Max(0, GetEmptySlots()) * max;
        return room >= stack;
    }

    /// <summary>Tops up stacks of the same kind, then fills empty slots. Adds nothing unless all fits.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => SameKind(i, item)))
        {
            int add = Mathf.Min(max - stack.m_stack, left);
            if (add <= 0) continue;
            stack.m_stack += add;
            left -= add;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Mathf.Min(max, left);
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Removes part of one stack; false (and nothing removed) if it lacks the amount.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes up to <paramref name="amount"/> units of that name, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    /// <summary>
    /// Moves <paramref name="amount"/> of an item from another inventory (or this one) to slot
    /// (x, y): into an empty slot, onto a stack of the same kind, or swapping whole stacks.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || !fromInventory.ContainsItem(item) || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Clamp(amount, 1, item.m_stack);
        ItemDrop.ItemData target = GetItemAt(x, y);
        if (target == item) return true;
        if (target == null)
        {
            if (fromInventory == this && amount == item.m_stack)
            {
                item.m_gridPos = new Vector2i(x, y);
                Changed();
                return true;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            fromInventory.RemoveItem(item, amount);
            m_inventory.Add(part);
            Changed();
            return true;
        }
        if (SameKind(target, item))
        {
            int add = Mathf.Min(Mathf.Max(1, target.m_shared.m_maxStackSize) - target.m_stack, amount);
            if (add <= 0) return false;
            target.m_stack += add;
            fromInventory.RemoveItem(item, add);
            Changed();
            return true;
        }
        if (amount != item.m_stack) return false;
        Vector2i from = item.m_gridPos;
        fromInventory.m_inventory.Remove(item);
        m_inventory.Remove(target);
        item.m_gridPos = new Vector2i(x, y);
        target.m_gridPos = from;
        m_inventory.Add(item);
        fromInventory.m_inventory.Add(target);
        Changed();
        if (fromInventory != this) fromInventory.Changed();
        return true;
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    /// <summary>Writes each item by its prefab name, with stack, quality, variant and slot.</summary>
    public void Save(ZPackage pkg)
    {
        // Fewer fields are written than by Valheim's Inventory.Save, which also stores durability,
        // the equipped flag and the crafter under its own version number, so a package from the
        // game does not load here.
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(PrefabName(item));
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_gridPos);
        }
    }

    /// <summary>Replaces the contents with the items in the package, built from ObjectDB prefabs.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != Version) throw new InvalidOperationException("Versión de inventario desconocida: " + version);
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            Vector2i pos = pkg.ReadVector2i();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                Console.WriteLine("[Inventory] Objeto desconocido al cargar: " + prefabName);
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_equipped = false;
            item.m_dropPrefab = prefab;
            item.m_gridPos = pos;
            if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null)
                item.m_gridPos = FindEmptySlot();
            if (item.m_gridPos.x < 0)
            {
                Console.WriteLine("[Inventory] Sin lugar para " + prefabName + " x" + stack + " en " + m_name + ".");
                continue;
            }
            m_inventory.Add(item);
        }
        Changed();
    }

    private static string PrefabName(ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab) return ZNetView.GetPrefabName(item.m_dropPrefab.name);
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefabByToken(item.m_shared.m_name) : null;
        return prefab ? prefab.name : item.m_shared.m_name;
    }
}
