/*
 * Registers five hammer pieces under the Yggdrasil tab: core, terminal, rune pillar, linked chest
 * and abyssal chest. Nothing happens until Init subscribes AddPieces to the vanilla-prefabs event,
 * because each piece is cloned from a vanilla prefab. For every piece, AddPieces clones the
 * prefab, attaches behaviour or marker components, restyles it and hands it to PieceManager. The
 * core, terminal and pillar try a custom model first and fall back to a tint when Apply returns
 * false. The terminal and pillar fall back to stone_pillar as their base when the preferred
 * vanilla prefab is not found.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using YggdrasilNetwork.Models;

namespace YggdrasilNetwork.Pieces
{
    internal static class PieceRegistration
    {
        public const string CorePrefab = "piece_runevault_core";
        public const string TerminalPrefab = "piece_runevault_terminal";
        public const string PillarPrefab = "piece_runevault_pillar";
        public const string LinkedChestPrefab = "piece_runevault_linkedchest";
        public const string AbyssalChestPrefab = "piece_runevault_abyssalchest";
        /// <summary>
        /// Grid size forced onto the abyssal chest's Container: 8 x 8 gives 64 slots.
        /// </summary>
        public const int AbyssalWidth = 8;
        public const int AbyssalHeight = 8;
        public const string HammerCategory = "Yggdrasil";

        public static void Init()
        {
            // Cloning needs vanilla prefabs already loaded, so registration waits for this event.
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
        }

        private static void AddPieces()
        {
            // Unsubscribes first, so the pieces are registered only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

            // Núcleo: encima de stone_pillar
            PieceConfig coreConfig = new PieceConfig
            {
                Name = "$rv_core_name",
                Icon = Visuals.Icon("core"),
                Description = "$rv_core_desc",
                PieceTable = PieceTables.Hammer,
                Category = HammerCategory,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 10, 0, true),
                    new RequirementConfig("SurtlingCore", 1, 0, true),
                }
            };
            // StorageCore and RangeMarker go on the same object. RangeMarker finds the StorageCore
            // there and draws the core's radius in blue.
            CustomPiece core = new CustomPiece(CorePrefab, "stone_pillar", coreConfig);
            core.PiecePrefab.AddComponent<StorageCore>();
            core.PiecePrefab.AddComponent<RangeMarker>();
            // When the custom model is installed, its light sits at the crystal position.
            // Otherwise the stock mesh is tinted and gets a generic light.
            if (CoreModel.Apply(core.PiecePrefab))
            {
                ModelKit.AddLight(core.PiecePrefab, ModelKit.GlowBlue, 5f, 1.0f, CoreModel.CrystalPos);
            }
            else
            {
                Visuals.Tint(core.PiecePrefab, new Color(0.8f, 0.9f, 1.15f), Visuals.RuneBlue * 0.35f);
                Visuals.AddLight(core.PiecePrefab, Visuals.RuneBlue, 5f, 1.6f, 2.2f);
            }
            // Sets the material type to Wood whatever the base prefab used. The null check covers
            // a clone without WearNTear.
            WearNTear coreWear = core.PiecePrefab.GetComponent<WearNTear>();
            if (coreWear) { coreWear.m_materialType = WearNTear.MaterialType.Wood; }
            PieceManager.Instance.AddPiece(core);

            // Terminal: encima de workbench
            string terminalBasePrefab = PrefabManager.Instance.GetPrefab("piece_table") != null
                ? "piece_table" : "stone_pillar";
            PieceConfig terminalConfig = new PieceConfig
            {
                Name = "$rv_terminal_name",
                Icon = Visuals.Icon("terminal"),
                Description = "$rv_terminal_desc",
                PieceTable = PieceTables.Hammer,
                Category = HammerCategory,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("Wood", 10, 0, true),
                    new RequirementConfig("SurtlingCore", 1, 0, true),
                }
            };
            // The base is piece_table if PrefabManager found it above, otherwise stone_pillar.
            CustomPiece terminal = new CustomPiece(TerminalPrefab, terminalBasePrefab, terminalConfig);
            terminal.PiecePrefab.AddComponent<AccessTerminal>();
            // Same model-or-tint fallback as the core, with a smaller light at the model's top.
            if (TerminalModel.Apply(terminal.PiecePrefab))
            {
                ModelKit.AddLight(terminal.PiecePrefab, ModelKit.GlowBlue, 3f, 0.8f, new Vector3(0f, 1.75f, 0f));
            }
            else
            {
                Visuals.Tint(terminal.PiecePrefab, new Color(0.85f, 0.92f, 1.1f), Visuals.RuneBlue * 0.2f);
                Visuals.AddLight(terminal.PiecePrefab, Visuals.RuneBlue, 3f, 1f, 1.4f);
            }
            WearNTear terminalWear = terminal.PiecePrefab.GetComponent<WearNTear>();
            if (terminalWear) { terminalWear.m_materialType = WearNTear.MaterialType.Wood; }
            PieceManager.Instance.AddPiece(terminal);

            // Pilar de runas
            string pillarBasePrefab = PrefabManager.Instance.GetPrefab("wood_pole2") != null
                ? "wood_pole2" : "stone_pillar";
            PieceConfig pillarConfig = new PieceConfig
            {
                Name = "$rv_pillar_name",
                Icon = Visuals.Icon("pillar"),
                Description = "$rv_pillar_desc",
                PieceTable = PieceTables.Hammer,
                Category = HammerCategory,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("BlackMetal", 20, 0, true),
                    new RequirementConfig("TrophyGoblinShaman", 1, 0, true),
                }
            };
            CustomPiece pillar = new CustomPiece(PillarPrefab, pillarBasePrefab, pillarConfig);
            // Only a failed model install tints the pillar. The rune-coloured light below is added
            // in both cases.
            if (!PillarModel.Apply(pillar.PiecePrefab))
            {
                Visuals.Tint(pillar.PiecePrefab, new Color(0.55f, 0.48f, 0.7f), Visuals.RunePurple * 0.4f);
            }
            WearNTear pillarWear = pillar.PiecePrefab.GetComponent<WearNTear>();
            // Raises health to at least 1000 and keeps a higher base value. A base of 500 becomes
            // 1000; a base of 1500 stays 1500.
            if (pillarWear) { pillarWear.m_health = Mathf.Max(pillarWear.m_health, 1000f); }
            pillar.PiecePrefab.AddComponent<RunePillar>();
            // No StorageCore is on the pillar, so its RangeMarker uses PillarRadius and the purple
            // colour.
            pillar.PiecePrefab.AddComponent<RangeMarker>();
            // Luz del color de las runas
            Visuals.AddLight(pillar.PiecePrefab, PillarModel.RuneColor, 4f, 0.8f, 1.8f);
            PieceManager.Instance.AddPiece(pillar);

            // Baúl enlazado: encima del baúl de hierro negro
            PieceConfig linkedConfig = new PieceConfig
            {
                Name = "$rv_linked_name",
                Icon = Visuals.Icon("linked"),
                Description = "$rv_linked_desc",
                PieceTable = PieceTables.Hammer,
                Category = HammerCategory,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("Iron", 30, 0, true),
                    new RequirementConfig("FineWood", 20, 0, true),
                    new RequirementConfig("TrophyDraugr", 1, 0, true),
                }
            };
            // The linked chest is a restyled clone of the black-metal chest and keeps its
            // container size.
            CustomPiece linked = new CustomPiece(LinkedChestPrefab, "piece_chest_blackmetal", linkedConfig);
            linked.PiecePrefab.AddComponent<LinkedChest>();
            Visuals.Tint(linked.PiecePrefab, new Color(0.55f, 0.72f, 1.15f), Visuals.RuneBlue * 0.15f);
            ModelKit.RecolorAccents(linked.PiecePrefab, new Color(0.6f, 2.2f, 4.5f));
            ChestModels.Linked(linked.PiecePrefab);
            Visuals.AddLight(linked.PiecePrefab, Visuals.RuneBlue, 2.5f, 0.8f, 1.0f);
            // Renaming the Container makes the chest's inventory show the piece's name instead of
            // the base chest's name.
            Container linkedContainer = linked.PiecePrefab.GetComponent<Container>();
            if (linkedContainer) { linkedContainer.m_name = "$rv_linked_name"; }
            PieceManager.Instance.AddPiece(linked);

            // Baúl abismal
            PieceConfig abyssalConfig = new PieceConfig
            {
                Name = "$rv_abyssal_name",
                Icon = Visuals.Icon("abyssal"),
                Description = "$rv_abyssal_desc",
                PieceTable = PieceTables.Hammer,
                Category = HammerCategory,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("Frostwood", 30, 0, true),
                    new RequirementConfig("TrophyJotunWitch", 1, 0, true),
                }
            };
            // The abyssal chest uses the same base chest but overrides the container size below.
            CustomPiece abyssal = new CustomPiece(AbyssalChestPrefab, "piece_chest_blackmetal", abyssalConfig);
            abyssal.PiecePrefab.AddComponent<AbyssalChest>();
            Visuals.Tint(abyssal.PiecePrefab, new Color(0.42f, 0.34f, 0.55f), Visuals.RunePurple * 0.2f);
            ModelKit.RecolorAccents(abyssal.PiecePrefab, new Color(0.9f, 0.2f, 1.8f));
            ChestModels.Abyssal(abyssal.PiecePrefab);
            Visuals.AddLight(abyssal.PiecePrefab, Visuals.RunePurple, 3.5f, 1.2f, 1.2f);
            Container abyssalContainer = abyssal.PiecePrefab.GetComponent<Container>();
            // Without a Container the clone keeps no custom name or size. It is still registered.
            if (abyssalContainer)
            {
                abyssalContainer.m_name = "$rv_abyssal_name";
                abyssalContainer.m_width = AbyssalWidth;
                abyssalContainer.m_height = AbyssalHeight;
            }
            PieceManager.Instance.AddPiece(abyssal);

            // Logs only the core and terminal names, plus the terminal base actually chosen.
            YggdrasilPlugin.Log.LogInfo("Piezas registradas: " + CorePrefab + ", " + TerminalPrefab + " (base " + terminalBasePrefab + ")");
        }
    }
}
