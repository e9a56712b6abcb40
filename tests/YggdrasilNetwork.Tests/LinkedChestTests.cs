/*
 * Tests for linked and abyssal chests and the server's view of the network. They cover placement
 * limits tied to global keys; far, unloaded linked chests counted and listed through the server;
 * take and store on a chest that exists only as a ZDO; wards; handing the request to the chest's
 * owner; and chests that vanish. FarChest leaves a chest unloaded, Count reads its saved items
 * from the ZDO, and Query forces the tracker to refresh.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using YggdrasilNetwork.I18n;
using YggdrasilNetwork.Network;
using YggdrasilNetwork.UI;

namespace YggdrasilNetwork.Tests
{
    public class LinkedChestTests
    {
        /// <summary>
        /// Prefab names of the linked chest and the abyssal chest.
        /// </summary>
        private const string Linked = "piece_runevault_linkedchest";
        private const string Abyssal = "piece_runevault_abyssalchest";

        /// <summary>
        /// The player holds the hammer with the piece selected; the tracker queries every five seconds,
        /// and one that falls within 1.5 s of the last query is skipped, so seven seconds hold a query.
        /// </summary>
        private static void Select(string prefab)
        {
            Player p = Host.Player;
            // A hammer already held is reused, so repeated Select calls never add a second one.
            ItemDrop.ItemData hammer = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces)
                                       ?? World.GiveItem("Hammer");
            if (!p.IsItemEquiped(hammer)) p.EquipItem(hammer);
            p.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            World.Advance(7f);
            World.Step(3);
        }

        [Fact]
        public void LinkedAndAbyssalChestsKeepToTheirPlacementLimits()
        {
            Host.Fresh();
            Select(Linked);
            // With no core level key, placing a linked chest is refused.
            Assert.Null(Host.Place(Linked, new Vector3(5, 0, 0)));
            Assert.Equal("[Center] " + Texts.T("rv_linked_needs_level"), Host.LastMessage);

            ZoneSystem.instance.SetGlobalKey("runevault_core_lvl1");
            // With the level 1 key, three chests may be placed and the fourth is refused with the
            // limit 3.
            for (int i = 0; i < 3; i++) Assert.NotNull(Host.Place(Linked, new Vector3(5, 0, 3 * i)));
            Assert.Null(Host.Place(Linked, new Vector3(5, 0, 9)));
            Assert.Equal("[Center] " + Texts.T("rv_linked_limit", 3), Host.LastMessage);

            GameObject abyssal = Host.Place(Abyssal, new Vector3(-5, 0, 0));
            Assert.NotNull(abyssal);
            Assert.Equal("$rv_abyssal_name", abyssal.GetComponent<Container>().m_name);
            // The abyssal chest holds 64 slots.
            Assert.Equal(64, abyssal.GetComponent<Container>().GetInventory().GetWidth()
                             * abyssal.GetComponent<Container>().GetInventory().GetHeight());
            Assert.Null(Host.Place(Abyssal, new Vector3(-5, 0, 4)));
            Assert.Equal("[Center] " + Texts.T("rv_abyssal_limit"), Host.LastMessage);
            abyssal.GetComponent<WearNTear>().Destroy();
            // After the first abyssal chest is destroyed, Select waits for a new query, so the
            // tracker sees the count drop before the chest is placed again.
            Select(Abyssal);
            Assert.NotNull(Host.Place(Abyssal, new Vector3(-5, 0, 4)));
        }

        /// <summary>The player walks there, places a linked chest holding the items, and walks back: the chest is left as its ZDO.</summary>
        private static ZDO FarChest(Vector3 at, string item, int amount)
        {
            Host.Player.transform.position = at;
            World.Step();
            // The player must stand at the spot for placement to succeed.
            Container chest = Host.Place(Linked, at).GetComponent<Container>();
            chest.GetInventory().AddItem(World.CreateItem(item, amount));
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            Host.Player.transform.position = Vector3.zero;
            World.Step(2);
            // At 1000 m the chest unloads, so it exists only as its ZDO, which the assert checks.
            Assert.False(ZNetScene.instance.FindInstance(zdo));
            return zdo;
        }

        private static string Use(GameObject go)
        {
            // Two seconds pass, then the player interacts twice, three frames apart; the message
            // left by the second is returned.
            World.Advance(2f);
            Host.Player.Interact(go, false, false);
            World.Step(3);
            Host.Player.Interact(go, false, false);
            return Host.LastMessage;
        }

        [Fact]
        public void FarLinkedChestIsCountedByTheCoreAndListedByTheTerminal()
        {
            Host.Fresh();
            ZoneSystem.instance.SetGlobalKey("runevault_core_lvl1");
            FarChest(new Vector3(1000, 0, 0), "Iron", 20);
            GameObject core = Host.Place("piece_runevault_core", Vector3.zero);
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // Debug logging is switched on and the console captured so the server's network lines
            // can be checked; both are restored in the finally.
            YggdrasilPlugin.DebugLog.Value = true;
            Console.SetOut(log);
            try
            {
                // The unloaded chest 1000 m away counts in the core's summary: 1 chest, 1 kind, 20
                // items.
                Assert.StartsWith("[Center] " + Texts.T("rv_core_summary", 1, 1, 20), Use(core));
            }
            finally
            {
                Console.SetOut(console);
                YggdrasilPlugin.DebugLog.Value = false;
            }
            Assert.Contains("[Debug] Servidor: núcleo True, 0 pilares, 1 cofres en la red", log.ToString());
            Assert.Contains("[Debug] Red según el servidor: núcleo True, 0 pilares, 1 cofres (1 vinculados)", log.ToString());
            // A terminal 2 m away then lists the far chest's 20 Iron.
            Host.Player.Interact(Host.Place("piece_runevault_terminal", new Vector3(2, 0, 0)), false, false);
            World.Step(2);
            Assert.Equal("20", Amount(Cell()));
        }

        private static ItemCell Cell() => UnityEngine.Object.FindObjectsOfType<ItemCell>().Single(c => c.gameObject.activeInHierarchy);

        private static string Amount(ItemCell cell) =>
            cell.GetComponentsInChildren<Text>().Single(t => t.alignment == TextAnchor.LowerRight).text;

        [Fact]
        public void TakingFromAFarLinkedChestGoesThroughTheServer()
        {
            Host.Fresh();
            ZoneSystem.instance.SetGlobalKey("runevault_core_lvl1");
            ZDO far = FarChest(new Vector3(1000, 0, 0), "Iron", 20);
            Host.Place("piece_runevault_core", Vector3.zero);
            Host.Player.Interact(Host.Place("piece_runevault_terminal", new Vector3(2, 0, 0)), false, false);
            World.Advance(2f);
            World.Step(3);
            // A left click opens an amount field, found as the active field limited to 6
            // characters; 5 is typed and Return sends it.
            Cell().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left });
            UnityEngine.Object.FindObjectsOfType<InputField>().Single(f => f.gameObject.activeInHierarchy && f.characterLimit == 6).text = "5";
            Input.Press(KeyCode.Return);
            World.Step();
            Input.Release(KeyCode.Return);
            World.Step(3);
            Assert.Equal(5, Host.Player.GetInventory().CountItems("$item_iron"));
            // The 5 Iron leave the chest's saved ZDO data even though the chest is not loaded.
            Assert.Equal(15, Count(far, "$item_iron"));
            World.Advance(1f);
            World.Step(3);
            // The cell shows the new 15 only after a second has passed.
            Assert.Equal("15", Amount(Cell()));

            // Move-clicking the only inventory stack stores all 5 back, restoring 20 in the ZDO.
            InventoryGui.instance.ClickGrid(InventoryGui.instance.m_playerGrid,
                Host.Player.GetInventory().GetAllItems().Single(), InventoryGrid.Modifier.Move);
            World.Step(3);
            Assert.Equal(20, Count(far, "$item_iron"));
            Assert.Empty(Host.Player.GetInventory().GetAllItems());
        }

        /// <summary>The items saved in a chest's ZDO.</summary>
        private static int Count(ZDO zdo, string name)
        {
            // A throwaway 8×8 inventory loads the items package saved in the ZDO so they can be
            // counted.
            var inv = new Inventory("zdo", null, 8, 8);
            inv.Load(new ZPackage(zdo.GetByteArray(ZDOVars.s_items)));
            return inv.CountItems(name);
        }

        private static void Query()
        {
            LinkedChests.Query(true);
            World.Step(2);
        }

        /// <summary>
        /// A NetworkItem made from one Iron names the kind of item in take requests.
        /// </summary>
        private static NetworkItem Iron => new NetworkItem(World.CreateItem("Iron"));

        [Fact]
        public void LinkedLimitCountsTheServersAnswerAndRisesOnceTheQueenFalls()
        {
            Host.Fresh();
            ZoneSystem.instance.SetGlobalKey("runevault_core_lvl1");
            // Two linked chests from another creator already exist 300 m away. With the level 1
            // limit of 3, the player may add only one.
            World.Place(Linked, new Vector3(300, 0, 0), 2002);
            World.Place(Linked, new Vector3(300, 0, 5), 2002);
            Select(Linked);
            Assert.NotNull(Host.Place(Linked, new Vector3(5, 0, 0)));
            Assert.Null(Host.Place(Linked, new Vector3(5, 0, 3)));
            // The defeated_queen key raises the limit to 10: seven more are placed, making 10, and
            // the eleventh is refused.
            ZoneSystem.instance.SetGlobalKey("defeated_queen");
            for (int i = 0; i < 7; i++) Assert.NotNull(Host.Place(Linked, new Vector3(5, 0, 3 + 3 * i)));
            Assert.Null(Host.Place(Linked, new Vector3(-5, 0, 0)));
            Assert.Equal("[Center] " + Texts.T("rv_linked_limit", 10), Host.LastMessage);
        }

        [Fact]
        public void ServerListsTheChainedNetworkAndFarLinkedChestsButNotOthersOwnerlessOrPrivateOnes()
        {
            Host.Fresh();
            GameObject core = Host.Place("piece_runevault_core", Vector3.zero);
            // The pillars at 7 and 16 chain from the core, reaching 26 m. The one at 60 connects
            // to nothing and is not listed.
            World.Place("piece_runevault_pillar", new Vector3(7, 0, 0));
            World.Place("piece_runevault_pillar", new Vector3(16, 0, 0));
            World.Place("piece_runevault_pillar", new Vector3(60, 0, 0));
            // Listed: the wood chest in the core's sphere, the wood chest at 25 m inside the
            // chained pillars, the private chest placed without a creator argument, and another
            // creator's linked chest 2000 m away.
            Vector3[] listed = { new Vector3(-3, 0, 0), new Vector3(25, 0, 0), new Vector3(0, 0, 3), new Vector3(2000, 0, 0) };
            World.Place("piece_chest_wood", listed[0]);
            World.Place("piece_chest_wood", listed[1]);
            World.Place("piece_chest_private", listed[2]);
            World.Place(Linked, listed[3], 2002);
            // Not listed: a chest with creator 0, another creator's private chest, and a chest at
            // 40 m outside every sphere.
            World.Place("piece_chest_wood", new Vector3(0, 0, -3), 0L);
            World.Place("piece_chest_private", new Vector3(3, 0, 3), 2002);
            World.Place("piece_chest_wood", new Vector3(40, 0, 0));
            Query();
            Assert.True(LinkedChests.HasCore);
            Assert.Equal(new[] { new Vector3(7, 0, 0), new Vector3(16, 0, 0) }, LinkedChests.Pillars.OrderBy(p => p.x));
            Assert.Equal(listed.OrderBy(p => p.x).ThenBy(p => p.z), LinkedChests.Known.Select(c => c.Position).OrderBy(p => p.x).ThenBy(p => p.z));
            // The three loaded ones count once, the far linked one as a FarLinkedChest.
            Assert.StartsWith("[Center] " + Texts.T("rv_core_summary", 4, 0, 0), Use(core));
        }

        [Theory]
        [InlineData(true, false, 2002, false)]
        [InlineData(true, true, 2002, true)]
        [InlineData(false, false, 2002, true)]
        [InlineData(true, false, World.LocalId, true)]
        public void AnotherPlayersEnabledWardHidesAFarLinkedChestUnlessItPermitsThePlayer(bool enabled, bool permitted, long wardOwner, bool listed)
        {
            Host.Fresh();
            Container chest = World.Place(Linked, new Vector3(1000, 0, 0), 2002).GetComponent<Container>();
            chest.GetInventory().AddItem(World.CreateItem("Iron", 20));
            ZDOID id = chest.GetComponent<ZNetView>().GetZDO().m_uid;
            // The ward is 10 m from the chest. Only the case where it is enabled, owned by the
            // other creator and does not permit the player hides the chest.
            PrivateArea ward = World.Place("guard_stone", new Vector3(1010, 0, 0), wardOwner).GetComponent<PrivateArea>();
            ward.SetEnabled(enabled);
            if (permitted) ward.AddPermitted(World.LocalId, "Vikingo");
            Query();
            Assert.Equal(listed, LinkedChests.Known.Any());
            // The server takes and stores only in what it listed to the player, whatever chest the request names.
            var remote = new LinkedChests.RemoteChest { Id = id };
            // The request names the chest by its id alone, so even an unlisted chest is asked for
            // by id.
            LinkedChests.RequestTake(remote, Iron, 5);
            World.Step(3);
            Assert.Equal(listed ? 5 : 0, Host.Player.GetInventory().CountItems("$item_iron"));
            LinkedChests.RequestStore(remote, Host.Player, World.GiveItem("Stone", 3), 3);
            World.Step(3);
            // For an unlisted chest the take yields nothing and the 3 Stone stay with the player.
            Assert.Equal(listed ? 0 : 3, Host.Player.GetInventory().CountItems("$item_stone"));
        }

        [Theory]
        [InlineData(10f, true)]
        [InlineData(500f, false)]
        [InlineData(-1f, false)]
        public void TakeAndStoreGoToTheOwnerNearTheChestOrTheServerTakesTheChest(float ownerDistance, bool forwarded)
        {
            Host.Fresh();
            ZoneSystem.instance.SetGlobalKey("runevault_core_lvl1");
            Vector3 at = new Vector3(1000, 0, 0);
            ZDO far = FarChest(at, "Iron", 20);
            far.SetOwner(2002);
            // A distance of -1 adds no peer. At 10 m the owner stays 2002 and handles the
            // requests; at 500 m or with no peer the server takes ownership.
            if (ownerDistance >= 0) World.AddPeer(2002, at + new Vector3(ownerDistance, 0, 0));
            World.Step(2);
            Query();
            LinkedChests.RemoteChest chest = LinkedChests.Known.Single();
            LinkedChests.RequestTake(chest, Iron, 5);
            World.Step(3);
            Assert.Equal(5, Host.Player.GetInventory().CountItems("$item_iron"));
            LinkedChests.RequestStore(chest, Host.Player, Host.Player.GetInventory().GetAllItems().Single(), 3);
            World.Step(3);
            // Taking 5 and then storing 3 leaves 2 Iron with the player and 20−5+3=18 in the saved
            // chest.
            Assert.Equal(2, Host.Player.GetInventory().CountItems("$item_iron"));
            Assert.Equal(18, Count(far, "$item_iron"));
            Assert.Equal(forwarded ? 2002 : World.LocalId, far.GetOwner());
        }

        [Fact]
        public void AChestGoneFromTheWorldReturnsEverythingAndLeavesTheList()
        {
            Host.Fresh();
            ZoneSystem.instance.SetGlobalKey("runevault_core_lvl1");
            ZDO far = FarChest(new Vector3(1000, 0, 0), "Iron", 20);
            Query();
            LinkedChests.RemoteChest chest = LinkedChests.Known.Single();
            // The listed chest is deleted from the world, but the player's list still holds it.
            ZDOMan.instance.DestroyZDO(far);
            World.GiveItem("Iron", 7);
            LinkedChests.RequestStore(chest, Host.Player, Host.Player.GetInventory().GetAllItems().Single(), 7);
            World.Step(3);
            Assert.Equal(7, Host.Player.GetInventory().CountItems("$item_iron"));
            // The failed store gives back all 7 Iron and names the item in the message.
            Assert.Equal("[TopLeft] " + Texts.T("rv_store_failed", "Hierro"), Host.LastMessage);
            LinkedChests.RequestTake(chest, Iron, 5);
            World.Step(3);
            Assert.Equal(7, Host.Player.GetInventory().CountItems("$item_iron"));
            Assert.Equal("[TopLeft] " + Texts.T("rv_take_failed"), Host.LastMessage);
            // After the failed requests the chest is no longer listed.
            Assert.Empty(LinkedChests.Known);
        }
    }
}
