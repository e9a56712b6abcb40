// Stand-in for Jötunn's configs and entities (Jotunn.dll): a custom piece or item clones a vanilla
// prefab under Jötunn's inactive holder and applies its config to the game's Piece / ItemDrop and
// recipe.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        /// <summary>The game's requirement, with the item looked up by prefab name; null when unknown.</summary>
        internal Piece.Requirement Resolve()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(Item);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                Logger.LogWarning("Requisito desconocido: " + Item);
                return null;
            }
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] ResolveAll(RequirementConfig[] configs) =>
            (configs ?? new RequirementConfig[0]).Select(r => r.Resolve()).Where(r => r != null).ToArray();

        internal static CraftingStation Station(string name)
        {
            GameObject prefab = string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name);
            return prefab ? prefab.GetComponent<CraftingStation>() : null;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon) piece.m_icon = Icon;
            if (Category != null) piece.m_category = Category;
            piece.m_craftingStation = RequirementConfig.Station(CraftingStation);
            piece.m_resources = RequirementConfig.ResolveAll(Requirements);
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite[] Icons { get; set; }
        public string CraftingStation { get; set; }
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        internal void Apply(ItemDrop drop)
        {
            if (Name != null) drop.m_itemData.m_shared.m_name = Name;
            if (Description != null) drop.m_itemData.m_shared.m_description = Description;
            if (Icons != null && Icons.Length > 0) drop.m_itemData.m_shared.m_icons = Icons;
        }

        internal Recipe MakeRecipe(string name, ItemDrop drop)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = drop;
            recipe.m_amount = Amount;
            recipe.m_enabled = true;
            recipe.m_craftingStation = RequirementConfig.Station(CraftingStation);
            recipe.m_resources = RequirementConfig.ResolveAll(Requirements);
            return recipe;
        }
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab ? PiecePrefab.GetComponent<Piece>() : null;
            PieceTable = config.PieceTable;
            Category = config.Category;
            if (Piece) config.Apply(Piece);
        }
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }
    }

    public class CustomItem
    {
        public CustomItem(string name, string baseName, ItemConfig config)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (!ItemDrop) return;
            config.Apply(ItemDrop);
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Recipe = config.MakeRecipe(name, ItemDrop);
        }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>
        /// This stub's Recipe is the game's own Recipe object; in Jötunn, CustomItem.Recipe is a
        /// CustomRecipe that wraps one.
        /// </summary>
        public Recipe Recipe { get; }
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds tokens (without the leading $) for a language and feeds them to the game.</summary>
        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (!m_languages.TryGetValue(language, out Dictionary<string, string> words))
                m_languages[language] = words = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> t in tokens) words[t.Key] = t.Value;
            LocalizationManager.Instance.Feed();
        }
    }
}
