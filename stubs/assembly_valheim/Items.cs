// Stand-in for Valheim's assembly_valheim: items (ItemDrop with ItemData and SharedData), the
// object database (ObjectDB) and recipes (Recipe).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public Sprite[] m_icons = new Sprite[0];
            /// <summary>Build tools (the hammer) carry the table of pieces they place.</summary>
            public PieceTable m_buildPieces;
            /// <summary>Health a food gives when eaten.</summary>
            public float m_food;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        /// <summary>A copy that shares m_shared, like every item of one prefab.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        private static readonly ItemType[] NotEquipable =
        {
            ItemType.None, ItemType.Material, ItemType.Consumable, ItemType.Customization, ItemType.Trophy,
            ItemType.Misc, ItemType.Fish, ItemType.AmmoNonEquipable
        };

        public bool IsEquipable() => Array.IndexOf(NotEquipable, m_shared.m_itemType) < 0;
    }

    /// <summary>A dropped item keeps its stack, quality and variant in its ZDO.</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(ZNetView.GetPrefabName(name)) : null;
        if (prefab) m_itemData.m_dropPrefab = prefab;
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
    }

    private void Save()
    {
        // Only stack, quality and variant reach the ZDO in this stub; Valheim's ItemDrop also
        // saves durability, crafter and custom data, which a dropped item loses here.
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
    }

    /// <summary>Puts <paramref name="amount"/> of the item in the world as a pickable object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (!prefab && ObjectDB.instance) prefab = ObjectDB.instance.GetItemPrefabByToken(item.m_shared.m_name);
        if (!prefab)
        {
            Console.WriteLine("[ItemDrop] No se puede soltar " + item.m_shared.m_name + ": no tiene prefab.");
            return null;
        }
        ItemDrop drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.Save();
        return drop;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.FirstOrDefault(go => go && go.name == name);
    }

    public GameObject GetItemPrefab(int hash)
    {
        return m_items.FirstOrDefault(go => go && go.name.GetStableHashCode() == hash);
    }

    /// <summary>The item prefab whose shared name is the token (e.g. "$item_wood").</summary>
    public GameObject GetItemPrefabByToken(string token)
    {
        return m_items.FirstOrDefault(go => go && go.GetComponent<ItemDrop>()
            && go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == token);
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}
