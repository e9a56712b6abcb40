// Stand-in for the Quick Stack plug-in (goldenrevolver.quick_stack_store): its hotkey, the quick
// stack into nearby chests with its result report, and each player's favourites, the members that
// Yggdrasil Network's QuickStackCompat looks up by name.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace QuickStackStore
{
    [BepInPlugin(Guid, "Quick Stack - Store - Sort - Trash - Restock", "1.0.0")]
    public class QuickStackStorePlugin : BaseUnityPlugin
    {
        public const string Guid = "goldenrevolver.quick_stack_store";

        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<KeyCode> Hotkey;

        private void Awake()
        {
            Range = Config.Bind("Quick Stack", "Range", 10f, "Metres around the player in which chests are filled.");
            Hotkey = Config.Bind("Quick Stack", "Hotkey", KeyCode.P, "Key that quick stacks.");
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player && !player.IsDead() && Input.GetKeyDown(Hotkey.Value)) QuickStackModule.DoQuickStack(player);
        }
    }

    public static class QuickStackModule
    {
        /// <summary>
        /// Moves the player's items, but the hotbar, equipped items and favourites, into the placed
        /// chests within range that already hold that item, then reports how many moved.
        /// </summary>
        public static void DoQuickStack(Player player)
        {
            UserConfig config = UserConfig.GetPlayerConfig(player.GetPlayerID());
            Vector3 at = player.transform.position;
            List<Container> chests = Object.FindObjectsOfType<Container>()
                .Where(c => c.GetComponent<Piece>() && !c.IsInUse() && Vector3.Distance(c.transform.position, at) <= QuickStackStorePlugin.Range.Value)
                .OrderBy(c => Vector3.Distance(c.transform.position, at)).ToList();
            Inventory own = player.GetInventory();
            int moved = 0;
            foreach (ItemDrop.ItemData item in own.GetAllItems().ToList())
            {
                if (item.m_gridPos.y == 0 || player.IsItemEquiped(item) || config.IsItemNameOrSlotFavorited(item)) continue;
                foreach (Container chest in chests)
                {
                    Inventory inv = chest.GetInventory();
                    if (!own.ContainsItem(item)) break;
                    if (!inv.GetAllItems().Any(i => i.m_shared.m_name == item.m_shared.m_name)) continue;
                    int fit = item.m_stack;
                    while (fit > 0 && !inv.CanAddItem(item, fit)) fit--;
                    ItemDrop.ItemData part = item.Clone();
                    part.m_stack = fit;
                    if (fit > 0 && own.RemoveItem(item, fit) && inv.AddItem(part)) moved += fit;
                }
            }
            ReportQuickStackResult(player, moved);
        }

        // Kept out of line so that a patch on it holds wherever it is called from.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReportQuickStackResult(Player player, int movedCount)
        {
            player.Message(MessageHud.MessageType.Center, movedCount > 0
                ? "Quick stacked " + movedCount + " items." : "Nothing here to send.");
        }
    }

    /// <summary>One player's settings: the item names marked as favourites stay out of quick stacks.</summary>
    public class UserConfig
    {
        private static readonly Dictionary<long, UserConfig> Players = new Dictionary<long, UserConfig>();
        private readonly HashSet<string> m_favoriteNames = new HashSet<string>();

        public static UserConfig GetPlayerConfig(long playerID)
        {
            if (!Players.TryGetValue(playerID, out UserConfig config)) Players[playerID] = config = new UserConfig();
            return config;
        }

        public bool IsItemNameOrSlotFavorited(ItemDrop.ItemData item) => m_favoriteNames.Contains(item.m_shared.m_name);

        /// <summary>The favourite mark on this item's name, switched as the favourite click does; true when now marked.</summary>
        public bool ToggleItemNameFavorite(ItemDrop.ItemData item)
        {
            if (m_favoriteNames.Remove(item.m_shared.m_name)) return false;
            return m_favoriteNames.Add(item.m_shared.m_name);
        }
    }
}
