/*
 * Runs the single world storage core: it registers live cores, records the core's existence and
 * its unlocked upgrade tiers as world global keys, and builds its coverage from its own sphere
 * plus chained rune pillar spheres. Hover text and interaction read the network through
 * StorageNetwork for the local player, and alt-use spends configured materials to unlock the next
 * tier. Two Harmony prefixes guard the world key: one blocks placing a second core while the key
 * is set, and the other clears the key when a core piece is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using YggdrasilNetwork.I18n;
using YggdrasilNetwork.Network;

namespace YggdrasilNetwork.Pieces
{
    // The core of the storage network: one per world. It links the storage chests in its range (and in
    // the range of the rune pillars it reaches) and can be upgraded with materials to widen that range.
    public class StorageCore : MonoBehaviour, Hoverable, Interactable
    {
        internal const string WorldKey = "runevault_core";   // global key held while a core exists
        private const string LevelKey = "rv_level";
        // The highest upgrade level; level 0 is the base core.
        internal const int MaxLevel = 2;

        internal static readonly List<StorageCore> All = new List<StorageCore>();

        /// <summary>
        /// Set in Start; a core whose view is missing or invalid never joins All.
        /// </summary>
        private ZNetView _nview;

        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            if (!_nview || !_nview.IsValid())
                return;

            // Registering only after the validity check keeps All limited to networked cores,
            // which FindFor relies on.
            All.Add(this);
            if (ZoneSystem.instance && !ZoneSystem.instance.GetGlobalKey(WorldKey))
                ZoneSystem.instance.SetGlobalKey(WorldKey);

            // A core restored with a higher level comes back with its unlocked levels intact.
            int level = Mathf.Clamp(_nview.GetZDO().GetInt(LevelKey, 0), 0, MaxLevel);
            for (int tier = 1; tier <= level; tier++)
                SetWorldLevel(tier);
        }

        private void OnDestroy()
        {
            // Runs even when Start returned early; removing a core that was never added leaves the
            // list unchanged.
            All.Remove(this);
        }

        // World key per level from 1 up; the base level has no key of its own.
        private static readonly string[] LevelWorldKeys = { "", "runevault_core_lvl1", "runevault_core_lvl2" };

        // The world's level: the highest unlocked tier, 0 when none is unlocked.
        internal static int WorldLevel
        {
            get
            {
                ZoneSystem zone = ZoneSystem.instance;
                if (!zone)
                    return 0;

                // Scans from the top down, so a world holding the tier 2 key reports 2 even
                // without the tier 1 key.
                for (int level = MaxLevel; level >= 1; level--)
                    if (zone.GetGlobalKey(LevelWorldKeys[level]))
                        return level;

                return 0;
            }
        }

        // Only ever sets a key that is not already set.
        private static void SetWorldLevel(int level)
        {
            // The range check keeps the array index between 1 and MaxLevel.
            if (ZoneSystem.instance && level >= 1 && level <= MaxLevel && !ZoneSystem.instance.GetGlobalKey(LevelWorldKeys[level]))
                ZoneSystem.instance.SetGlobalKey(LevelWorldKeys[level]);
        }

        // The world's level rather than this core's ZDO one.
        internal int Level => WorldLevel;
        internal float Radius => RadiusFor(Level);
        internal static float RadiusFor(int level)
        {
            // Each tier takes the larger of the running radius and its own setting, so the radius
            // never shrinks: with a base of 20 and a level 1 setting of 10, level 1 stays 20.
            float r = YggdrasilPlugin.CoreRadius.Value;
            if (level >= 1)
                r = Mathf.Max(r, YggdrasilPlugin.RadiusLevel1.Value);
            if (level >= 2)
                r = Mathf.Max(r, YggdrasilPlugin.RadiusLevel2.Value);
            return r;
        }

        // The core is a sphere; rune pillars inside the network add spheres of their own, added in
        // rounds until nothing more connects.
        internal List<NetworkSphere> NetworkSpheres()
        {
            var spheres = new List<NetworkSphere> { new NetworkSphere(transform.position, Radius) };
            var pillars = RunePillar.All.Where(p => p).ToList();
            bool grew = true;
            while (grew)
            {
                grew = false;
                // Iterates over a copy so matched pillars can be removed from the list mid-loop;
                // each round either removes a pillar or ends the while, so the loop always
                // terminates.
                foreach (RunePillar pillar in pillars.ToList())
                {
                    Vector3 pos = pillar.transform.position;
                    // A pillar outside every sphere in one round can still join a later round once
                    // another pillar's sphere reaches it, giving chains of pillars.
                    if (spheres.Any(sp => sp.Contains(pos)))
                    {
                        spheres.Add(new NetworkSphere(pos, YggdrasilPlugin.PillarRadius.Value));
                        pillars.Remove(pillar);
                        grew = true;
                    }
                }
            }
            return spheres;
        }

        internal bool Covers(Vector3 position)
        {
            // Rebuilds the whole sphere chain on every call.
            return NetworkSpheres().Any(sp => sp.Contains(position));
        }

        // The configured cost of reaching the given level.
        private static string CostFor(int level)
        {
            switch (level)
            {
                case 2: return YggdrasilPlugin.CostLevel2.Value;
                case 1: return YggdrasilPlugin.CostLevel1.Value;
                default: return "";
            }
        }

        private static List<CostEntry> ParseCost(string cost)
        {
            var result = new List<CostEntry>();
            if (!ObjectDB.instance || string.IsNullOrWhiteSpace(cost))
                return result;

            foreach (string part in cost.Split(','))
            {
                string[] pair = part.Split(':');
                // Entries without exactly one colon, with a non-numeric amount or with an amount
                // of zero or less are skipped: "Resin:3,Stone:0" yields only 3 Resin.
                if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), out int amount) || amount <= 0)
                    continue;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pair[0].Trim());
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                // Names that resolve to no prefab or to one without an ItemDrop are dropped
                // silently, so the parsed cost can be smaller than the configured text.
                if (drop)
                    result.Add(new CostEntry { item = drop.m_itemData, amount = amount });
            }
            return result;
        }

        private static string Describe(List<CostEntry> cost)
        {
            return string.Join(", ", cost.Select(c => $"{c.amount} {c.item.m_shared.m_name}"));
        }

        // The nearest core whose network covers the position.
        internal static StorageCore FindFor(Vector3 position)
        {
            // Returns null when no core covers the position; when several do, the one whose
            // transform is closest wins.
            return All.Where(c => c && c.Covers(position))
                .OrderBy(c => Vector3.Distance(c.transform.position, position))
                .FirstOrDefault();
        }

        public string GetHoverName() => Texts.T("rv_core_name");
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            Player player = Player.m_localPlayer;
            if (!player)
                return GetHoverName();

            var store = StorageNetwork.For(this, player.GetPlayerID());
            // Subtracts one for the core's own sphere, leaving the pillar count.
            int pillars = NetworkSpheres().Count - 1;
            string status = GetHoverName() + " — " + Texts.T("rv_core_level", Level)
                            + "\n" + Texts.T("rv_core_linked", store.ChestCount, Radius.ToString("0"))
                            + (pillars > 0 ? " · " + Texts.T("rv_core_pillars", pillars) : "")
                            + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Texts.T("rv_core_use");

            if (Level < MaxLevel)
            {
                List<CostEntry> cost = ParseCost(CostFor(Level + 1));
                // The $KEY_ tokens are key bindings that the final Localize call replaces.
                status += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Texts.T("rv_upgrade", Level + 1, RadiusFor(Level + 1).ToString("0"), Describe(cost));
            }
            else
            {
                status += "\n" + Texts.T("rv_upgrade_max");
            }

            return Localization.instance.Localize(status);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held interactions and non-player users are refused, so holding the key does not
            // repeat the summary or the upgrade.
            if (hold || user is not Player player)
                return false;

            // Alt-use is the upgrade.
            if (alt)
                return TryUpgrade(player);

            // Plain use shows a summary of what the linked chests hold.
            var store = StorageNetwork.For(this, player.GetPlayerID());
            List<NetworkItem> items = store.AggregateItems();
            int total = items.Sum(i => i.Amount);
            player.Message(MessageHud.MessageType.Center, Texts.T("rv_core_summary", store.ChestCount, items.Count, total) + "\n" + Texts.T("rv_core_hint"));
            return true;
        }

        private bool TryUpgrade(Player player)
        {
            if (Level >= MaxLevel)
            {
                player.Message(MessageHud.MessageType.Center, Texts.T("rv_upgrade_max"));
                return false;
            }

            int nextLevel = Level + 1;
            List<CostEntry> cost = ParseCost(CostFor(nextLevel));
            Inventory inv = player.GetInventory();

            // Each entry keeps only the shortfall: needing 10 while holding 4 records 6 missing,
            // and fully covered entries are filtered out.
            var missing = cost
                .Select(c => new CostEntry { item = c.item, amount = c.amount - inv.CountItems(c.item.m_shared.m_name) })
                .Where(c => c.amount > 0).ToList();

            if (missing.Count > 0)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(Texts.T("rv_upgrade_missing", Describe(missing))));
                return false;
            }

            // Items are removed only after every entry has passed the check, so a failed upgrade
            // takes nothing.
            foreach (CostEntry entry in cost)
                inv.RemoveItem(entry.item.m_shared.m_name, entry.amount);
            // Only the world key is set here; the ZDO level read in Start is left as it is.
            SetWorldLevel(nextLevel);

            player.Message(MessageHud.MessageType.Center, Texts.T("rv_upgraded", nextLevel, RadiusFor(nextLevel).ToString("0")));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private sealed class CostEntry
        {
            public ItemDrop.ItemData item;
            public int amount;
        }
    }

    // One core per world, enforced at placement.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class OneCorePerWorldPatch
    {
        /// <summary>
        /// __0 is the piece being placed; any piece without a StorageCore component passes through
        /// untouched.
        /// </summary>
        private static bool Prefix(Player __instance, Piece __0, ref bool __result)
        {
            if (!__0 || !__0.GetComponent<StorageCore>())
                return true;
            // Placement is blocked only while the world key is set, so a world whose key was
            // cleared accepts a new core.
            if (!ZoneSystem.instance || !ZoneSystem.instance.GetGlobalKey(StorageCore.WorldKey))
                return true;

            __instance.Message(MessageHud.MessageType.Center, Texts.T("rv_core_exists"));
            // Returning false skips the original placement method, and __result makes the call
            // report failure.
            __result = false;
            return false;
        }
    }

    // Breaking the core clears the world key, so a new core can be placed.
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class CoreDestroyedPatch
    {
        private static void Prefix(WearNTear __instance)
        {
            // Only the existence key is removed; the tier keys stay set, so a later core still
            // reports the world's unlocked level.
            if (__instance.GetComponent<StorageCore>() && ZoneSystem.instance)
                ZoneSystem.instance.RemoveGlobalKey(StorageCore.WorldKey);
        }
    }

}
