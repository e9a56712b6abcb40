/*
 * Moves item stacks between the local player and placed chests through each chest's network view.
 * The requester serializes a request, and the chest's owner changes the chest inventory and
 * replies with the items taken or the items that did not fit. The requester then puts those items
 * into the player's inventory or drops them. Every Container registers the same handlers in Awake,
 * and a separate registry of loaded containers decides which ones count as storage. Items travel
 * as a saved Inventory written by Pack and read by Unpack, so both sides must agree on that layout
 * and on any fields written after it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using YggdrasilNetwork.I18n;
using YggdrasilNetwork.UI;

namespace YggdrasilNetwork.Network
{
    // Moving stacks between a linked chest and the player. The RPCs run on the chest's owner, so every
    // inventory is only ever touched where it lives; the outcome is sent back and decided there.
    internal static class ChestRpc
    {
        private const string TakeRpc = "RuneVault_Take";
        private const string TakeResultRpc = "RuneVault_TakeResult";
        private const string StoreRpc = "RuneVault_Store";
        private const string StoreResultRpc = "RuneVault_StoreResult";

        // Remote views go through these with the receiver's peer id up front — the result is routed
        // to that player instead of back to the sender.
        internal const string TakeForRpc = "RuneVault_TakeFor";
        internal const string StoreForRpc = "RuneVault_StoreFor";

        internal static void Register(Container container)
        {
            // A container whose m_nview is unset gets no handlers at all.
            ZNetView nview = ContainerRegistry.NView(container);
            if (!nview)
                return;

            // Each lambda captures this container, so a handler always acts on the chest whose
            // view received the call. The Take and Store handlers reply to the sender. The For
            // variants ignore the sender and route their reply to the peer id carried in the
            // package.
            nview.Register<ZPackage>(TakeRpc, (sender, pkg) => OnTake(container, sender, pkg));
            nview.Register<ZPackage>(TakeResultRpc, (sender, pkg) => OnTakeResult(pkg));
            nview.Register<ZPackage>(StoreRpc, (sender, pkg) => OnStore(container, sender, pkg));
            nview.Register<ZPackage>(StoreResultRpc, (sender, pkg) => OnStoreResult(pkg));
            nview.Register<ZPackage>(TakeForRpc, (sender, pkg) => OnTakeFor(container, pkg));
            nview.Register<ZPackage>(StoreForRpc, (sender, pkg) => OnStoreFor(container, pkg));
        }

        internal static void RequestTake(Container chest, NetworkItem entry, int amount)
        {
            // The fields are written in the order name, quality, variant, amount, which must match
            // the reads at the start of TakeFrom.
            var pkg = new ZPackage();
            pkg.Write(entry.Name);
            pkg.Write(entry.Quality);
            pkg.Write(entry.Variant);
            pkg.Write(amount);
            ContainerRegistry.NView(chest).InvokeRPC(TakeRpc, pkg);
        }

        internal static void RequestStore(Container chest, Player player, ItemDrop.ItemData item, int amount)
        {
            // The items leave the player first; whatever the chest cannot hold comes back in the result.
            ItemDrop.ItemData moving = item.Clone();
            // The clone is taken before removal so that the copy sent keeps the item's data with
            // the stack set to the requested amount. For example, storing 20 from a stack of 50
            // sends a 20-stack and leaves 30 with the player.
            moving.m_stack = amount;
            // If the player no longer holds that many, nothing is sent and nothing changes.
            if (!player.GetInventory().RemoveItem(item, amount))
                return;
            ContainerRegistry.NView(chest).InvokeRPC(StoreRpc, Pack(new[] { moving }));
        }

        private static void OnTake(Container chest, long sender, ZPackage pkg)
        {
            ZNetView nview = ContainerRegistry.NView(chest);
            // Only the owner changes the inventory; on any other peer this returns without
            // replying.
            if (!nview || !nview.IsOwner())
                return;

            List<ItemDrop.ItemData> taken = TakeFrom(chest, pkg);
            // The reply goes to the sender alone, even when the list is empty, and the sender
            // reports an empty list as a failed take.
            nview.InvokeRPC(sender, TakeResultRpc, Pack(taken));
        }

        // Takes on behalf of a remote player; the result is routed to that player's peer.
        private static void OnTakeFor(Container chest, ZPackage pkg)
        {
            // The target peer id is read first, ahead of the four fields that TakeFrom reads.
            long remote = pkg.ReadLong();
            ZNetView nview = ContainerRegistry.NView(chest);
            // A peer that does not own the chest still replies, with an empty list, so the remote
            // player gets the failure message.
            var taken = nview && nview.IsOwner() ? TakeFrom(chest, pkg) : new List<ItemDrop.ItemData>();
            ZRoutedRpc.instance.InvokeRoutedRPC(remote, LinkedChests.TakeResultRpc, Pack(taken));
        }

        private static List<ItemDrop.ItemData> TakeFrom(Container chest, ZPackage pkg)
        {
            string name = pkg.ReadString();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            int amount = pkg.ReadInt();

            Inventory inv = chest.GetInventory();
            var taken = new List<ItemDrop.ItemData>();
            int remaining = amount;
            // The loop runs over a copy because RemoveItem changes the inventory's own list.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
            {
                if (remaining <= 0)
                    break;
                // A stack counts only if name, quality and variant all match, so different
                // qualities or variants of one item are never mixed.
                if (item.m_shared.m_name != name || item.m_quality != quality || item.m_variant != variant)
                    continue;
                // For example, asking for 30 with matching stacks of 20 and 20 takes 20, then 10,
                // then stops. Asking for 50 returns both stacks, 40 in all, and nothing marks the
                // shortfall.
                int move = Mathf.Min(item.m_stack, remaining);
                ItemDrop.ItemData portion = item.Clone();
                portion.m_stack = move;
                // If a removal fails, that stack is skipped and not counted, so taken lists only
                // what actually left the chest.
                if (!inv.RemoveItem(item, move))
                    continue;
                taken.Add(portion);
                remaining -= move;
            }
            return taken;
        }

        private static void OnStore(Container chest, long sender, ZPackage pkg)
        {
            ContainerRegistry.NView(chest).InvokeRPC(sender, StoreResultRpc, StoreInto(chest, Unpack(pkg)));
        }

        // Stores on behalf of a remote player; the result is routed to that player's peer.
        private static void OnStoreFor(Container chest, ZPackage pkg)
        {
            long remote = pkg.ReadLong();
            // Unlike the take variant, the items arrive here as a nested package after the peer
            // id.
            List<ItemDrop.ItemData> incoming = Unpack(pkg.ReadPackage());
            ZRoutedRpc.instance.InvokeRoutedRPC(remote, LinkedChests.StoreResultRpc, StoreInto(chest, incoming));
        }

        private static ZPackage StoreInto(Container chest, List<ItemDrop.ItemData> incoming)
        {
            ZNetView nview = ContainerRegistry.NView(chest);
            var leftover = new List<ItemDrop.ItemData>();
            if (!nview || !nview.IsOwner())
            {
                leftover.AddRange(incoming);   // not the owner: hand everything back
            }
            else
            {
                Inventory inv = chest.GetInventory();
                foreach (ItemDrop.ItemData item in incoming)
                {
                    // Store the part that fits and hand the rest back to the player.
                    int fits = MaxFit(inv, item, item.m_stack);
                    if (fits > 0)
                    {
                        ItemDrop.ItemData part = item.Clone();
                        part.m_stack = fits;
                        // If AddItem refuses the part after MaxFit said it fits, the whole stack
                        // goes back instead of a partial count.
                        if (!inv.AddItem(part))
                            fits = 0;
                    }
                    // For example, a 40-stack with room for 25 adds 25 and returns a 15-stack.
                    // With no room at all, fits is 0 and all 40 go back.
                    if (fits < item.m_stack)
                    {
                        ItemDrop.ItemData returnItem = item.Clone();
                        returnItem.m_stack = item.m_stack - fits;
                        leftover.Add(returnItem);
                    }
                }
            }

            // The reply holds the leftover inventory, then the stored count, then the first
            // incoming item's name token, which is an empty string when nothing came in.
            // OnStoreResult reads them in exactly this order.
            ZPackage result = Pack(leftover);
            // The stored count is the incoming total minus the leftover total: 40 in and 15 back
            // gives 25.
            result.Write(incoming.Sum(i => i.m_stack) - leftover.Sum(i => i.m_stack));
            result.Write(incoming.Count > 0 ? incoming[0].m_shared.m_name : "");
            return result;
        }

        internal static void OnTakeResult(ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            if (!player)
                return;

            // An empty list is the only failure signal: nothing is given and the failure message
            // is shown.
            List<ItemDrop.ItemData> given = Unpack(pkg);
            if (given.Count == 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, Texts.T("rv_take_failed"));
                return;
            }
            int took = given.Sum(i => i.m_stack);
            foreach (ItemDrop.ItemData item in given)
                GiveOrDrop(player, item);

            // The message names only the first item's type but gives the sum over all returned
            // stacks.
            player.Message(MessageHud.MessageType.TopLeft, Texts.T("rv_took", took, Localize(given[0].m_shared.m_name)));
            LinkedChests.Query(true);
            TerminalWindow.NotifyChanged();
        }

        internal static void OnStoreResult(ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            if (!player)
                return;

            List<ItemDrop.ItemData> leftover = Unpack(pkg);
            // These reads work only because Unpack consumed exactly the saved inventory, leaving
            // the count and the name next in the package.
            int stored = pkg.ReadInt();
            string name = Localize(pkg.ReadString());

            foreach (ItemDrop.ItemData item in leftover)
                GiveOrDrop(player, item);

            // A zero count shows the no-room message with the first item's name. This also happens
            // when everything came back because the receiving peer did not own the chest.
            player.Message(MessageHud.MessageType.TopLeft, stored > 0 ? Texts.T("rv_stored", stored, name) : Texts.T("rv_store_failed", name));
            LinkedChests.Query(true);
            TerminalWindow.NotifyChanged();
        }

        // Items must end somewhere: a full player inventory drops the remainder at their feet.
        private static void GiveOrDrop(Player player, ItemDrop.ItemData item)
        {
            Inventory inv = player.GetInventory();
            // CanAddItem is checked first, so AddItem is tried only when the whole stack fits.
            // Otherwise the stack is dropped whole.
            if (inv.CanAddItem(item, item.m_stack) && inv.AddItem(item))
                return;

            Transform t = player.transform;
            // The drop point is half a unit in front of the player and one unit up.
            ItemDrop.DropItem(item, item.m_stack, t.position + t.forward * 0.5f + Vector3.up, Quaternion.identity);
        }

        // The biggest part of a stack that fits this inventory, found by binary search.
        internal static int MaxFit(Inventory inv, ItemDrop.ItemData item, int max)
        {
            // A max of zero or less gives 0 without asking the inventory.
            if (max <= 0)
                return 0;
            // The full amount is tried first, so the common case costs a single check.
            if (inv.CanAddItem(item, max))
                return max;

            // The search assumes that if n fits, every smaller n fits too. lo always fits,
            // starting at 0. hi starts at max - 1 because max was just rejected.
            int lo = 0;
            int hi = max - 1;
            while (lo < hi)
            {
                // Rounding the midpoint up keeps the loop moving. With lo 3 and hi 4, mid is 4,
                // while rounding down would give 3 and leave lo stuck. For example, with max 50
                // and room for 37, the search checks 25, 37, 43, 40 and 38, then returns 37.
                int mid = (lo + hi + 1) / 2;
                if (inv.CanAddItem(item, mid))
                    lo = mid;
                else
                    hi = mid - 1;
            }
            return lo;
        }

        internal static ZPackage Pack(IEnumerable<ItemDrop.ItemData> items)
        {
            var list = items.ToList();
            // One item per row, in order.
            var inv = new Inventory("Yggdrasil", null, 8, Mathf.Max(1, list.Count));
            int i = 0;
            foreach (ItemDrop.ItemData item in list)
            {
                // Each item's own m_gridPos is overwritten with its row, so items passed to Pack
                // come out with changed grid positions.
                item.m_gridPos = new Vector2i(0, i++);
                // Items go straight into the item list, without the add checks, so stacking and
                // capacity rules are not applied.
                inv.GetAllItems().Add(item);
            }
            var pkg = new ZPackage();
            inv.Save(pkg);
            return pkg;
        }

        internal static List<ItemDrop.ItemData> Unpack(ZPackage pkg)
        {
            var inv = new Inventory("Yggdrasil", null, 8, 64);
            // Load consumes only the saved inventory, which leaves any fields written after it
            // ready to read next.
            inv.Load(pkg);
            return inv.GetAllItems().ToList();
        }

        private static string Localize(string token) => Localization.instance.Localize(token);
    }

    // Every chest gets the RPCs when it wakes.
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerRpcRegisterPatch
    {
        /// <summary>
        /// Runs for every Container, placed or not, so every chest can answer these requests.
        /// </summary>
        private static void Postfix(Container __instance) => ChestRpc.Register(__instance);
    }

    // The list of loaded containers, kept by every instance's own Awake; destroyed instances are
    // pruned before each query.
    internal static class ContainerRegistry
    {
        /// <summary>
        /// Destroyed Unity objects compare as false, which is how RemoveWhere(c =&gt; !c) prunes
        /// them.
        /// </summary>
        private static readonly HashSet<Container> Containers = new HashSet<Container>();
        /// <summary>
        /// Reads Container's m_nview field by name through Harmony.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Container, ZNetView> NView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        internal static void Register(Container container)
        {
            if (container)
                Containers.Add(container);
        }

        internal static List<Container> FindInSpheres(List<NetworkSphere> spheres)
        {
            Containers.RemoveWhere(c => !c);
            // Distances are measured from the first sphere's center, or from the world origin when
            // there are no spheres.
            Vector3 origin = spheres.Count > 0 ? spheres[0].Center : Vector3.zero;
            // Linked and abyssal chests are included wherever they are; other chests need a
            // position inside at least one sphere. The results come nearest first.
            return Containers.Where(IsStorageChest)
                .Where(c => c.GetComponent<Pieces.LinkedChest>() || c.GetComponent<Pieces.AbyssalChest>()
                            || spheres.Any(sp => sp.Contains(c.transform.position)))
                .OrderBy(c => (c.transform.position - origin).sqrMagnitude)
                .ToList();
        }

        // Everything loaded that passes IsStorageChest.
        internal static List<Container> Loaded()
        {
            Containers.RemoveWhere(c => !c);
            return Containers.Where(IsStorageChest).ToList();
        }

        private static bool IsStorageChest(Container c)
        {
            ZNetView nview = NView(c);
            if (!nview || !nview.IsValid())
                return false;
            Piece piece = c.GetComponent<Piece>();
            if (!piece)
                return false;   // game containers, not placed chests
            if (piece.GetCreator() == 0L)
                return false;   // ownerless pieces: world props
            if (c.name.StartsWith("PT_RuneVault"))
                return false;
            if (c.GetComponentInParent<Ship>() || c.GetComponentInParent<Vagon>())
                return false;   // ship and cart storage
            return c.GetInventory() != null;
        }
    }
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance) => ContainerRegistry.Register(__instance);
    }

    // While the terminal window is open, a move- or drop-click on an item in the player's inventory
    // stores it into the network instead.
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class InventoryClickPatch
    {
        /// <summary>
        /// __0 is the grid that was clicked, __1 the item and __3 the modifier held. Only move and
        /// drop clicks on the player's own grid are taken over. Any other click, or any click while
        /// the window is closed, reaches the game unchanged. -1 is passed through as the amount,
        /// and returning false stops the game's own handling.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid __0, ItemDrop.ItemData __1, InventoryGrid.Modifier __3)
        {
            if (!TerminalWindow.IsOpen || __1 == null)
                return true;
            if (__0 != __instance.m_playerGrid)
                return true;
            if (__3 != InventoryGrid.Modifier.Move && __3 != InventoryGrid.Modifier.Drop)
                return true;

            TerminalWindow.StoreFromInventory(__1, -1);
            return false;
        }
    }
}
