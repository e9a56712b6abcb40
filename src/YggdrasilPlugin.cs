/*
 * Sets up the plugin in Awake. It binds the static config entries, runs the registration and UI
 * setup, adds the tracker component, and applies every Harmony patch in the assembly. Start runs
 * later and fills the Compat flags, then patches QuickStackCompat only when that flag is set.
 * Because it uses the same Harmony instance, OnDestroy's UnpatchAll also removes that patch. Log
 * and the config entries stay null until Awake assigns them. The Compat flags stay false until
 * Detect runs.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using YggdrasilNetwork.Items;
using YggdrasilNetwork.Network;
using YggdrasilNetwork.Pieces;
using YggdrasilNetwork.UI;

namespace YggdrasilNetwork
{
    /// <summary>
    /// Yggdrasil Network: una red de crafteo.
    /// El núcleo enlaza los cofres en su radio y desde él se craftea con sus materiales.
    /// El núcleo se mejora por niveles que amplían su radio.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(Compat.MultiUserChestGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Compat.StashLinkGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Compat.QuickStackStoreGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Compat.PathOfValheimanGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class YggdrasilPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony id and names the BepInEx config file, so changing it
        /// leaves old settings behind and breaks UnpatchAll matching.
        /// </summary>
        public const string PluginGuid = "ralletro.valheim.yggdrasilnetwork";
        public const string PluginName = "Yggdrasil Network";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Assigned first in Awake. Code that logs through it, such as Visuals.Icon and
        /// Compat.Detect, needs Awake to have run.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // Configuración (BepInEx ConfigurationManager / F1).
        internal static ConfigEntry<float> CoreRadius;
        internal static ConfigEntry<float> RadiusLevel1;
        internal static ConfigEntry<float> RadiusLevel2;
        internal static ConfigEntry<string> CostLevel1;
        internal static ConfigEntry<string> CostLevel2;
        internal static ConfigEntry<float> PillarRadius;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<ChestFilter> ChestFilterMode;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // One attribute object is shared by the entries that pass it, so they are marked
            // admin-only in the configuration manager. DebugLog and ChestFilterMode do not pass
            // it.
            ConfigurationManagerAttributes admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // AcceptableValueRange limits the radius to 2–16 metres, with a default of 8.
            CoreRadius = Config.Bind("Red", "Radio del núcleo", 8f, new ConfigDescription(
                "Metros alrededor del núcleo en que se enlazan cofres.",
                new AcceptableValueRange<float>(2f, 16f), admin));
            RadiusLevel1 = Config.Bind("Progresión", "Radio nivel 1", 14f, new ConfigDescription(
                "Radio del núcleo tras la mejora del Pantano. Nunca menor que el radio base.",
                new AcceptableValueRange<float>(4f, 32f), admin));
            RadiusLevel2 = Config.Bind("Progresión", "Radio nivel 2", 20f, new ConfigDescription(
                "Radio del núcleo tras la mejora de la Montaña. Nunca menor que el nivel 1.",
                new AcceptableValueRange<float>(8f, 64f), admin));
            // The default means 20 Iron and 1 TrophyBonemass. Passing null for acceptable values
            // lets any string through unchecked.
            CostLevel1 = Config.Bind("Progresión", "Costo nivel 1", "Iron:20,TrophyBonemass:1", new ConfigDescription(
                "Materiales para mejorar el núcleo a nivel 1 (prefab:cantidad, separados por coma).",
                null, admin));
            CostLevel2 = Config.Bind("Progresión", "Costo nivel 2", "Silver:20,TrophyDragonQueen:1", new ConfigDescription(
                "Materiales para mejorar el núcleo a nivel 2 (prefab:cantidad, separados por coma).",
                null, admin));
            PillarRadius = Config.Bind("Progresión", "Radio del pilar rúnico", 10f, new ConfigDescription(
                "Metros que cubre cada pilar rúnico conectado a la red.",
                new AcceptableValueRange<float>(4f, 32f), admin));
            DebugLog = Config.Bind("Depuración", "Registro detallado", false,
                "Escribe en el log el detalle de los cofres vinculados (para encontrar errores).");
            ChestFilterMode = Config.Bind("Red", "Cofres que se enlazan", ChestFilter.ConPermiso,
                "ConPermiso: todos los cofres que puedes abrir (útil en bases compartidas). " +
                "SoloPropios: solo los cofres que construiste tú.");

            // These calls run before PatchAll, so the statics above are already assigned when
            // patching begins.
            I18n.Texts.Register();
            PieceRegistration.Init();
            AccessRune.Init();
            // The window and the tracker are attached to the plugin's own GameObject, so they
            // share its lifetime.
            TerminalWindow.Create(gameObject);
            gameObject.AddComponent<LinkedChestTracker>();

            _harmony = new Harmony(PluginGuid);
            // PatchAll applies every Harmony patch class in this assembly under the PluginGuid id.
            _harmony.PatchAll(typeof(YggdrasilPlugin).Assembly);
            Log.LogInfo(PluginName + " " + PluginVersion + " cargado.");
        }

        private void Start()
        {
            // Las otras DLL ya cargaron y sus parches Harmony están aplicados.
            Compat.Detect();
            // The shared _harmony instance is passed in, so OnDestroy's UnpatchAll also removes
            // these patches.
            if (Compat.QuickStackStore) QuickStackCompat.TryPatch(_harmony, this);
        }

        private void OnDestroy()
        {
            // UnpatchAll with this instance's id removes only the patches made under it. The null
            // check covers an Awake that failed before _harmony was created.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }

    /// <summary>Detección de mods compatibles (sin dependencia dura: ausentes = no-op).</summary>
    internal static class Compat
    {
        /// <summary>
        /// These GUIDs feed both the soft dependency attributes and the lookups in Detect. Each
        /// must equal the other plugin's GUID exactly, or that plugin's flag stays false.
        /// </summary>
        public const string MultiUserChestGuid = "com.maxsch.valheim.MultiUserChest";
        public const string StashLinkGuid = "rhyzt.valheim.stashlink";
        public const string QuickStackStoreGuid = "goldenrevolver.quick_stack_store";
        public const string PathOfValheimanGuid = "treextr.pathofvalheiman";

        /// <summary>
        /// The four flags stay false until Detect runs from Start. Their private setters mean only
        /// Detect can change them.
        /// </summary>
        public static bool MultiUserChest { get; private set; }
        public static bool StashLink { get; private set; }
        public static bool QuickStackStore { get; private set; }
        public static bool PathOfValheiman { get; private set; }

        /// <summary>Otro mod que ya craftea desde cofres: el crafteo desde la red se desactiva para no doble-bajar materiales.</summary>
        public static bool OtherCraftFromChests { get { return StashLink || PathOfValheiman; } }

        /// <summary>
        /// Looks each GUID up among the plugins the chainloader has loaded. It runs once, and the
        /// flags are not refreshed afterwards.
        /// </summary>
        public static void Detect()
        {
            MultiUserChest = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MultiUserChestGuid);
            StashLink = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(StashLinkGuid);
            QuickStackStore = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(QuickStackStoreGuid);
            PathOfValheiman = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PathOfValheimanGuid);
            YggdrasilPlugin.Log.LogInfo("Compat: MultiUserChest=" + MultiUserChest +
                ", StashLink=" + StashLink + ", QuickStackStore=" + QuickStackStore +
                ", PathOfValheiman=" + PathOfValheiman);
            // Only logs here. Each flag is stored, and OtherCraftFromChests is computed from
            // StashLink or PathOfValheiman on every read.
            if (OtherCraftFromChests)
                YggdrasilPlugin.Log.LogInfo("Hay otro mod de crafteo desde cofres: el crafteo desde la red " +
                    "queda desactivado para evitar doble descuento.");
        }
    }
}
