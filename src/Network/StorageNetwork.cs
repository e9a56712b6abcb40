using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using YggdrasilNetwork.Pieces;
using YggdrasilNetwork.UI;
using static ItemDrop;

namespace YggdrasilNetwork.Network;

/// <summary>Item sphere of a physical core: center + radius.</summary>
internal sealed class NetworkSphere
{
    public readonly UnityEngine.Vector3 Center;
    public readonly float Radius;

    public NetworkSphere(UnityEngine.Vector3 center, float radius)
    {
        Center = center;
        Radius = radius;
    }

    /// <summary>
    /// Squared distances avoid a square root; points on the surface count as inside. Radius 10 and
    /// a point 10 away give 100 &lt;= 100.
    /// </summary>
    public bool Contains(UnityEngine.Vector3 p) => (p - Center).sqrMagnitude <= Radius * Radius;
}

/// <summary>An aggregated stack: identical items across different chests combined.</summary>
internal sealed class NetworkItem
{
    public readonly string Name;
    public readonly int Quality;
    public readonly int Variant;
    public readonly ItemData Sample;
    public int Amount;

    public NetworkItem(ItemData sample)
    {
        Name = sample.m_shared.m_name;
        Quality = sample.m_quality;
        Variant = sample.m_variant;
        Sample = sample;
    }

    /// <summary>
    /// Identity is name, quality and variant only; stacks differing in other item data merge into
    /// one entry.
    /// </summary>
    public bool Matches(ItemData item) =>
        item.m_shared.m_name == Name && item.m_quality == Quality && item.m_variant == Variant;
}

/// <summary>
/// A chest the network can use: either a real placed container, or a remote linked chest
/// known through the linked-chest view.
/// </summary>
internal abstract class ChestSlot
{
    public abstract Inventory Inventory { get; }
    public abstract bool Usable { get; }
    public abstract void RequestTake(NetworkItem entry, int amount);
    public abstract void RequestStore(Player player, ItemData item, int amount);
}

internal sealed class LoadedChest : ChestSlot
{
    public readonly Container Container;
    public LoadedChest(Container c) => Container = c;
    public override Inventory Inventory => Container.GetInventory();
    public override bool Usable
    {
        get
        {
            var nview = ContainerRegistry.NView(Container);
            // A chest open by someone else is left out unless multi-user chest compatibility is
            // on.
            return nview && nview.IsValid() && (Compat.MultiUserChest || !Container.IsInUse());
        }
    }
    public override void RequestTake(NetworkItem entry, int amount) => ChestRpc.RequestTake(Container, entry, amount);
    public override void RequestStore(Player p, ItemData item, int amount) => ChestRpc.RequestStore(Container, p, item, amount);
}

internal sealed class FarLinkedChest : ChestSlot
{
    public readonly LinkedChests.RemoteChest Remote;
    public FarLinkedChest(LinkedChests.RemoteChest r) => Remote = r;
    public override Inventory Inventory => Remote.Inventory;
    /// <summary>
    /// Remote chests are never excluded for being in use.
    /// </summary>
    public override bool Usable => true;
    public override void RequestTake(NetworkItem entry, int amount) => LinkedChests.RequestTake(Remote, entry, amount);
    public override void RequestStore(Player p, ItemData item, int amount) => LinkedChests.RequestStore(Remote, p, item, amount);
}

/// <summary>Set of chests usable over a set of spheres: union of containers in range and linked.</summary>
internal sealed class StorageNetwork
{
    /// <summary>
    /// The game's <c>Container.CheckAccess(long playerID)</c>, so the network honours each
    /// chest's access settings. Resolved once and reused on every refresh.
    /// </summary>
    private static readonly Func<Container, long, bool> CheckAccess =
        AccessTools.MethodDelegate<Func<Container, long, bool>>(
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) }));

    public readonly List<ChestSlot> Chests;

    public int ChestCount => Chests.Count;

    private StorageNetwork(List<ChestSlot> chests) => Chests = chests;

    public static StorageNetwork For(StorageCore core, long playerId)
    {
        // Refresh the view of linked chests, then build the network over the union of
        // local containers and that remote view.
        LinkedChests.Query(false);
        // Without a core, the spheres come from the linked-chest view.
        return In(core ? core.NetworkSpheres() : LinkedChests.Spheres(), playerId);
    }

    public static StorageNetwork In(List<NetworkSphere> spheres, long playerId)
    {
        // In own-only mode linked chests are kept whatever their creator; other chests only if
        // this player built them.
        var onlyOwn = YggdrasilPlugin.ChestFilterMode.Value == ChestFilter.SoloPropios;
        var chests = ContainerRegistry.FindInSpheres(spheres)
            // Standard access check.
            .Where(c => CheckAccess(c, playerId))
            // Ward-protected areas.
            .Where(c => PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
            .Where(c => !onlyOwn || c.GetComponent<LinkedChest>()
                || c.GetComponent<Piece>().GetCreator() == playerId)
            .Select(c => new LoadedChest(c))
            .Cast<ChestSlot>()
            .ToList();

        // Linked chests that are not loaded here, served from the linked-chest view.
        foreach (var remote in LinkedChests.Known)
        {
            // Skipped so a chest loaded here is not counted twice.
            if (LinkedChests.IsLoadedHere(remote.Id)) continue; // already counted as a LoadedChest
            // Mirrors the loaded-chest rule: linked remotes pass the own-only filter regardless of
            // creator.
            if (onlyOwn && !remote.Linked && remote.Creator != playerId) continue;
            chests.Add(new FarLinkedChest(remote));
        }

        return new StorageNetwork(chests);
    }

    /// <summary>Items aggregated by (name, quality, variant) across all chests.</summary>
    public List<NetworkItem> AggregateItems()
    {
        // Linear search per item, so cost grows with items times kinds; entries keep first-seen
        // order.
        var result = new List<NetworkItem>();
        foreach (var chest in Chests)
            foreach (var item in chest.Inventory.GetAllItems())
            {
                var entry = result.FirstOrDefault(e => e.Matches(item));
                if (entry == null)
                {
                    entry = new NetworkItem(item);
                    result.Add(entry);
                }
                entry.Amount += item.m_stack;
            }
        return result;
    }

    /// <summary>
    /// Move <paramref name="wanted"/> units of the matching item from network chests to the
    /// player's inventory, through each chest's own request.
    /// </summary>
    public int RequestTake(Player player, NetworkItem entry, int wanted)
    {
        // Capped to what fits in the player's inventory first. Wanting 100 with room for 60 asks
        // the chests for 60 in total.
        wanted = ChestRpc.MaxFit(player.GetInventory(), entry.Sample, wanted);
        int remaining = wanted, moved = 0;
        foreach (var chest in Chests)
        {
            if (remaining <= 0) break;
            if (!chest.Usable) continue;
            // Counted from the local inventory view; requests are sent without waiting, so the
            // return value is what was asked for, not what arrived.
            int available = chest.Inventory.GetAllItems().Where(entry.Matches).Sum(i => i.m_stack);
            int ask = Math.Min(available, remaining);
            if (ask <= 0) continue;
            chest.RequestTake(entry, ask);
            remaining -= ask;
            moved += ask;
        }
        return moved;
    }

    /// <summary>Send <paramref name="amount"/> units of <paramref name="item"/> to network chests, those that already hold it first.</summary>
    public int RequestStore(Player player, ItemData item, int amount)
    {
        int remaining = amount, moved = 0;
        // Chests already holding that name come first; the LINQ sort is stable, so the remaining
        // order is kept among ties.
        foreach (var chest in Chests.Where(c => c.Usable)
                     .OrderByDescending(c => c.Inventory.GetAllItems().Any(i => i.m_shared.m_name == item.m_shared.m_name)))
        {
            // Capped by the item's stack as well as what is left to place.
            int ask = Math.Min(remaining, item.m_stack);
            if (ask <= 0) break;
            // Only what fits is requested. With 50 to place and room for 20, 20 go here and 30
            // move on to the next chest.
            int accepted = ChestRpc.MaxFit(chest.Inventory, item, ask);
            if (accepted <= 0) continue;
            chest.RequestStore(player, item, accepted);
            remaining -= accepted;
            moved += accepted;
        }
        return moved;
    }

    /// <summary>Move every player-inventory item whose name already exists in the network.</summary>
    public int RequestStoreExisting(Player player)
    {
        var networkNames = new HashSet<string>(AggregateItems().Select(i => i.Name));
        int moved = 0;
        foreach (var item in player.GetInventory().GetAllItems().ToList())
        {
            if (item.m_gridPos.y == 0) continue; // quickslots
            if (player.IsItemEquiped(item)) continue; // gear worn
            if (TerminalWindow.IsProtected(item)) continue; // runes in use
            // Matching is by name only; quality and variant are not compared.
            if (networkNames.Contains(item.m_shared.m_name)) moved += RequestStore(player, item, item.m_stack);
        }
        return moved;
    }
}
