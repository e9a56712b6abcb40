/*
 * Exercises the terminal window end to end through the test harness. Each test starts with
 * Host.Fresh, places a core and a terminal with chests nearby, and opens the window by interacting
 * as the player. World.Step and World.Advance then run frames and time, so refreshes and chest
 * requests complete before the asserts. The private fields of the window and its cells are read by
 * reflection through F. Grid, Footer and Cell turn the visible UI into strings for comparison. The
 * last tests call ChestRpc.MaxFit, StorageNetwork aggregation and the chest filter setting
 * directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using YggdrasilNetwork.Network;
using YggdrasilNetwork.Pieces;
using YggdrasilNetwork.UI;
using Btn = UnityEngine.EventSystems.PointerEventData.InputButton;

namespace YggdrasilNetwork.Tests
{
    public class TerminalWindowTests
    {
        /// <summary>
        /// The footer shows this text while the network holds items and no cell is hovered.
        /// </summary>
        private const string Help = "Clic: tomar · Clic derecho: tomar 1 · Ctrl+clic: tomar una pila\nSuelta objetos de tu inventario sobre el panel para guardarlos.";
        /// <summary>
        /// With the core at (0,0,4), A and B stand 3 units to either side of it.
        /// </summary>
        private static readonly Vector3 A = new Vector3(3f, 0f, 4f), B = new Vector3(-3f, 0f, 4f);

        private static TerminalWindow Win => Object.FindObjectOfType<TerminalWindow>();
        /// <summary>
        /// GetField returns null for an unknown name, so renaming a private field makes every
        /// caller throw here.
        /// </summary>
        private static T F<T>(object o, string field) =>
            (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        /// <summary>
        /// The panel is looked up beside the inventory container, under the same parent.
        /// </summary>
        private static Transform Panel => InventoryGui.instance.m_container.parent.Find("RuneVaultPanel");
        private static Transform Dialog => Panel.Find("AmountDialog");
        private static string Footer => F<Text>(Win, "_footer").text;
        private static Inventory Inv => Host.Player.GetInventory();
        /// <summary>
        /// Items are counted by their shared name, so the prefab given only supplies that key.
        /// </summary>
        private static int Count(Inventory inv, string prefab) => inv.CountItems(World.CreateItem(prefab).m_shared.m_name);

        /// <summary>
        /// Only active cells count as shown, because the list can also hold hidden cells.
        /// </summary>
        private static List<ItemCell> Cells => F<List<ItemCell>>(Win, "_cells").Where(c => c.gameObject.activeSelf).ToList();
        private static NetworkItem ItemOf(ItemCell c) => F<NetworkItem>(c, "_item");
        /// <summary>
        /// Each entry is the localized name, a colon and all of the cell's texts joined together.
        /// For example, 4 iron of quality 3 yields "Hierro:4★3".
        /// </summary>
        private static string Grid => string.Join(",", Cells.Select(c => Localization.instance.Localize(ItemOf(c).Name) + ":"
            + string.Concat(c.GetComponentsInChildren<Text>().Select(t => t.text))));
        /// <summary>
        /// Matching is by shared name, and First returns the first such cell when there are several
        /// qualities.
        /// </summary>
        private static ItemCell Cell(string prefab) => Cells.First(c => ItemOf(c).Name == World.CreateItem(prefab).m_shared.m_name);

        /// <summary>
        /// Inactive buttons are included, and the first button whose label matches exactly is used.
        /// </summary>
        private static Button Button(Transform root, string label) => root.GetComponentsInChildren<Button>(true)
            .First(b => b.GetComponentInChildren<Text>(true).text == label);

        /// <summary>
        /// The key is held for one frame and then released, followed by three more frames so the
        /// window can react.
        /// </summary>
        private static void Key(KeyCode key)
        {
            Input.Press(key);
            World.Step();
            Input.Release(key);
            World.Step(3);
        }

        private static Container Chest(Vector3 pos, params (string item, int n)[] items)
        {
            Container c = Host.Place("piece_chest_wood", pos).GetComponent<Container>();
            foreach (var (item, n) in items) c.GetInventory().AddItem(World.CreateItem(item, n));
            return c;
        }

        /// <summary>
        /// The terminal at (1,0,1) stands inside the core's range, and so do chests A and B.
        /// </summary>
        private static GameObject Terminal()
        {
            Host.Place(PieceRegistration.CorePrefab, new Vector3(0f, 0f, 4f));
            return Host.Place(PieceRegistration.TerminalPrefab, new Vector3(1f, 0f, 1f));
        }

        private static void Open(GameObject terminal)
        {
            // Interact must report success, otherwise every later assert would run against a
            // closed window.
            Assert.True(Host.Player.Interact(terminal, false, false));
            World.Step(3);
        }

        /// <summary>Core, terminal, chest A with 30 Wood + 5 Stone and B with 25 Wood; the window open.</summary>
        private static (Container a, Container b, GameObject terminal) OpenNetwork()
        {
            GameObject terminal = Terminal();
            Container a = Chest(A, ("Wood", 30), ("Stone", 5));
            Container b = Chest(B, ("Wood", 25));
            Open(terminal);
            return (a, b, terminal);
        }

        [Fact]
        public void OpensOverTheInventoryWithChestsGridFooterAndTooltip()
        {
            Host.Fresh();
            GameObject terminal = Terminal();
            Open(terminal);
            Assert.True(TerminalWindow.IsOpen && InventoryGui.IsVisible() && Panel.gameObject.activeInHierarchy);
            // Before any chest exists, the window shows zero chests and the empty-network footer.
            Assert.Equal("0 cofres", F<Text>(Win, "_chestsText").text);
            Assert.Equal("La red está vacía.", Footer);

            Container a = Chest(A, ("Wood", 30), ("Stone", 5));
            Container b = Chest(B, ("Wood", 25));
            // The window notices the new chests only after this much time has passed.
            World.Advance(0.6f);
            Assert.Equal("2 cofres", F<Text>(Win, "_chestsText").text);
            Assert.Equal("Madera:55,Piedra:5", Grid);
            Assert.Equal(Help, Footer);

            // Adding to the item list directly skips stack limits, so a single stack of 12345
            // appears and is shortened to "12k".
            b.GetInventory().GetAllItems().Add(World.CreateItem("FineWood", 12345));
            ItemDrop.ItemData iron = World.CreateItem("Iron", 4);
            iron.m_quality = 3;
            b.GetInventory().AddItem(iron);
            World.Advance(0.6f);
            // This order matches largest amount first: 12345, then 55, then 5, then 4.
            Assert.Equal("Madera fina:12k,Madera:55,Piedra:5,Hierro:4★3", Grid);

            ItemCell cell = Cell("Iron");
            cell.OnPointerEnter(new PointerEventData());
            // Hovering shows the name, the quality and the total, and leaving the cell restores
            // the help text.
            Assert.Equal("Hierro (nivel 3) × 4", Footer);
            cell.OnPointerExit(new PointerEventData());
            Cell("Stone").OnPointerEnter(new PointerEventData());
            Assert.Equal("Piedra × 5", Footer);
            Cell("Stone").OnPointerExit(new PointerEventData());
            Assert.Equal(Help, Footer);
        }

        [Fact]
        public void SearchCategoriesAndSortsFilterAndOrderTheGrid()
        {
            Host.Fresh();
            GameObject terminal = Terminal();
            Chest(A, ("Wood", 30), ("CookedMeat", 3), ("SwordIron", 1), ("ArmorIronChest", 1));
            Chest(B, ("Hammer", 1), ("FishingBait", 40), ("TrophyDraugr", 2));
            Open(terminal);
            InputField search = F<InputField>(Win, "_search");
            // "MAD" still finds Madera, so the search ignores case on the localized name.
            search.text = "MAD";
            World.Step();
            Assert.Equal("Madera:30", Grid);
            search.text = "zzz";
            World.Step();
            Assert.Empty(Cells);
            Assert.Equal("Nada coincide con la búsqueda.", Footer);
            // The X button clears the search, bringing back all seven kinds.
            Host.Click(Button(Panel, "X"));
            Assert.Equal(7, Cells.Count);

            var tabs = new[] { ("Materiales", "Madera:30,Trofeo de draugr:2"), ("Comida", "Carne asada:3"),
                ("Armas", "Espada de hierro:1"), ("Armaduras", "Coraza de hierro:1"),
                ("Herramientas", "Cebo de pesca:40,Martillo:1"), ("Otros", "") };
            foreach (var (tab, grid) in tabs)
            {
                Host.Click(Button(Panel, tab));
                Assert.Equal(grid, Grid);
                Assert.Equal(GUIManager.Instance.ValheimOrange, Button(Panel, tab).GetComponentInChildren<Text>().color);
                Assert.Equal(Color.white, Button(Panel, "Todo").GetComponentInChildren<Text>().color);
            }
            Host.Click(Button(Panel, "Todo"));
            Host.Click(Button(Panel, "Nombre"));
            // Nombre sorts alphabetically by the localized name.
            Assert.Equal("Carne asada,Cebo de pesca,Coraza de hierro,Espada de hierro,Madera,Martillo,Trofeo de draugr",
                string.Join(",", Cells.Select(c => Localization.instance.Localize(ItemOf(c).Name))));
            Assert.Equal(GUIManager.Instance.ValheimOrange, Button(Panel, "Nombre").GetComponentInChildren<Text>().color);
            Assert.Equal(Color.white, Button(Panel, "Cantidad").GetComponentInChildren<Text>().color);
            Host.Click(Button(Panel, "Tipo"));
            // Tipo groups the kinds in tab order: materials, food, weapons, armor, then tools.
            Assert.Equal("Madera,Trofeo de draugr,Carne asada,Espada de hierro,Coraza de hierro,Cebo de pesca,Martillo",
                string.Join(",", Cells.Select(c => Localization.instance.Localize(ItemOf(c).Name))));
            Host.Click(Button(Panel, "Cantidad"));
            // Cantidad puts the largest amount first, which is the 40 bait.
            Assert.Equal("Cebo de pesca", Localization.instance.Localize(ItemOf(Cells[0]).Name));
        }

        [Fact]
        public void TakesByClickDialogAndCtrlThroughTheChestOwners()
        {
            Host.Fresh();
            var (a, b, _) = OpenNetwork();
            // A left click on a stackable kind opens the amount dialog, and Return confirms the 40
            // typed into it.
            Host.Click(Cell("Wood"));
            Assert.True(Dialog.gameObject.activeSelf);
            Dialog.GetComponentInChildren<InputField>(true).text = "40";
            Key(KeyCode.Return);
            Assert.False(Dialog.gameObject.activeSelf);
            Assert.Equal(40, Count(Inv, "Wood"));
            // 55 − 40 leaves 15, spread over both chests.
            Assert.Equal(15, Count(a.GetInventory(), "Wood") + Count(b.GetInventory(), "Wood"));
            Assert.StartsWith("[TopLeft] Tomaste", Host.LastMessage);
            Assert.Equal("Madera:15,Piedra:5", Grid);

            Host.Click(Cell("Wood"), Btn.Right);
            // A right click takes exactly one, bringing the player from 40 to 41.
            Assert.Equal(41, Count(Inv, "Wood"));
            int shown = MessageHud.instance.m_shown.Count;
            Input.Press(KeyCode.LeftControl);
            Host.Click(Cell("Wood"));
            Input.Release(KeyCode.LeftControl);
            // Only 55 − 41 = 14 remain, so the Ctrl+click stack takes all of them.
            Assert.Equal(55, Count(Inv, "Wood"));
            // The stack tops up the 41 held and opens a new one: the messages name all 14 that arrived.
            Assert.Equal(14, MessageHud.instance.m_shown.Skip(shown).Sum(m => int.Parse(m.Split(' ')[2])));

            b.GetInventory().AddItem(World.CreateItem("SwordIron"));
            World.Advance(0.6f);
            Host.Click(Cell("SwordIron"));
            // A single non-stackable item is taken directly, without the dialog.
            Assert.False(Dialog.gameObject.activeSelf);
            Assert.Equal(1, Count(Inv, "SwordIron"));
            Assert.Equal("[TopLeft] Tomaste 1 Espada de hierro.", Host.LastMessage);

            // The inventory fills while the request travels: the stones land at the player's feet.
            Host.Click(Cell("Stone"), Btn.Right, 0);
            while (Inv.GetEmptySlots() > 0) Inv.AddItem(World.CreateItem("Hammer"));
            // The inventory was filled after the click but before these frames ran, so the
            // arriving stone cannot fit.
            World.Step(3);
            Assert.Equal(0, Count(Inv, "Stone"));
            // The stone is dropped into the world as a one-item ItemDrop.
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "$item_stone" && d.m_itemData.m_stack == 1);
            Assert.Equal("[TopLeft] Tomaste 1 Piedra.", Host.LastMessage);
            Host.Click(Cell("Stone"), Btn.Right);
            // With the inventory still full nothing can be taken, and chest A keeps its 4 stones.
            Assert.Equal("[Center] No se pudo tomar nada.", Host.LastMessage);
            Assert.Equal(4, Count(a.GetInventory(), "Stone"));
        }

        [Fact]
        public void AmountDialogButtonsClampAndEscapeCancels()
        {
            Host.Fresh();
            OpenNetwork();
            Host.Click(Cell("Wood"));
            InputField amount = Dialog.GetComponentInChildren<InputField>(true);
            Assert.Equal("Tomar Madera (hay 55)", Dialog.GetComponentsInChildren<Text>(true)[0].text);
            // The default amount is 50, the same value Pila gives, which is less than the 55
            // available.
            Assert.Equal("50", amount.text);
            var steps = new[] { ("+", "51"), ("Todo", "55"), ("+", "55"), ("Mitad", "27"), ("-", "26"), ("1", "1"),
                ("-", "1"), ("10", "10"), ("Pila", "50") };
            foreach (var (button, expected) in steps)
            {
                Host.Click(Button(Dialog, button));
                Assert.Equal(expected, amount.text);
            }
            amount.text = "999";
            // 999 is clamped in the button label to the 55 available.
            Assert.Equal("Tomar 55", Button(Dialog, "Tomar 55").GetComponentInChildren<Text>().text);
            amount.text = "";
            // Empty text counts as 1, so plus then gives 2.
            Assert.NotNull(Button(Dialog, "Tomar 1"));
            Host.Click(Button(Dialog, "+"));
            Assert.Equal("2", amount.text);
            // Escape closes the dialog and takes nothing.
            Key(KeyCode.Escape);
            Assert.False(Dialog.gameObject.activeSelf);
            Assert.Equal(0, Count(Inv, "Wood"));
            Host.Click(Cell("Wood"));
            Host.Click(Button(Dialog, "Cancelar"));
            Assert.False(Dialog.gameObject.activeSelf);
            Assert.Equal("Madera:55,Piedra:5", Grid);
        }

        [Fact]
        public void StoresByMoveClickDragAndStoreExisting()
        {
            Host.Fresh();
            var (a, b, _) = OpenNetwork();
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData stone = Host.Give("Stone", 10, 0, 1);
            // A move-click stores the stack in chest A, which already holds stone, so it goes from
            // 5 to 15 and B gets none.
            gui.ClickGrid(gui.m_playerGrid, stone, InventoryGrid.Modifier.Move);
            World.Step(3);
            Assert.Equal(15, Count(a.GetInventory(), "Stone"));
            Assert.Equal(0, Count(b.GetInventory(), "Stone") + Count(Inv, "Stone"));
            Assert.Equal("[TopLeft] Guardaste 10 Piedra.", Host.LastMessage);

            // Dragged onto a cell, then onto the panel (a left press over it).
            gui.ClickGrid(gui.m_playerGrid, Host.Give("Wood", 4, 1, 1), InventoryGrid.Modifier.Select);
            // Clicking any cell while dragging stores the dragged stack, so 55 + 4 = 59 wood.
            Host.Click(Cell("Stone"));
            Assert.Null(gui.GetDragItem());
            Assert.Equal(59, Count(a.GetInventory(), "Wood") + Count(b.GetInventory(), "Wood"));
            gui.ClickGrid(gui.m_playerGrid, Host.Give("Wood", 6, 1, 1), InventoryGrid.Modifier.Select);
            // ScreenRect is private to RectTransform, so reflection is used to aim the mouse at
            // the panel's centre, where a left press stores the 6 wood.
            Input.mousePosition = ((Rect)typeof(RectTransform).GetMethod("ScreenRect", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Panel, null)).center;
            Key(KeyCode.Mouse0);
            Assert.Equal(65, Count(a.GetInventory(), "Wood") + Count(b.GetInventory(), "Wood"));
            Assert.Equal(0, Count(Inv, "Wood"));

            ItemDrop.ItemData armor = Host.Give("ArmorIronChest", 1, 2, 1);
            Host.Player.EquipItem(armor);
            b.GetInventory().AddItem(World.CreateItem("ArmorIronChest"));
            Host.Give("Wood", 5, 0, 0);
            Host.Give("Wood", 7, 3, 1);
            Host.Give("Stone", 3, 4, 1);
            Host.Give("CookedMeat", 2, 5, 1);
            World.Advance(0.6f);
            gui.ClickGrid(gui.m_playerGrid, armor, InventoryGrid.Modifier.Drop);
            // An equipped item is refused even though the network already holds the same kind of
            // armor.
            Assert.Equal("[Center] No puedes guardar un objeto equipado.", Host.LastMessage);
            // Store-existing takes only kinds the network already holds. The equipped armor,
            // cooked meat and the 5 wood given with last argument 0 stay, while the 7 wood and 3
            // stone go, so stone reaches 18.
            Host.Click(Button(Panel, "Guardar lo que ya hay en la red"));
            Assert.Equal(new[] { "ArmorIronChest:1", "Wood:5", "CookedMeat:2" },
                Inv.GetAllItems().Select(i => i.m_dropPrefab.name + ":" + i.m_stack).ToArray());
            Assert.Equal(18, Count(a.GetInventory(), "Stone"));
            // A second run finds nothing left to move.
            Host.Click(Button(Panel, "Guardar lo que ya hay en la red"));
            Assert.Equal("[Center] No había nada para guardar en la red.", Host.LastMessage);
        }

        [Fact]
        public void ClosesWhenWalkingAwayHidingOrDyingAndReleasesTheInputBlock()
        {
            Host.Fresh();
            var (_, _, terminal) = OpenNetwork();
            // Focusing the search field blocks game input.
            F<InputField>(Win, "_search").ActivateInputField();
            World.Step(2);
            Assert.True(GUIManager.IsInputBlocked);
            // At x = 7.5 the player is out of range, and leaving range closes the window and the
            // inventory and releases the input block.
            Host.Player.transform.position = new Vector3(7.5f, 0f, 1f);
            World.Step();
            Assert.False(TerminalWindow.IsOpen || InventoryGui.IsVisible() || Panel.gameObject.activeSelf);
            Assert.False(GUIManager.IsInputBlocked);

            Host.Player.transform.position = Vector3.zero;
            Open(terminal);
            // Hiding the inventory does not close the window in the same frame, but it closes
            // within half a second.
            InventoryGui.instance.Hide();
            World.Step();
            Assert.True(TerminalWindow.IsOpen);
            World.Advance(0.5f);
            Assert.False(TerminalWindow.IsOpen);

            Open(terminal);
            // The open amount dialog blocks input too, and death must release that block.
            Host.Click(Cell("Wood"));
            World.Step(2);
            Assert.True(GUIManager.IsInputBlocked);
            try
            {
                Host.Player.SetHealth(0f);
                World.Step();
                Assert.False(TerminalWindow.IsOpen);
                Assert.False(GUIManager.IsInputBlocked);
            }
            finally
            {
                // m_dead is cleared by reflection so the player is not left dead, even when an
                // assert fails.
                typeof(Character).GetField("m_dead", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Host.Player, false);
            }
        }

        [Fact]
        public void MaxFitFindsTheLargestPartAtTheEdges()
        {
            Host.Fresh();
            // Two empty slots of wood hold 100, which shows a stack size of 50. So 101 is cut to
            // 100, and after adding 99 only 1 more fits.
            var inv = new Inventory("t", null, 2, 1);
            ItemDrop.ItemData wood = World.CreateItem("Wood", 1);
            Assert.Equal(0, ChestRpc.MaxFit(inv, wood, 0));
            Assert.Equal(100, ChestRpc.MaxFit(inv, wood, 100));
            Assert.Equal(100, ChestRpc.MaxFit(inv, wood, 101));
            Assert.Equal(1, ChestRpc.MaxFit(inv, wood, 1));
            inv.AddItem(World.CreateItem("Wood", 99));
            Assert.Equal(1, ChestRpc.MaxFit(inv, wood, 7));
            inv.AddItem(World.CreateItem("Wood", 1));
            // With both slots full, nothing fits.
            Assert.Equal(0, ChestRpc.MaxFit(inv, wood, 7));
        }

        [Fact]
        public void AggregationKeepsFirstSeenOrderAndSeparatesQualities()
        {
            Host.Fresh();
            Host.Place(PieceRegistration.CorePrefab, new Vector3(0f, 0f, 4f));
            ItemDrop.ItemData good = World.CreateItem("Wood", 4);
            good.m_quality = 2;
            Chest(new Vector3(1f, 0f, 4f), ("Stone", 5), ("Wood", 3));
            Chest(new Vector3(0f, 0f, 6f), ("Iron", 1)).GetInventory().AddItem(good);
            Chest(A, ("Wood", 6), ("Stone", 2));
            // Amounts are summed per name and quality, giving stone 5+2 = 7 and wood 3+6 = 9. The
            // quality-2 wood stays separate, and the order follows where each kind was first met.
            List<NetworkItem> items = StorageNetwork.For(StorageCore.All[0], World.LocalId).AggregateItems();
            Assert.Equal(new[] { "$item_stone:1:7", "$item_wood:1:9", "$item_iron:1:1", "$item_wood:2:4" },
                items.Select(i => i.Name + ":" + i.Quality + ":" + i.Amount).ToArray());
        }

        [Fact]
        public void StoreGoesFirstToChestsHoldingTheItemThenWhatFitsAndReturnsTheRest()
        {
            Host.Fresh();
            GameObject terminal = Terminal();
            Container near = Chest(new Vector3(1f, 0f, 4f), ("Wood", 450));
            Container holder = Chest(A, ("Stone", 5), ("Wood", 450));
            Open(terminal);
            InventoryGui gui = InventoryGui.instance;
            gui.ClickGrid(gui.m_playerGrid, Host.Give("Stone", 50, 0, 1), InventoryGrid.Modifier.Move);
            World.Step(3);
            // Holder, which already holds stone, takes what it can until it reaches 50, and the
            // remaining 5 go to near.
            Assert.Equal(50, Count(holder.GetInventory(), "Stone"));
            Assert.Equal(5, Count(near.GetInventory(), "Stone"));

            // The chest fills while the items travel: what does not fit comes back.
            gui.ClickGrid(gui.m_playerGrid, Host.Give("Stone", 40, 0, 1), InventoryGrid.Modifier.Move);
            // The 35 stones added while the request travels leave near room for only 10 more, so
            // 30 come back to the player.
            near.GetInventory().AddItem(World.CreateItem("Stone", 35));
            World.Step(3);
            Assert.Equal(30, Count(Inv, "Stone"));
            Assert.Equal(50, Count(near.GetInventory(), "Stone"));
            Assert.Equal("[TopLeft] Guardaste 10 Piedra.", Host.LastMessage);
            // Storing the returned 30 now fails, because no chest has room.
            gui.ClickGrid(gui.m_playerGrid, Inv.GetAllItems()[0], InventoryGrid.Modifier.Move);
            World.Step(3);
            Assert.Equal("[Center] No hay lugar para Piedra en la red.", Host.LastMessage);
            Assert.Equal(30, Count(Inv, "Stone"));
        }

        [Theory]
        [InlineData(ChestFilter.ConPermiso, 3)]
        [InlineData(ChestFilter.SoloPropios, 2)]
        public void OnlyOwnAccessibleChestsCountAndOneInUseIsLeftOut(ChestFilter mode, int count)
        {
            Host.Fresh();
            // The setting is global, so the finally block restores it for the other tests.
            ChestFilter before = YggdrasilPlugin.ChestFilterMode.Value;
            YggdrasilPlugin.ChestFilterMode.Value = mode;
            try
            {
                GameObject terminal = Terminal();
                Container inUse = Chest(new Vector3(2f, 0f, 4f), ("Wood", 10));
                Chest(B, ("Wood", 10));
                World.Place("piece_chest_wood", new Vector3(0f, 0f, 10f), 2002).GetComponent<Container>()
                    .GetInventory().AddItem(World.CreateItem("Wood", 10));
                World.Place("piece_chest_private", new Vector3(0f, 0f, 8f), 2002);
                World.Place("Cart", new Vector3(2f, 0f, 7f));
                World.Place("piece_chest_wood", new Vector3(-2f, 0f, 7f), 0L);
                World.Place("piece_chest_wood", new Vector3(-4f, 0f, 7f), 2002);
                World.Place("guard_stone", new Vector3(-4f, 0f, 7f), 2002).GetComponent<PrivateArea>().m_radius = 1f;
                World.Step();
                inUse.SetInUse(true);
                Open(terminal);
                // The two modes differ by exactly one chest in the count.
                Assert.Equal(count + " cofres", F<Text>(Win, "_chestsText").text);
                Host.Click(Cell("Wood"), Btn.Right);
                // The right click takes 1 wood from some other chest, while the chest marked in
                // use keeps all 10.
                Assert.Equal(10, Count(inUse.GetInventory(), "Wood"));
                Assert.Equal(1, Count(Inv, "Wood"));
            }
            finally
            {
                YggdrasilPlugin.ChestFilterMode.Value = before;
            }
        }
    }
}
