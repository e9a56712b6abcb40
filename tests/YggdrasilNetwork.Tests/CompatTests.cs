/*
 * Tests for working alongside other plug-ins. They check how Compat.Detect logs what it finds,
 * that MultiUserChest lets a chest open elsewhere receive items, and how Quick Stack Store works
 * with the network. LoadQuickStack loads the real Quick Stack Store once and reruns our plug-in's
 * Start so its patches apply. Detect fakes other plug-ins by adding PluginInfo entries and
 * captures the log written to the console. Every fake entry is removed and Detect rerun
 * afterwards, because the loaded plug-ins and Compat's flags outlive each test in the shared
 * world.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using QuickStackStore;
using UnityEngine;
using Xunit;
using YggdrasilNetwork.Pieces;

namespace YggdrasilNetwork.Tests
{
    public class CompatTests
    {
        private static Inventory Own => Host.Player.GetInventory();

        // Quick Stack joins the loaded plug-ins; the plug-in's Start then detects and patches it.
        private static void LoadQuickStack()
        {
            // The plug-in table survives Host.Fresh(), so Quick Stack is loaded only by the first
            // test that asks.
            if (Chainloader.PluginInfos.ContainsKey(QuickStackStorePlugin.Guid)) return;
            Chainloader.LoadPlugins(typeof(QuickStackModule).Assembly);
            World.Step();
            // Start is private and has already run, so it is invoked through reflection to detect
            // and patch the newly loaded Quick Stack.
            AccessTools.Method(typeof(YggdrasilPlugin), "Start").Invoke(Chainloader.PluginInfos[YggdrasilPlugin.PluginGuid].Instance, null);
        }

        // Core and terminal beside the player at the origin; the network's chest, holding Wood and
        // Iron, lies within the core's 8 m but beyond Quick Stack's 10 m.
        private static Container Network()
        {
            // With the player at the origin, the terminal is 4 m away and the chest 13 m away. The
            // chest is 7 m from the core at x=6, so it is inside the core's 8 m but outside Quick
            // Stack's own 10 m.
            Host.Place(PieceRegistration.CorePrefab, new Vector3(6, 0, 0));
            Host.Place(PieceRegistration.TerminalPrefab, new Vector3(4, 0, 0));
            Container chest = Host.Place("piece_chest_wood", new Vector3(13, 0, 0)).GetComponent<Container>();
            chest.GetInventory().AddItem(World.CreateItem("Wood", 5));
            chest.GetInventory().AddItem(World.CreateItem("Iron", 5));
            return chest;
        }

        // The Quick Stack hotkey, then the one-second wait.
        private static void QuickStack(float wait = 1.1f)
        {
            // The key is held for one frame and released on the next; the default wait of 1.1 s
            // passes the network's one-second delay.
            Input.Press(KeyCode.P);
            World.Step();
            Input.Release(KeyCode.P);
            World.Step();
            World.Advance(wait);
        }

        private static string Detect(params string[] guids)
        {
            // Theory rows pass null for plug-ins they leave out; these are dropped before any
            // entry is added.
            guids = Array.FindAll(guids, g => g != null);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            try
            {
                // A blank PluginInfo under the GUID is enough for detection to count the plug-in
                // as present.
                foreach (string guid in guids) Chainloader.PluginInfos[guid] = new PluginInfo();
                Console.SetOut(log);
                Compat.Detect();
            }
            finally
            {
                // The finally restores the console and removes the fake entries even if Detect
                // throws, so no later test sees them.
                Console.SetOut(console);
                foreach (string guid in guids) Chainloader.PluginInfos.Remove(guid);
            }
            return log.ToString();
        }

        [Theory]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        [InlineData(false, false, true)]
        public void DetectLogsEachFlagAndTheCraftingNotice(bool muc, bool stashLink, bool pov)
        {
            Host.Fresh();
            LoadQuickStack();
            try
            {
                string log = Detect(muc ? Compat.MultiUserChestGuid : null, stashLink ? Compat.StashLinkGuid : null,
                    pov ? Compat.PathOfValheimanGuid : null);
                Assert.Contains($"[Info   :Yggdrasil Network] Compat: MultiUserChest={muc}, StashLink={stashLink}, " +
                    $"QuickStackStore=True, PathOfValheiman={pov}", log);
                // The crafting notice shows when StashLink or PathOfValheiman is found, and
                // MultiUserChest alone never triggers it.
                Assert.Equal(stashLink || pov, log.Contains("el crafteo desde la red queda desactivado"));
            }
            finally
            {
                // Detect with no GUIDs reruns detection with only the real plug-ins, which resets
                // Compat's flags.
                Detect();
            }
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 12)]
        public void AChestOpenBySomeoneElseCountsOnlyWithMultiUserChest(bool muc, int kept)
        {
            Host.Fresh();
            LoadQuickStack();
            Container chest = Network();
            chest.SetInUse(true); // another player has it open
            Host.Give("Wood", 12, 0, 1);
            try
            {
                if (muc) Chainloader.PluginInfos[Compat.MultiUserChestGuid] = new PluginInfo();
                Compat.Detect();
                QuickStack();
                // The player's 12 Wood lie outside the hotbar. With MultiUserChest they join the
                // chest's 5, giving (0, 17). Without it the in-use chest is skipped, giving (12,
                // 5).
                Assert.Equal((kept, 17 - kept), (Own.CountItems("$item_wood"), chest.GetInventory().CountItems("$item_wood")));
            }
            finally
            {
                Chainloader.PluginInfos.Remove(Compat.MultiUserChestGuid);
                Compat.Detect();
            }
        }

        [Fact]
        public void QuickStackByATerminalSendsWhatTheNetworkHoldsASecondLater()
        {
            Host.Fresh();
            LoadQuickStack();
            Inventory chest = Network().GetInventory();
            // Wood goes to hotbar slot (0,0) and to (0,1), and Iron to (1,1); the Iron is then
            // marked a favourite.
            Host.Give("Wood", 3, 0, 0);
            Host.Give("Wood", 12, 0, 1);
            ItemDrop.ItemData iron = Host.Give("Iron", 10, 1, 1);
            UserConfig config = UserConfig.GetPlayerConfig(World.LocalId);
            config.ToggleItemNameFavorite(iron);
            try
            {
                // Half a second after the key press nothing has moved yet: all 15 Wood are still
                // in the inventory.
                QuickStack(0.5f);
                Assert.Equal(15, Own.CountItems("$item_wood"));
                World.Advance(0.6f);
                // After 1.1 s only the 12 Wood outside the hotbar have gone: the chest holds
                // 5+12=17. The 3 hotbar Wood and the favourite Iron stay.
                Assert.Equal((3, 10, 17, 5), (Own.CountItems("$item_wood"), Own.CountItems("$item_iron"),
                    chest.CountItems("$item_wood"), chest.CountItems("$item_iron")));
                Assert.Contains("[Center] 12 objetos guardados en la red.", MessageHud.instance.m_shown);
                Assert.DoesNotContain("[Center] Nothing here to send.", MessageHud.instance.m_shown);
            }
            finally
            {
                // Favourites are stored in the player's config, so the toggle is undone for later
                // tests.
                config.ToggleItemNameFavorite(iron);
            }
        }

        [Fact]
        public void QuickStackFarFromATerminalLeavesTheNetworkAlone()
        {
            Host.Fresh();
            LoadQuickStack();
            Inventory chest = Network().GetInventory();
            // At x=-7 the terminal is 11 m away, too far for the network send, so Quick Stack's
            // own report stands.
            Host.Player.transform.position = new Vector3(-7, 0, 0);
            Host.Give("Wood", 12, 0, 1);
            QuickStack();
            Assert.Equal((12, 5), (Own.CountItems("$item_wood"), chest.CountItems("$item_wood")));
            Assert.Equal("[Center] Nothing here to send.", Host.LastMessage);
        }

        [Theory]
        [InlineData(false, "[Center] No había nada para guardar en la red.")]
        [InlineData(true, "[Center] Quick stacked 4 items.")]
        public void QuickStackReportIsReplacedOnlyWhenItMovedNothing(bool chestInItsRange, string shown)
        {
            Host.Fresh();
            LoadQuickStack();
            Network();
            if (chestInItsRange)
                Host.Place("piece_chest_wood", new Vector3(2, 0, 0)).GetComponent<Container>().GetInventory().AddItem(World.CreateItem("Stone", 1));
            Host.Give("Stone", 4, 0, 1);
            QuickStack();
            if (chestInItsRange) Assert.Equal(0, Own.CountItems("$item_stone"));
            // If Quick Stack moved the 4 Stones its own report is kept. If it moved nothing, the
            // network's "nothing to store" message replaces it.
            Assert.Equal(shown, Host.LastMessage);
            Assert.DoesNotContain("[Center] Nothing here to send.", MessageHud.instance.m_shown);
        }
    }
}
