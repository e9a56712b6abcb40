/*
 * Adds two craftable items, both cloned from the game's SurtlingCore, once the vanilla prefabs
 * exist. Using either item opens the network window remotely instead of doing the item's normal
 * use. Init only subscribes to the event, and AddItems does the work when Jötunn raises it. The
 * Harmony prefix recognizes the two items by the prefab names defined here.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using YggdrasilNetwork.Models;
using YggdrasilNetwork.UI;

namespace YggdrasilNetwork.Items
{
    /// <summary>
    /// Las runas de acceso: el Cristal de acceso abre la red desde lejos y el Cetro de las
    /// Profundidades, sin límite de distancia.
    /// </summary>
    internal static class AccessRune
    {
        /// <summary>
        /// The use patch compares these names with m_dropPrefab.name, so the names are what
        /// identify the items when they are used.
        /// </summary>
        public const string AccessPrefab = "RuneVault_AccessRune";
        public const string VoidPrefab = "RuneVault_VoidRune";
        private const string BaseItem = "SurtlingCore";

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            // Unsubscribing first means the two items are created and added only once, even if the
            // event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;

            CustomItem access = new CustomItem(AccessPrefab, BaseItem, new ItemConfig
            {
                Name = "$rv_access_rune_name",
                Description = "$rv_access_rune_desc",
                Icons = new[] { Visuals.Icon("access_rune") },
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("FineWood", 5),
                    new RequirementConfig("SurtlingCore", 2),
                }
            });
            ItemModels.AccessRune(access.ItemPrefab);
            ItemManager.Instance.AddItem(access);

            CustomItem scepter = new CustomItem(VoidPrefab, BaseItem, new ItemConfig
            {
                Name = "$rv_void_rune_name",
                Description = "$rv_void_rune_desc",
                Icons = new[] { Visuals.Icon("void_rune") },
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("BlackMetal", 10),
                    new RequirementConfig("SurtlingCore", 4),
                    new RequirementConfig("TrophyJotunWitch", 1),
                }
            });
            ItemModels.VoidRune(scepter.ItemPrefab);
            ItemManager.Instance.AddItem(scepter);
        }
    }

    // Usar una runa abre la red a distancia en lugar del uso normal del objeto.
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class AccessRuneUsePatch
    {
        /// <summary>
        /// __1 is the second argument of UseItem, the item being used. Returning true lets the
        /// game's own UseItem run. The method returns false only for one of the two runes used by
        /// the local player, and then OpenRemote takes the place of the normal use. OpenRemote's
        /// flag is true only for the scepter.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
        {
            if (__1 == null || !__1.m_dropPrefab || __instance != Player.m_localPlayer)
                return true;
            if (__1.m_dropPrefab.name == AccessRune.AccessPrefab)
                TerminalWindow.OpenRemote(false);
            else if (__1.m_dropPrefab.name == AccessRune.VoidPrefab)
                TerminalWindow.OpenRemote(true);
            else
                return true;
            return false;
        }
    }
}
