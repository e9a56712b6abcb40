/*
 * Tests for the storage core and its network. They cover one core per world, kept by a global key;
 * hover and summary texts; levelled upgrades paid from the inventory; pillars that extend the
 * reach in a chain; range circles in build mode; terminals that need a core; and how config costs
 * and radii are read. The expected strings are the Spanish texts the tests compare against.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using YggdrasilNetwork.Network;
using YggdrasilNetwork.Pieces;
using YggdrasilNetwork.UI;

namespace YggdrasilNetwork.Tests
{
    public class CoreTests
    {
        private const string Core = PieceRegistration.CorePrefab;
        private const string Pillar = PieceRegistration.PillarPrefab;
        /// <summary>
        /// Every test builds around this point, 5 m along z from the player at the origin.
        /// </summary>
        private static readonly Vector3 At = new Vector3(0f, 0f, 5f);

        private static void Fill(GameObject chest, params (string item, int amount)[] stacks)
        {
            foreach ((string item, int amount) in stacks)
                chest.GetComponent<Container>().GetInventory().AddItem(World.CreateItem(item, amount));
        }

        [Fact]
        public void OneCorePerWorldUntilItBreaks()
        {
            Host.Fresh();
            GameObject core = Host.Place(Core, At);
            Assert.True(core);
            // Placing the core sets the world key that blocks a second core.
            Assert.True(ZoneSystem.instance.GetGlobalKey(StorageCore.WorldKey));

            // A second core is refused even 50 m away, and Place returns null.
            Assert.Null(Host.Place(Core, At + Vector3.right * 50f));
            Assert.Equal("[Center] Ya hay un núcleo en este mundo.", Host.LastMessage);

            core.GetComponent<WearNTear>().Destroy();
            World.Step();
            // Destroying the core clears the key one frame later, and a new core can then be
            // placed.
            Assert.False(ZoneSystem.instance.GetGlobalKey(StorageCore.WorldKey));
            Assert.True(Host.Place(Core, At + Vector3.right * 50f));
        }

        [Fact]
        public void HoverShowsLevelChestsRadiusPillarsAndNextCost()
        {
            Host.Fresh();
            GameObject core = Host.Place(Core, At);
            // The pillar 6 m away and the chest 2 m away both lie inside the 8 m sphere, so each
            // is counted once.
            Host.Place(Pillar, At + new Vector3(6f, 0f, 0f));
            Host.Place("piece_chest_wood", At + new Vector3(-2f, 0f, 0f));
            Assert.Equal("Núcleo de Yggdrasil — nivel 0\n1 cofres enlazados · radio 8 m · 1 pilares en la red\n"
                + "[<color=yellow><b>E</b></color>] Resumen de la red\n"
                + "[<color=yellow><b>Mayús + E</b></color>] Mejorar a nivel 1 (radio 14 m): 20 Hierro, 1 Trofeo de Bonemass",
                Host.Player.GetHoverText(core));
        }

        [Fact]
        public void UseSummarisesTheChestsThePlayerMayOpenInTheSpheres()
        {
            Host.Fresh();
            GameObject core = Host.Place(Core, At);
            Host.Place(Pillar, At + new Vector3(8f, 0f, 0f));
            // Counted: the chest 3 m from the core (30 Wood, 5 Stone) and the chest at 16 m,
            // inside the pillar's 8+10=18 m. The chest at 40 m is outside every sphere.
            Fill(Host.Place("piece_chest_wood", At + new Vector3(-3f, 0f, 0f)), ("Wood", 30), ("Stone", 5));
            Fill(Host.Place("piece_chest_wood", At + new Vector3(16f, 0f, 0f)), ("Wood", 25));
            Fill(Host.Place("piece_chest_wood", At + new Vector3(40f, 0f, 0f)), ("Iron", 9));
            // The private chest belongs to another creator, so the player may not open it and it
            // is left out.
            Fill(World.Place("piece_chest_private", At + new Vector3(0f, 0f, 3f), creator: 2002), ("Iron", 4));
            World.Place("guard_stone", At + new Vector3(14f, 0f, 6f), creator: 2002).GetComponent<PrivateArea>().m_radius = 3f;
            // This chest is 7.8 m from the pillar but 1 m from another creator's 3 m ward, so it
            // is left out as well.
            Fill(World.Place("piece_chest_wood", At + new Vector3(14f, 0f, 5f)), ("Iron", 2));

            Assert.True(Host.Player.Interact(core, false, false));
            // The summary counts 2 chests, 2 kinds (Wood, Stone) and 30+5+25=60 items.
            Assert.StartsWith("[Center] Red: 2 cofres, 2 tipos de objetos, 60 en total", Host.LastMessage);
        }

        [Fact]
        public void UpgradeTakesTheCostAndWidensTheRadius()
        {
            Host.Fresh();
            GameObject core = Host.Place(Core, At);
            World.GiveItem("Iron", 15);
            // Shift+E tries the upgrade. With 15 of the 20 Iron it fails and lists only what is
            // missing.
            Assert.False(Host.Player.Interact(core, false, true));
            Assert.Equal("[Center] Faltan materiales: 5 Hierro, 1 Trofeo de Bonemass", Host.LastMessage);

            World.GiveItem("Iron", 5);
            World.GiveItem("TrophyBonemass");
            Assert.True(Host.Player.Interact(core, false, true));
            Assert.Equal("[Center] Núcleo mejorado a nivel 1: radio 14 m", Host.LastMessage);
            // The exact cost is taken, which leaves the inventory empty.
            Assert.Empty(Host.Player.GetInventory().GetAllItems());
            Assert.Contains("radio 14 m", Host.Player.GetHoverText(core));

            World.GiveItem("Silver", 20);
            World.GiveItem("TrophyDragonQueen");
            // The second upgrade, paid in Silver and the Dragon Queen trophy, reaches the top
            // level, so a third is refused.
            Assert.True(Host.Player.Interact(core, false, true));
            Assert.Contains("El núcleo está en su nivel máximo.", Host.Player.GetHoverText(core));
            Assert.False(Host.Player.Interact(core, false, true));
            Assert.Equal("[Center] El núcleo está en su nivel máximo.", Host.LastMessage);

            core.GetComponent<WearNTear>().Destroy();
            World.Step();
            StorageCore again = Host.Place(Core, At).GetComponent<StorageCore>();
            // A core placed after the old one breaks comes back at level 2 with the level 2 radius
            // of 20 m.
            Assert.Equal((2, 20f), (again.Level, again.Radius));
        }

        [Fact]
        public void PillarsChainAcrossRoundsAndShowTheirConnection()
        {
            Host.Fresh();
            // The pillars are placed far to near before any core exists, so the chain must form
            // whatever the order.
            GameObject far = Host.Place(Pillar, At + new Vector3(45f, 0f, 0f));
            GameObject third = Host.Place(Pillar, At + new Vector3(26f, 0f, 0f));
            GameObject second = Host.Place(Pillar, At + new Vector3(17f, 0f, 0f));
            Assert.Equal("Pilar rúnico\n<color=red>Sin conexión con un núcleo</color>", Host.Player.GetHoverText(second));
            // On the core's surface: a point at exactly the radius is inside.
            Host.Place(Pillar, At + new Vector3(8f, 0f, 0f));
            StorageCore core = Host.Place(Core, At).GetComponent<StorageCore>();

            // The spheres chain like this: core 0–8, pillar at 8 reaching 18, pillar at 17
            // reaching 27, pillar at 26 reaching 36. The pillar at 45 is 19 m from the last one,
            // so 4 spheres connect.
            Assert.Equal(4, core.NetworkSpheres().Count);
            Assert.Equal("Pilar rúnico\n<color=#9cf09c>Conectado a la red · radio 10 m</color>", Host.Player.GetHoverText(third));
            Assert.Contains("Sin conexión", Host.Player.GetHoverText(far));
            // The outermost edge is 36 m: 36 is covered and 36.1 is not, so the boundary itself
            // counts as inside.
            Assert.True(core.Covers(At + new Vector3(36f, 0f, 0f)));
            Assert.False(core.Covers(At + new Vector3(36.1f, 0f, 0f)));
        }

        [Fact]
        public void RangeMarkersShowTheRadiusInPlaceModeNearby()
        {
            Host.Fresh();
            GameObject core = Host.Place(Core, At);
            GameObject pillar = Host.Place(Pillar, At + new Vector3(30f, 0f, 0f));
            // Passing true also finds the circle while it is inactive.
            CircleProjector coreCircle = core.GetComponentInChildren<CircleProjector>(true);
            CircleProjector pillarCircle = pillar.GetComponentInChildren<CircleProjector>(true);
            World.Step();
            Assert.False(coreCircle.gameObject.activeInHierarchy);

            // Equipping the hammer for building shows the circles: 8 m for the core and 10 m for a
            // pillar, each in its own colour.
            Host.Player.EquipItem(World.GiveItem("Hammer"));
            World.Step();
            Assert.True(coreCircle.gameObject.activeInHierarchy);
            Assert.Equal((8f, 10f), (coreCircle.m_radius, pillarCircle.m_radius));
            Assert.Equal(new Color(0.3f, 0.65f, 1f, 1f), coreCircle.GetComponentInChildren<Renderer>().material.color);
            Assert.Equal(new Color(0.72f, 0.38f, 1f, 1f), pillarCircle.GetComponentInChildren<Renderer>().material.color);

            // At 81 m from the core the circles are hidden again.
            Host.Player.transform.position = At + new Vector3(-81f, 0f, 0f);
            World.Step();
            Assert.False(coreCircle.gameObject.activeInHierarchy);
        }

        [Fact]
        public void TerminalNeedsACoreInReachToOpen()
        {
            Host.Fresh();
            GameObject terminal = Host.Place(PieceRegistration.TerminalPrefab, At);
            // With no core in reach, the hover shows the red notice and using the terminal fails
            // with the same text.
            Assert.Equal("Terminal de acceso\n<color=red>No hay un núcleo al alcance.</color>", Host.Player.GetHoverText(terminal));
            Assert.False(Host.Player.Interact(terminal, false, false));
            Assert.Equal("[Center] No hay un núcleo al alcance.", Host.LastMessage);

            // A core 3 m away makes the terminal usable; opening it also shows the inventory
            // screen.
            Host.Place(Core, At + new Vector3(3f, 0f, 0f));
            Assert.Equal("Terminal de acceso\n[<color=yellow><b>E</b></color>] Abrir la red", Host.Player.GetHoverText(terminal));
            Assert.True(Host.Player.Interact(terminal, false, false));
            Assert.True(TerminalWindow.IsOpen);
            Assert.True(InventoryGui.IsVisible());
        }

        [Fact]
        public void CostParserSkipsMalformedEntriesAndRadiiNeverShrink()
        {
            Host.Fresh();
            GameObject core = Host.Place(Core, At);
            string cost = YggdrasilPlugin.CostLevel1.Value;
            try
            {
                // Only "Iron:20" and the trimmed " Silver : 2 " survive. Empty names, unknown
                // items, zero, non-numeric, negative, extra-field and amount-less entries are all
                // skipped.
                YggdrasilPlugin.CostLevel1.Value = "Iron:20, :3,Bogus:3,Stone:0,Wood:x,TrophyBonemass:1:2,Wood,Silver:-1, Silver : 2 ";
                Assert.EndsWith("Mejorar a nivel 1 (radio 14 m): 20 Hierro, 2 Plata", Host.Player.GetHoverText(core));
                YggdrasilPlugin.CostLevel1.Value = "";
                // An empty cost string gives an empty list after the colon.
                Assert.EndsWith("(radio 14 m): ", Host.Player.GetHoverText(core));

                YggdrasilPlugin.CoreRadius.Value = 12f;
                YggdrasilPlugin.RadiusLevel1.Value = 10f;
                YggdrasilPlugin.RadiusLevel2.Value = 11f;
                // Each level's radius is at least the one before it: 12, 10 and 11 all become 12.
                Assert.Equal(new[] { 12f, 12f, 12f }, new[] { 0, 1, 2 }.Select(StorageCore.RadiusFor));
                YggdrasilPlugin.RadiusLevel1.Value = 15f;
                // With level 1 at 15, level 2's 11 is raised to 15.
                Assert.Equal(new[] { 12f, 15f, 15f }, new[] { 0, 1, 2 }.Select(StorageCore.RadiusFor));
            }
            finally
            {
                // The config entries are shared by every test, so the finally puts back the values
                // the others expect.
                YggdrasilPlugin.CostLevel1.Value = cost;
                YggdrasilPlugin.CoreRadius.Value = 8f;
                YggdrasilPlugin.RadiusLevel1.Value = 14f;
                YggdrasilPlugin.RadiusLevel2.Value = 20f;
            }
        }
    }
}
