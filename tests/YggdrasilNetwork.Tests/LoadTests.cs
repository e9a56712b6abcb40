/*
 * Checks that one fresh plugin load leaves everything in place. Every setting holds its default,
 * with the first six marked admin-only. The core name reads in Spanish, both at start and after an
 * English Localization is built and Texts.Register runs again. The five pieces sit in the hammer
 * table and in ZNetScene with the expected children and an 8×8 abyssal chest. Both runes have a
 * workbench recipe.
 */
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;
using Xunit;
using YggdrasilNetwork.I18n;
using YggdrasilNetwork.Items;
using YggdrasilNetwork.Models;
using YggdrasilNetwork.Pieces;

namespace YggdrasilNetwork.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsItsSettingsTextsPiecesAndRunes()
        {
            // Host.Fresh resets the harness first, so the asserts see only what this load
            // produced.
            Host.Fresh();
            ConfigEntryBase[] settings =
            {
                YggdrasilPlugin.CoreRadius, YggdrasilPlugin.RadiusLevel1, YggdrasilPlugin.RadiusLevel2,
                YggdrasilPlugin.CostLevel1, YggdrasilPlugin.CostLevel2, YggdrasilPlugin.PillarRadius,
                YggdrasilPlugin.DebugLog, YggdrasilPlugin.ChestFilterMode
            };
            // Nothing may have been written back over a default during loading, so each BoxedValue
            // must equal its DefaultValue.
            Assert.All(settings, s => Assert.Equal(s.DefaultValue, s.BoxedValue));
            // The values are listed in the same order as the settings array above, so a reordered
            // array breaks this check as well.
            Assert.Equal(new object[] { 8f, 14f, 20f, "Iron:20,TrophyBonemass:1", "Silver:20,TrophyDragonQueen:1", 10f, false, ChestFilter.ConPermiso },
                settings.Select(s => s.BoxedValue).ToArray());
            // The first six settings must carry an admin-only ConfigurationManagerAttributes tag,
            // while DebugLog and ChestFilterMode must not.
            Assert.Equal(new[] { true, true, true, true, true, true, false, false },
                settings.Select(s => s.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true)).ToArray());

            Assert.Equal("Núcleo de Yggdrasil", Localization.instance.Localize("$rv_core_name"));
            Localization spanish = Localization.instance;
            try
            {
                // The finally block restores the saved instance, so later tests keep the Spanish
                // texts even if the assert inside fails.
                new Localization("English");
                Texts.Register();
                Assert.Equal("Núcleo de Yggdrasil", Localization.instance.Localize("$rv_core_name"));
            }
            finally
            {
                Localization.instance = spanish;
            }

            PieceTable hammer = ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
            string[] ours = { PieceRegistration.CorePrefab, PieceRegistration.TerminalPrefab, PieceRegistration.PillarPrefab,
                PieceRegistration.LinkedChestPrefab, PieceRegistration.AbyssalChestPrefab };
            foreach (string name in ours)
            {
                // Single fails both when the piece is missing from the hammer and when it was
                // added twice.
                GameObject prefab = hammer.m_pieces.Single(p => p.name == name);
                Piece piece = prefab.GetComponent<Piece>();
                Assert.Equal(PieceRegistration.HammerCategory, piece.m_category);
                Assert.NotEmpty(piece.m_resources);
                // Unity's object-to-bool conversion is false for a null or destroyed object, so
                // every requirement must point at a live item.
                Assert.All(piece.m_resources, r => Assert.True(r.m_resItem));
                Assert.True(piece.m_icon);
                // The hammer entry and the ZNetScene lookup must be the same prefab object, not
                // two copies.
                Assert.Equal(prefab, ZNetScene.instance.GetPrefab(name));
            }
            GameObject core = ZNetScene.instance.GetPrefab(PieceRegistration.CorePrefab);
            Assert.True(core.transform.Find("YggdrasilCrystal"));
            Assert.True(core.transform.Find("YggdrasilModel").GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            Assert.True(ZNetScene.instance.GetPrefab(PieceRegistration.LinkedChestPrefab).transform.Find("YggdrasilDecor"));
            Container abyssal = ZNetScene.instance.GetPrefab(PieceRegistration.AbyssalChestPrefab).GetComponent<Container>();
            // A tuple comparison checks width and height in a single assert.
            Assert.Equal((8, 8), (abyssal.m_width, abyssal.m_height));

            foreach (string rune in new[] { AccessRune.AccessPrefab, AccessRune.VoidPrefab })
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(rune);
                Assert.True(item);
                // The null check on m_item skips recipes without an item, and Single requires
                // exactly one recipe per rune.
                Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.gameObject == item);
                // GetPrefabName is applied to the station object's name before comparing, so the
                // check is made against the prefab name.
                Assert.Equal("piece_workbench", ZNetView.GetPrefabName(recipe.m_craftingStation.gameObject.name));
                Assert.NotEmpty(recipe.m_resources);
                Assert.True(item.transform.Find("YggdrasilModel"));
            }
        }
    }
}
