/*
 * Tests for the access and void runes: crafting them at a workbench, opening the network window
 * from far away, taking and storing through it, and when the runes refuse to open it. Network
 * builds a one-chest network and moves the player. Use uses a rune from the inventory. Cell and
 * Amount read the one visible item cell and its count text, so these tests keep the network to a
 * single kind of item. Every test begins with Host.Fresh(), which empties the shared world.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using YggdrasilNetwork.I18n;
using YggdrasilNetwork.Items;
using YggdrasilNetwork.Pieces;
using YggdrasilNetwork.UI;

namespace YggdrasilNetwork.Tests
{
    public class AccessRuneTests
    {
        private static Inventory Inv => Host.Player.GetInventory();

        /// <summary>A core at the origin and a chest (30 Wood and the extra item) beside it; the player walks to x.</summary>
        private static void Network(float x, string extra = null)
        {
            // The core sits at the origin and the chest 3 m from it, so the chest is inside the
            // core's reach at any player distance; only the player's x changes between tests.
            Host.Place(PieceRegistration.CorePrefab, Vector3.zero);
            Inventory chest = Host.Place("piece_chest_wood", new Vector3(3f, 0f, 0f)).GetComponent<Container>().GetInventory();
            chest.AddItem(World.CreateItem("Wood", 30));
            if (extra != null) chest.AddItem(World.CreateItem(extra));
            Host.Player.transform.position = new Vector3(x, 0f, 0f);
            World.Step(2);
        }

        private static void Use(string rune)
        {
            // First throws when the player holds no item dropped as that prefab, so callers give
            // the rune beforehand; the three frames let the window open before the asserts.
            Host.Player.UseItem(null, Inv.GetAllItems().First(i => i.m_dropPrefab.name == rune), true);
            World.Step(3);
        }

        /// <summary>
        /// Assert.Single fails if the network shows no active cell or more than one, which also
        /// checks that only Wood is listed.
        /// </summary>
        private static ItemCell Cell => Assert.Single(Object.FindObjectsOfType<ItemCell>(), c => c.gameObject.activeInHierarchy);

        /// <summary>
        /// The stack count is the child Text aligned to the lower right of the cell.
        /// </summary>
        private static string Amount => Cell.GetComponentsInChildren<Text>().First(t => t.alignment == TextAnchor.LowerRight).text;

        private static void MoveClick(ItemDrop.ItemData item)
        {
            // A Move click on an item in the player's grid sends it to the open window, here the
            // network, like a shift-click.
            InventoryGui.instance.ClickGrid(InventoryGui.instance.m_playerGrid, item, InventoryGrid.Modifier.Move);
            World.Step(3);
        }

        [Fact]
        public void RunesAreCraftedAtTheWorkbench()
        {
            Host.Fresh();
            foreach ((string item, int n) in new[] { ("FineWood", 5), ("SurtlingCore", 6), ("BlackMetal", 10), ("TrophyJotunWitch", 1) })
                World.GiveItem(item, n);
            string[] runes = { AccessRune.AccessPrefab, AccessRune.VoidPrefab };
            Recipe[] recipes = runes.Select(n => ObjectDB.instance.m_recipes.Single(r => r.m_item.name == n)).ToArray();
            // Craft is the predicate here, so each recipe is tried once with no workbench near and
            // every try must fail.
            Assert.DoesNotContain(recipes, Host.Player.Craft);
            Host.Place("piece_workbench", new Vector3(2f, 0f, 0f));
            Assert.All(recipes, r => Assert.True(Host.Player.Craft(r)));
            // The inventory must hold exactly the two runes, in recipe order, so every material
            // was used up.
            Assert.Equal(runes, Inv.GetAllItems().Select(i => i.m_dropPrefab.name));
        }

        [Fact]
        public void AccessRuneOpensTheNetworkFromAfarToTakeAndStore()
        {
            Host.Fresh();
            // At 1500 m the player is well beyond any terminal but inside the rune's 2500 m limit.
            Network(1500f);
            World.GiveItem(AccessRune.AccessPrefab);
            Use(AccessRune.AccessPrefab);

            Assert.True(TerminalWindow.IsOpen);
            Assert.Equal("30", Amount);
            // A right click on the cell takes one Wood, leaving a stack of 1 in the inventory.
            Host.Click(Cell, PointerEventData.InputButton.Right);
            ItemDrop.ItemData wood = Inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_wood");
            Assert.Equal(1, wood.m_stack);
            // The count only changes after a second passes: 30 becomes 29 once time advances and
            // the window redraws.
            World.Advance(1f);
            World.Step(3);
            Assert.Equal("29", Amount);

            // Storing the single Wood back brings the network to 30 again and leaves none in the
            // inventory.
            MoveClick(wood);
            World.Advance(1f);
            World.Step(3);
            Assert.Equal(0, Inv.CountItems("$item_wood"));
            Assert.Equal("30", Amount);

            // Walking to 2600 m, past the 2500 m limit, closes the open window within two frames.
            Host.Player.transform.position = new Vector3(2600f, 0f, 0f);
            World.Step(2);
            Assert.False(TerminalWindow.IsOpen);
        }

        [Fact]
        public void RemoteOpenNeedsACoreAndRangeUnlessVoidRune()
        {
            Host.Fresh();
            World.GiveItem(AccessRune.AccessPrefab);
            World.GiveItem(AccessRune.VoidPrefab);
            // With no core in the world the access rune refuses to open and says so.
            Use(AccessRune.AccessPrefab);
            Assert.False(TerminalWindow.IsOpen);
            Assert.Equal("[Center] " + Texts.T("rv_no_core_world"), Host.LastMessage);

            Network(3000f);
            Use(AccessRune.AccessPrefab);
            Assert.False(TerminalWindow.IsOpen);
            // The message takes the player's distance and the limit: 3000 m against 2500 m.
            Assert.Equal("[Center] " + Texts.T("rv_remote_too_far", "3000", "2500"), Host.LastMessage);

            // The void rune ignores the range check and opens at 3000 m.
            Use(AccessRune.VoidPrefab);
            Assert.True(TerminalWindow.IsOpen);
            Assert.Equal("30", Amount);
        }

        [Fact]
        public void RemoteModeKeepsThePlayersRunes()
        {
            Host.Fresh();
            Network(1500f, AccessRune.AccessPrefab);
            // The rune goes to slot (0,1) and the Wood to (1,1), so both lie outside the hotbar
            // row.
            ItemDrop.ItemData rune = Host.Give(AccessRune.AccessPrefab, 1, 0, 1);
            Host.Give("Wood", 5, 1, 1);
            Use(AccessRune.AccessPrefab);
            Assert.True(TerminalWindow.IsOpen);

            // The button is found by its localised label, "store existing".
            Host.Click(Object.FindObjectsOfType<Button>().Single(b => b.GetComponentInChildren<Text>().text == Texts.T("rv_store_existing")));
            Assert.Equal(0, Inv.CountItems("$item_wood"));
            // Storing everything moves the Wood but keeps the rune that holds the window open.
            Assert.Contains(rune, Inv.GetAllItems());

            // Moving the rune itself is refused: it stays in the inventory and the in-use message
            // is shown.
            MoveClick(rune);
            Assert.Contains(rune, Inv.GetAllItems());
            Assert.Equal("[Center] " + Texts.T("rv_store_rune_in_use"), Host.LastMessage);
        }
    }
}
