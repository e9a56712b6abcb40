using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace YggdrasilNetwork.Network;

/// <summary>
/// Server-side ID index for the network. Without it every query would iterate the whole
/// object dictionary, so a server with a big veteran world would spend a good chunk of its
/// tick doing that. This keeps a list of the IDs of the chests that actually matter,
/// maintained incrementally, and each query only walks that list.
/// The index rebuilds from scratch when the object manager changes, and every
/// ten minutes in any case, to minimise the risk of losing a chest.
/// </summary>
internal static class NetworkIndex
{
    private const float RebuildSeconds = 600f;
    private static readonly HashSet<ZDOID> Ids = new HashSet<ZDOID>();
    private static HashSet<int> _relevant;
    private static object _builtFor;
    private static float _builtAt = -9999f;

    internal static List<ZDO> Get(HashSet<int> relevant)
    {
        // Must be stored before Rebuild, which filters by this set; Notice also filters with the
        // latest set passed in.
        _relevant = relevant;
        // A different object manager instance always forces a rebuild, since the stored IDs belong
        // to the old one; otherwise rebuilds happen only after 600 seconds.
        if (_builtFor != ZDOMan.instance || Time.time - _builtAt > RebuildSeconds) Rebuild();

        var list = new List<ZDO>(Ids.Count);
        var stale = new List<ZDOID>();
        foreach (var id in Ids)
        {
            var zdo = ZDOMan.instance.GetZDO(id);
            // Objects that are gone or whose prefab is no longer relevant are collected and
            // removed after the loop, because removing from a HashSet during foreach throws.
            if (zdo == null || !relevant.Contains(zdo.GetPrefab())) { stale.Add(id); continue; }
            list.Add(zdo);
        }
        foreach (var id in stale) Ids.Remove(id);
        return list;
    }

    private static void Rebuild()
    {
        var sw = Stopwatch.StartNew();
        Ids.Clear();
        var total = 0;
        // The dictionary is private and read by reflection; if it is missing or not a dictionary,
        // the index stays empty until the next rebuild.
        if (Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue() is System.Collections.IDictionary objects)
            foreach (var value in objects.Values)
            {
                total++;
                if (value is ZDO zdo && _relevant.Contains(zdo.GetPrefab())) Ids.Add(zdo.m_uid);
            }

        _builtFor = ZDOMan.instance;
        _builtAt = Time.time;
        YggdrasilPlugin.Log.LogInfo($"Red: lista del servidor armada ({Ids.Count} de {total} objetos del mundo) en {sw.ElapsedMilliseconds} ms.");
    }

    internal static void Notice(ZDO zdo)
    {
        // Additions before the first Get, or for a new object manager, are ignored; the rebuild
        // that Get then triggers picks them up.
        if (zdo == null || _relevant == null || _builtFor != ZDOMan.instance) return;
        if (_relevant.Contains(zdo.GetPrefab())) Ids.Add(zdo.m_uid);
    }
}

[HarmonyPatch(typeof(ZDOMan), "AddToSector")]
internal static class NetworkIndexAddPatch
{
    private static void Postfix(ZDO __0) => NetworkIndex.Notice(__0);
}

[HarmonyPatch(typeof(ZDOMan), "InitialAddToSector")]
internal static class NetworkIndexInitialAddPatch
{
    private static void Postfix(ZDO __0) => NetworkIndex.Notice(__0);
}
