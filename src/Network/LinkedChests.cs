/*
 * Builds a client-side model of the rune network and lets clients take from and store into its
 * chests through a server that may not share their loaded area. A client calls Query. The server's
 * OnQuery scans the indexed ZDOs, grows the network outward from the core through chained pillars,
 * and filters chests by creator, privacy and wards. It records the listed chest ids for that peer
 * in Granted and replies. OnQueryResult then rebuilds Pillars, Known and the cached inventories.
 * Take and store requests are served only for granted chests, either edited on the server or
 * forwarded to the ZDO's owner. Placement patches cap both chest pieces using counts that merge
 * the last reply with placements made since.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using YggdrasilNetwork.I18n;
using YggdrasilNetwork.Pieces;
using YggdrasilNetwork.UI;

namespace YggdrasilNetwork.Network
{
    /// <summary>
    /// Centra los cofres enlazados: en un servidor dedicado no están cargados en el
    /// cliente, así que el cliente pregunta al servidor su estado y operar sobre ellos
    /// se hace remoto.
    /// </summary>
    internal static class LinkedChests
    {
        /// <summary>
        /// Prefab names whose stable hashes the server compares against ZDO.GetPrefab to classify
        /// candidates.
        /// </summary>
        public const string Prefab = "piece_runevault_linkedchest";
        public const string AbyssalPrefab = "piece_runevault_abyssalchest";
        private const string CorePrefab = "piece_runevault_core";
        private const string PillarPrefab = "piece_runevault_pillar";
        /// <summary>
        /// Global key read by Limit; while it is set, the higher ceiling applies.
        /// </summary>
        private const string QueenKey = "defeated_queen";
        public const int BaseLimit = 3;
        public const int QueenLimit = 10;

        /// <summary>
        /// Routed RPC names registered in Register: the client sends the query, take and store
        /// requests, and the server answers with the matching result RPCs.
        /// </summary>
        private const string QueryRpc = "RuneVault_NetQuery";
        private const string QueryResultRpc = "RuneVault_NetQueryResult";
        private const string TakeRpc = "RuneVault_RemoteTake";
        internal const string TakeResultRpc = "RuneVault_RemoteTakeResult";
        private const string StoreRpc = "RuneVault_RemoteStore";
        internal const string StoreResultRpc = "RuneVault_RemoteStoreResult";

        /// <summary>Cofres comunes fuera del último estado recibido: colocados y aún no contados.</summary>
        private static int _placedSinceQuery;
        /// <summary>
        /// World-wide totals from the last reply, counted over every candidate ZDO, including
        /// chests not listed to this player.
        /// </summary>
        private static int _worldLinked;
        private static int _worldAbyssal;
        /// <summary>
        /// Abyssal counterpart of _placedSinceQuery; it is also zeroed on every reply.
        /// </summary>
        private static int _abyssalPlacedSinceQuery;
        /// <summary>
        /// Set when an abyssal chest is placed and removed when one is destroyed, so the
        /// single-chest rule survives sessions.
        /// </summary>
        internal const string AbyssalWorldKey = "runevault_abyssal";

        /// <summary>
        /// Values from the last server reply; CorePosition is Vector3.zero when HasCore is false.
        /// </summary>
        internal static bool HasCore { get; private set; }

        internal static Vector3 CorePosition { get; private set; }

        /// <summary>Techo según el progreso del boss: el base, o el máximo si ya cayó la Reina.</summary>
        internal static int Limit
        {
            get
            {
                // With no ZoneSystem yet, the base limit applies.
                return ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(QueenKey)
                    ? QueenLimit
                    : BaseLimit;
            }
        }

        /// <summary>
        /// Cofres comunes fuera del abismo en el mundo: la respuesta del servidor más los
        /// que el cliente ha colocado después y esa respuesta ya no contaba.
        /// </summary>
        internal static int Count
        {
            get
            {
                int remote = _worldLinked;
                // Only linked chests that are not abyssal count against the common-chest limit.
                int known = Known.Count(c => c.Linked && !c.Abyssal);
                // Example: server total 2, Known lists 1, and 1 placed since the reply gives
                // Max(2, 1) + 1 = 3. That equals BaseLimit, so the next placement is refused.
                return Mathf.Max(remote, known) + _placedSinceQuery;
            }
        }

        /// <summary>
        /// Called from the placement postfix; OnQueryResult zeroes it because the next reply
        /// already includes the new chest.
        /// </summary>
        internal static void NotePlaced() { _placedSinceQuery++; }

        /// <summary>
        /// Único en el mundo: cuenta la respuesta del servidor, los colocados desde entonces
        /// y la clave de mundo que marca que ya hay uno.
        /// </summary>
        internal static int AbyssalCount
        {
            get
            {
                int remote = _worldAbyssal;
                int known = Known.Count(c => c.Abyssal);
                int byFlag = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(AbyssalWorldKey)
                    ? 1 : 0;
                // Example: server saw 1 and the world key is set, so the result is 2. Any value of
                // at least 1 blocks another placement. It is 0 only when the reply, local
                // placements and the flag all say none.
                return Mathf.Max(remote, known) + _abyssalPlacedSinceQuery + byFlag;
            }
        }

        internal static void NoteAbyssalPlaced() { _abyssalPlacedSinceQuery++; }

        /// <summary>
        /// Uses only the last reply. The result is empty without a core; otherwise the core sphere
        /// comes first, sized by world level, then one sphere per chained pillar with the
        /// configured radius.
        /// </summary>
        internal static List<NetworkSphere> Spheres()
        {
            var spheres = new List<NetworkSphere>();
            if (!HasCore) return spheres;
            spheres.Add(new NetworkSphere(CorePosition, StorageCore.RadiusFor(StorageCore.WorldLevel)));
            foreach (Vector3 pillar in Pillars)
                spheres.Add(new NetworkSphere(pillar, YggdrasilPlugin.PillarRadius.Value));
            return spheres;
        }

        /// <summary>
        /// Distancia del punto al extremo más cercano de la estructura de runas: al núcleo
        /// o a un pilar. Infinito si no hay núcleo.
        /// </summary>
        internal static float DistanceToNetwork(Vector3 pos)
        {
            // Infinity makes any range comparison fail when no network exists.
            if (!HasCore) return float.PositiveInfinity;
            float best = Vector3.Distance(pos, CorePosition);
            foreach (Vector3 pillar in Pillars)
                best = Mathf.Min(best, Vector3.Distance(pos, pillar));
            return best;
        }

        internal static void Register()
        {
            // Without a routed RPC instance nothing is registered and every request is silently
            // dropped, so this runs from the Game.Start postfix.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.Register<ZPackage>(QueryRpc, OnQuery);
            // Result handlers ignore the sender and hand the package on; take and store results
            // are processed by ChestRpc.
            rpc.Register<ZPackage>(QueryResultRpc, (sender, pkg) => OnQueryResult(pkg));
            rpc.Register<ZPackage>(TakeRpc, OnTake);
            rpc.Register<ZPackage>(TakeResultRpc, (sender, pkg) => ChestRpc.OnTakeResult(pkg));
            rpc.Register<ZPackage>(StoreRpc, OnStore);
            rpc.Register<ZPackage>(StoreResultRpc, (sender, pkg) => ChestRpc.OnStoreResult(pkg));
        }

        /// <summary>
        /// Pillars holds only the pillars chained to the core, in the order the server accepted
        /// them. Known holds the chests the last reply listed.
        /// </summary>
        internal static readonly List<Vector3> Pillars = new List<Vector3>();
        internal static readonly List<RemoteChest> Known = new List<RemoteChest>();
        /// <summary>
        /// Time.time of the last reply; -999 makes it read as long ago before any reply arrives.
        /// </summary>
        internal static float ReceivedAt { get; private set; } = -999f;

        private static float _lastQuery = -999f;

        /// <summary>Pide al servidor el estado de la red. Con <paramref name="force"/> se salta el debounce.</summary>
        internal static void Query(bool force = false)
        {
            Player player = Player.m_localPlayer;
            if (ZRoutedRpc.instance == null || !player) return;
            // Debounce: after a query at 10.0 s, a call at 11.0 s is dropped and one at 11.6 s is
            // sent; force bypasses this.
            if (!force && Time.time - _lastQuery < 1.5f) return;
            _lastQuery = Time.time;

            var pkg = new ZPackage();
            // The player id lets the server judge privacy and ward permission for this player; the
            // reply goes back to the sending peer.
            pkg.Write(player.GetPlayerID());
            ZRoutedRpc.instance.InvokeRoutedRPC(QueryRpc, pkg);
        }

        /// <summary>Cofre cargado localmente con ese ZDO, si lo hay.</summary>
        internal static bool IsLoadedHere(ZDOID id)
        {
            // Linear scan of loaded containers comparing the ZDO uid.
            foreach (Container container in ContainerRegistry.Loaded())
            {
                ZDO zdo = ContainerRegistry.NView(container).GetZDO();
                if (zdo != null && zdo.m_uid.Equals(id)) return true;
            }
            return false;
        }

        /// <summary>
        /// The item is identified by name, quality and variant, not by a slot. The server gathers
        /// up to amount from all matching stacks and answers on TakeResultRpc.
        /// </summary>
        internal static void RequestTake(RemoteChest chest, NetworkItem entry, int amount)
        {
            var pkg = new ZPackage();
            pkg.Write(chest.Id);
            pkg.Write(entry.Name);
            pkg.Write(entry.Quality);
            pkg.Write(entry.Variant);
            pkg.Write(amount);
            ZRoutedRpc.instance.InvokeRoutedRPC(TakeRpc, pkg);
        }

        internal static void RequestStore(RemoteChest chest, Player player,
            ItemDrop.ItemData item, int amount)
        {
            // The clone, set to the requested amount, is what gets sent. It is taken before
            // removal, and nothing is sent if the inventory refuses the removal.
            ItemDrop.ItemData clone = item.Clone();
            clone.m_stack = amount;
            // From here the items exist only in the outgoing package; any rejected part comes back
            // on StoreResultRpc.
            if (!player.GetInventory().RemoveItem(item, amount)) return;
            var pkg = new ZPackage();
            pkg.Write(chest.Id);
            pkg.Write(ChestRpc.Pack(new[] { clone }));
            ZRoutedRpc.instance.InvokeRoutedRPC(StoreRpc, pkg);
        }

        /// <summary>
        /// Lazy caches built on the first server query from ZNetScene prefabs and never rebuilt
        /// afterwards.
        /// </summary>
        private static HashSet<int> _storagePrefabs;
        private static HashSet<int> _relevantPrefabs;
        private static Dictionary<int, float> _wardPrefabs;
        /// <summary>
        /// Owner's reference position must be within this distance of the chest for the owner to
        /// keep editing it.
        /// </summary>
        private const float OwnerLoadedRange = 200f;

        /// <summary>Cofres que el último pedido de cada peer le listó: solo sobre esos se saca o se guarda.</summary>
        private static readonly Dictionary<long, HashSet<ZDOID>> Granted = new Dictionary<long, HashSet<ZDOID>>();

        // --- Servidor ---

        /// <summary>
        /// HashSet de prefabs de cofre de storage (sin barco ni vagón).
        /// </summary>
        private static HashSet<int> StoragePrefabs()
        {
            if (_storagePrefabs != null) return _storagePrefabs;

            _storagePrefabs = new HashSet<int>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // Only placeable pieces with a Container qualify; ships and carts carry containers
                // too and are excluded by their child components.
                if (!prefab || !prefab.GetComponent<Container>() || !prefab.GetComponent<Piece>()) continue;
                if (prefab.GetComponentInChildren<Ship>(true) || prefab.GetComponentInChildren<Vagon>(true)) continue;
                // Prefabs whose names start with this prefix are never treated as storage.
                if (prefab.name.StartsWith("PT_RuneVault")) continue;
                // Stored as stable hashes so they compare directly with ZDO.GetPrefab.
                _storagePrefabs.Add(prefab.name.GetStableHashCode());
            }
            return _storagePrefabs;
        }

        private static void OnQuery(long sender, ZPackage pkg)
        {
            // Only the server answers; any other receiver ignores the request.
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;

            long playerId = pkg.ReadLong();
            int coreHash = CorePrefab.GetStableHashCode();
            int pillarHash = PillarPrefab.GetStableHashCode();
            int linkedHash = Prefab.GetStableHashCode();
            int abyssalHash = AbyssalPrefab.GetStableHashCode();
            HashSet<int> storage = StoragePrefabs();

            // ZDOMan/ZNetScene/ZDO están sin sincronizar: esto se resuelve en el hilo principal.
            var sw = Stopwatch.StartNew();
            // Candidates are the ZDOs of relevant prefabs as NetworkIndex returns them; every
            // later step filters this one list.
            List<ZDO> candidates = NetworkIndex.Get(RelevantPrefabs(coreHash, pillarHash, linkedHash, abyssalHash));
            // If several core ZDOs exist, only the first returned defines the network.
            ZDO core = candidates.FirstOrDefault(z => z.GetPrefab() == coreHash);

            var spheres = new List<NetworkSphere>();
            var pillars = new List<Vector3>();
            if (core != null)
            {
                spheres.Add(new NetworkSphere(core.GetPosition(),
                    StorageCore.RadiusFor(StorageCore.WorldLevel)));

                // Los pilares se encadenan: entra el que esté al alcance de lo ya contabilizado, y
                // con cada pilar nuevo se reexamina.
                var remaining = candidates.Where(z => z.GetPrefab() == pillarHash)
                    .Select(z => z.GetPosition()).ToList();
                // Chaining: with pillar A inside the core sphere and pillar B only inside A's
                // sphere, A joins and B follows in the same or a later pass. Passes repeat until
                // one adds nothing; pillars never reached stay out.
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    // Iterates a copy because remaining shrinks inside the loop.
                    foreach (Vector3 pos in remaining.ToList())
                    {
                        if (!spheres.Any(s => s.Contains(pos))) continue;
                        spheres.Add(new NetworkSphere(pos, YggdrasilPlugin.PillarRadius.Value));
                        pillars.Add(pos);
                        remaining.Remove(pos);
                        grew = true;
                    }
                }
            }

            // Escudos: varían de radio según su configuración, por eso se leen de los prefabs.
            Dictionary<int, float> wardPrefabs = WardPrefabs();
            // Only enabled wards can block; each ward's radius comes from its prefab.
            List<WardInfo> wards = candidates.Where(z => wardPrefabs.ContainsKey(z.GetPrefab())
                                                         && z.GetBool(ZDOVars.s_enabled))
                .Select(z => new WardInfo { Zdo = z, Radius = wardPrefabs[z.GetPrefab()] })
                .ToList();

            var containers = new List<ZDO>();
            foreach (ZDO zdo in candidates)
            {
                int prefab = zdo.GetPrefab();
                bool linked = prefab == linkedHash;
                bool abyssal = prefab == abyssalHash;
                // Anything that is neither a network chest nor a storage prefab is skipped; ward,
                // core and pillar ZDOs fall out here.
                if (!linked && !abyssal && !storage.Contains(prefab)) continue;

                // Los cofres de la red se ven desde cualquier parte; los comunes, solo dentro de la malla.
                if (!linked && !abyssal && !spheres.Any(s => s.Contains(zdo.GetPosition()))) continue;

                // Containers without a recorded creator are never listed.
                if (zdo.GetLong(ZDOVars.s_creator) == 0) continue;
                if (IsPrivateOfOther(zdo, playerId)) continue;     // privado de otro jugador
                // Even network chests are hidden when a ward the player is not permitted on covers
                // them.
                if (BlockedByWard(zdo.GetPosition(), playerId, wards)) continue;
                containers.Add(zdo);
            }
            // Each query replaces the peer's grant, so take and store work only on chests from
            // that peer's latest reply.
            Granted[sender] = new HashSet<ZDOID>(containers.Select(z => z.m_uid));

            if (YggdrasilPlugin.DebugLog.Value)
                YggdrasilPlugin.Log.LogInfo($"[Debug] Servidor: núcleo {core != null}, {pillars.Count} pilares, "
                                            + $"{containers.Count} cofres en la red");

            // Write order must match exactly the read order in OnQueryResult.
            var response = new ZPackage();
            response.Write(core != null);
            response.Write(core != null ? core.GetPosition() : Vector3.zero);
            response.Write(pillars.Count);
            foreach (Vector3 pos in pillars) response.Write(pos);

            response.Write(containers.Count);
            foreach (ZDO zdo in containers)
            {
                response.Write(zdo.m_uid);
                response.Write(zdo.GetLong(ZDOVars.s_creator));
                response.Write(zdo.GetPrefab() == linkedHash);
                response.Write(zdo.GetPrefab() == abyssalHash);
                response.Write(zdo.GetPosition());
                Vector2i size = ChestSize(zdo);
                response.Write(size.x);
                response.Write(size.y);
                // Missing item data is sent as an empty array, which the client loads as an empty
                // inventory.
                response.Write(zdo.GetByteArray(ZDOVars.s_items) ?? new byte[0]);
            }

            // Totals cover every candidate, including chests filtered out above, so placement
            // limits see the whole world.
            response.Write(candidates.Count(z => z.GetPrefab() == linkedHash));
            response.Write(candidates.Count(z => z.GetPrefab() == abyssalHash));

            long ms = sw.ElapsedMilliseconds;
            // Slow answers over 100 ms are logged even with debug logging off.
            if (YggdrasilPlugin.DebugLog.Value || ms > 100)
                YggdrasilPlugin.Log.LogInfo($"[Debug] Servidor: pedido de la red resuelto en {ms} ms, "
                                            + $"{containers.Count} cofres, respuesta de {response.Size() / 1024f:0.0} KB.");

            // Sent only to the requesting peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, QueryResultRpc, response);
        }

        /// <summary>
        /// Prefabs que interesan al servidor: los de storage, el núcleo, los pilares, los dos
        /// cofres de la red y los escudos. Se calcula una sola vez.
        /// </summary>
        private static HashSet<int> RelevantPrefabs(int core, int pillar, int linked, int abyssal)
        {
            if (_relevantPrefabs != null) return _relevantPrefabs;
            // Built on the storage set, so StoragePrefabs is filled first; ward hashes are added
            // next.
            _relevantPrefabs = new HashSet<int>(StoragePrefabs()) { core, pillar, linked, abyssal };
            foreach (int ward in WardPrefabs().Keys) _relevantPrefabs.Add(ward);
            return _relevantPrefabs;
        }

        /// <summary>Prefab del escudo con el radio que le da su configuración.</summary>
        private static Dictionary<int, float> WardPrefabs()
        {
            if (_wardPrefabs != null) return _wardPrefabs;
            _wardPrefabs = new Dictionary<int, float>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                var area = prefab ? prefab.GetComponent<PrivateArea>() : null;
                // The radius is read from the prefab component, so a ward ZDO's own settings are
                // not consulted.
                if (area) _wardPrefabs[prefab.name.GetStableHashCode()] = area.m_radius;
            }
            return _wardPrefabs;
        }

        private sealed class WardInfo { public ZDO Zdo; public float Radius; }

        /// <summary>Escudo de otro jugador que cubre el punto y la permisión no incluye al jugador.</summary>
        private static bool BlockedByWard(Vector3 pos, long playerId, List<WardInfo> wards)
        {
            foreach (WardInfo ward in wards)
            {
                // Full 3D distance; a ward only matters if the point lies within its radius.
                if (Vector3.Distance(ward.Zdo.GetPosition(), pos) > ward.Radius) continue;
                // The ward's creator is never blocked by it.
                if (ward.Zdo.GetLong(ZDOVars.s_creator) == playerId) continue;
                int permitted = ward.Zdo.GetInt(ZDOVars.s_permitted);
                bool allowed = false;
                // Permitted players are stored as a count plus keys "pu_id" + index. Example: a
                // count of 2 checks pu_id0 and pu_id1 and stops at the first match.
                for (int i = 0; i < permitted && !allowed; i++)
                    allowed = ward.Zdo.GetLong("pu_id" + i) == playerId;
                // One covering ward that denies is enough; a point under two wards needs
                // permission on both.
                if (!allowed) return true;
            }
            return false;
        }

        private static bool IsPrivateOfOther(ZDO zdo, long playerId)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Container container = prefab ? prefab.GetComponent<Container>() : null;
            // Privacy comes from the prefab's Container; a prefab without one is treated as not
            // private.
            if (!container || container.m_privacy != Container.PrivacySetting.Private) return false;
            return zdo.GetLong(ZDOVars.s_creator) != playerId;
        }

        /// <summary>
        /// El servidor edita el ZDO si no tiene dueño, es suyo, o su dueño está desconectado
        /// o lejos; en ese caso lo toma. Si el dueño lo tiene cerca, no lo edita: la
        /// operación se le reenvía.
        /// </summary>
        private static bool ServerMayEdit(ZDO zdo)
        {
            if (zdo == null) return false;
            // The server edits freely when the ZDO has no owner or already belongs to the server
            // session.
            if (!zdo.HasOwner() || zdo.GetOwner() == ZDOMan.GetSessionID()) return true;
            ZNetPeer peer = ZNet.instance ? ZNet.instance.GetPeer(zdo.GetOwner()) : null;
            // Example: an owner 250 units away, or no longer connected, loses ownership to the
            // server, which then edits.
            if (peer == null || Vector3.Distance(peer.GetRefPos(), zdo.GetPosition()) > OwnerLoadedRange)
            {
                if (YggdrasilPlugin.DebugLog.Value)
                    YggdrasilPlugin.Log.LogInfo($"[Debug] Servidor: cofre {zdo.m_uid} a nombre de un jugador lejano o desconectado; lo toma el servidor.");
                zdo.SetOwner(ZDOMan.GetSessionID());
                return true;
            }
            // The owner is near the chest, so the caller forwards the operation instead.
            return false;
        }

        private static Vector2i ChestSize(ZDO zdo)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Container container = prefab ? prefab.GetComponent<Container>() : null;
            // Grid size comes from the prefab, with 8 by 4 used when no Container is found.
            return container ? new Vector2i(container.m_width, container.m_height) : new Vector2i(8, 4);
        }

        private static Inventory LoadInventory(ZDO zdo)
        {
            Vector2i size = ChestSize(zdo);
            // A detached inventory sized like the chest, so the saved items load into the same
            // grid.
            var inv = new Inventory("YggdrasilRemote", null, size.x, size.y);
            byte[] data = zdo.GetByteArray(ZDOVars.s_items);
            // Null or empty data yields an empty inventory.
            if (data != null && data.Length > 0) inv.Load(new ZPackage(data));
            return inv;
        }

        private static void SaveInventory(ZDO zdo, Inventory inv)
        {
            var pkg = new ZPackage();
            inv.Save(pkg);
            // Overwrites the ZDO's serialized items with the edited inventory.
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
        }

        /// <summary>El ZDO del cofre si el último pedido del peer lo listó; si no, null.</summary>
        private static ZDO GrantedZDO(long sender, ZDOID id)
        {
            // Null both for chests outside the peer's latest grant and whenever ZDOMan has no ZDO
            // for the id.
            return Granted.TryGetValue(sender, out HashSet<ZDOID> granted) && granted.Contains(id)
                ? ZDOMan.instance.GetZDO(id)
                : null;
        }

        private static void OnTake(long sender, ZPackage pkg)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            // Read order must match RequestTake: id, name, quality, variant, amount.
            ZDO zdo = GrantedZDO(sender, pkg.ReadZDOID());
            string name = pkg.ReadString();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            int amount = pkg.ReadInt();

            // The chest's owner has it loaded nearby, so the request is sent to that owner,
            // addressed to the ZDO, with the requester id first.
            if (zdo != null && !ServerMayEdit(zdo))
            {
                var transfer = new ZPackage();
                transfer.Write(sender);
                transfer.Write(name);
                transfer.Write(quality);
                transfer.Write(variant);
                transfer.Write(amount);
                // ServerMayEdit may already have taken ownership in the check above, in which case
                // this branch is skipped.
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, ChestRpc.TakeForRpc, transfer);
                return;
            }

            var taken = new List<ItemDrop.ItemData>();
            // A null ZDO fails here, so ungranted requests get an empty result.
            if (ServerMayEdit(zdo))
            {
                Inventory inv = LoadInventory(zdo);
                int left = amount;
                // Iterates a copy because RemoveItem changes the list. Example: 30 requested from
                // stacks of 20 and 15 takes 20, then 10, and stops.
                foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
                {
                    if (left <= 0) break;
                    if (item.m_shared.m_name != name || item.m_quality != quality || item.m_variant != variant) continue;
                    int removing = Mathf.Min(item.m_stack, left);
                    ItemDrop.ItemData part = item.Clone();
                    part.m_stack = removing;
                    // Only parts the inventory actually removed are reported and subtracted.
                    if (inv.RemoveItem(item, removing))
                    {
                        taken.Add(part);
                        left -= removing;
                    }
                }
                // Saved only when something was taken.
                if (taken.Count > 0) SaveInventory(zdo, inv);
            }
            // A result is always returned, even when it is empty.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TakeResultRpc, ChestRpc.Pack(taken));
        }

        private static void OnStore(long sender, ZPackage pkg)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            ZDO zdo = GrantedZDO(sender, pkg.ReadZDOID());
            ZPackage itemsPkg = pkg.ReadPackage();

            // The whole item package is forwarded untouched when the owner has the chest nearby.
            if (zdo != null && !ServerMayEdit(zdo))
            {
                var transfer = new ZPackage();
                transfer.Write(sender);
                transfer.Write(itemsPkg);
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, ChestRpc.StoreForRpc, transfer);
                return;
            }

            List<ItemDrop.ItemData> incoming = ChestRpc.Unpack(itemsPkg);
            var rejected = new List<ItemDrop.ItemData>();
            // Null ZDO, meaning not granted or not found: every incoming item is returned.
            if (!ServerMayEdit(zdo))
            {
                // Cofre inexistente o fuera de lo listado al jugador: se devuelve todo.
                rejected.AddRange(incoming);
            }
            else
            {
                Inventory inv = LoadInventory(zdo);
                foreach (ItemDrop.ItemData item in incoming)
                {
                    // ChestRpc.MaxFit decides how much of the stack the chest can take.
                    int addable = ChestRpc.MaxFit(inv, item, item.m_stack);
                    if (addable > 0)
                    {
                        ItemDrop.ItemData part = item.Clone();
                        part.m_stack = addable;
                        // If AddItem still refuses, the whole stack counts as rejected.
                        if (!inv.AddItem(part)) addable = 0;
                    }
                    // Example: a stack of 50 with 30 addable sends 20 back as rejected.
                    if (addable < item.m_stack)
                    {
                        ItemDrop.ItemData rest = item.Clone();
                        rest.m_stack = item.m_stack - addable;
                        rejected.Add(rest);
                    }
                }
                // Saved unconditionally once the chest was editable.
                SaveInventory(zdo, inv);
            }

            var response = ChestRpc.Pack(rejected);
            // Stored amount is incoming minus rejected, for example 50 - 20 = 30.
            response.Write(incoming.Sum(i => i.m_stack) - rejected.Sum(i => i.m_stack));
            // The first item's name, or an empty string when nothing arrived.
            response.Write(incoming.Count > 0 ? incoming[0].m_shared.m_name : "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, StoreResultRpc, response);
        }

        // --- Cliente (modelo remoto) ---

        internal sealed class RemoteChest
        {
            /// <summary>
            /// One chest from the last reply; Inventory is a cached snapshot, not a live container.
            /// </summary>
            public ZDOID Id;
            public long Creator;
            public bool Linked;
            public bool Abyssal;
            public Vector3 Position;
            public Inventory Inventory;
        }

        /// <summary>
        /// Raw bytes and size kept with the inventory built from them, so an unchanged reply can
        /// reuse it.
        /// </summary>
        private sealed class CachedSnapshot
        {
            public byte[] Data;
            public int Width;
            public int Height;
            public Inventory Inventory;
        }

        /// <summary>
        /// Keyed by chest id and pruned on every reply to the chests that reply listed.
        /// </summary>
        private static readonly Dictionary<ZDOID, CachedSnapshot> Snapshots = new Dictionary<ZDOID, CachedSnapshot>();

        /// <summary>
        /// Reutiliza el inventario del último pedido si los bytes no cambiaron, para que quien
        /// lo lea siga viendo una misma instancia.
        /// </summary>
        private static Inventory Snapshot(ZDOID id, int w, int h, byte[] data)
        {
            // Null data is treated as empty so the byte comparison always has arrays.
            data = data ?? new byte[0];
            // Reuse needs the same width, height and exact bytes; any difference builds a new
            // inventory.
            if (Snapshots.TryGetValue(id, out CachedSnapshot cached)
                && cached.Width == w && cached.Height == h && SameBytes(cached.Data, data))
                return cached.Inventory;

            var inv = new Inventory("YggdrasilRemote", null, w, h);
            try
            {
                if (data.Length > 0) inv.Load(new ZPackage(data));
            }
            catch (System.Exception ex)
            {
                // On a read failure the inventory stays partly or fully empty and is still cached,
                // so the same bytes are not parsed again.
                YggdrasilPlugin.Log.LogWarning($"Cofre {id}: no se pudo leer su inventario: {ex.Message}");
            }
            Snapshots[id] = new CachedSnapshot { Data = data, Width = w, Height = h, Inventory = inv };
            return inv;
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // Differing lengths exit early; otherwise bytes are compared one by one.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        private static void OnQueryResult(ZPackage pkg)
        {
            var sw = Stopwatch.StartNew();
            // Reads mirror the write order in OnQuery; a mismatch would misread everything after
            // it.
            HasCore = pkg.ReadBool();
            CorePosition = pkg.ReadVector3();
            Pillars.Clear();
            int pillarCount = pkg.ReadInt();
            for (int i = 0; i < pillarCount; i++) Pillars.Add(pkg.ReadVector3());

            Known.Clear();
            // The new totals include chests placed before the reply, so the local placement
            // counters start over.
            _placedSinceQuery = 0;
            _abyssalPlacedSinceQuery = 0;
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var chest = new RemoteChest
                {
                    Id = pkg.ReadZDOID(),
                    Creator = pkg.ReadLong(),
                    Linked = pkg.ReadBool(),
                    Abyssal = pkg.ReadBool(),
                    Position = pkg.ReadVector3(),
                };
                int w = pkg.ReadInt();
                int h = pkg.ReadInt();
                byte[] data = pkg.ReadByteArray();
                // Width and height are kept at least 1 before building the snapshot.
                chest.Inventory = Snapshot(chest.Id, Mathf.Max(1, w), Mathf.Max(1, h), data);
                Known.Add(chest);
            }

            // Solo guardar los que siguen; se descartan los cofres que ya no llegan en la respuesta.
            foreach (ZDOID gone in Snapshots.Keys.Where(k => !Known.Any(c => c.Id == k)).ToList())
                Snapshots.Remove(gone);

            // World totals used by Count and AbyssalCount.
            _worldLinked = pkg.ReadInt();
            _worldAbyssal = pkg.ReadInt();
            ReceivedAt = Time.time;
            // The terminal window is told to refresh after the model is replaced.
            TerminalWindow.NotifyChanged();

            if (YggdrasilPlugin.DebugLog.Value)
                YggdrasilPlugin.Log.LogInfo($"[Debug] Red según el servidor: núcleo {HasCore}, {Pillars.Count} pilares, "
                                            + $"{Known.Count} cofres ({Known.Count(c => c.Linked)} vinculados); "
                                            + $"procesada en {sw.ElapsedMilliseconds} ms.");
        }
    }

    /// <summary>
    /// Registers the RPC handlers once the game has started and the routed RPC instance exists.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class LinkedChestsRegisterPatch
    {
        private static void Postfix() => LinkedChests.Register();
    }

    /// <summary>
    /// __0 is the piece being placed. Returning false from Prefix skips placement, with __result
    /// false reporting the failure.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class LinkedChestPlacePatch
    {
        /// <summary>Ambos cofres se limitan al colocar: al llegar al techo se rechaza la pieza.</summary>
        private static bool Prefix(Player __instance, Piece __0, ref bool __result)
        {

            // Solo uno en el mundo; el estado sale del global del servidor para que valga en dedicado.
            if (__0 && __0.GetComponent<AbyssalChest>())
            {
                // Placement goes ahead only while nothing indicates an abyssal chest anywhere.
                if (LinkedChests.AbyssalCount < 1) return true;
                __instance.Message(MessageHud.MessageType.Center, Texts.T("rv_abyssal_limit"));
                __result = false;
                return false;
            }

            // Pieces that are not linked chests are not limited here.
            if (!__0 || !__0.GetComponent<LinkedChest>()) return true;

            // Linked chests need the storage core's world level to be at least 1.
            if (StorageCore.WorldLevel < 1)
            {
                __instance.Message(MessageHud.MessageType.Center, Texts.T("rv_linked_needs_level"));
                __result = false;
                return false;
            }
            // Example: Limit 3 with Count 3 is refused; Count 2 is allowed.
            if (LinkedChests.Count >= LinkedChests.Limit)
            {
                __instance.Message(MessageHud.MessageType.Center, Texts.T("rv_linked_limit", LinkedChests.Limit));
                __result = false;
                return false;
            }
            return true;
        }

        private static void Postfix(Piece __0, bool __result)
        {
            // Counted only when placement succeeded, until the next reply takes over the total.
            if (__result && __0 && __0.GetComponent<LinkedChest>()) LinkedChests.NotePlaced();

            // El abismo además marca la clave de mundo, que persiste entre sesiones.
            if (__result && __0 && __0.GetComponent<AbyssalChest>())
            {
                LinkedChests.NoteAbyssalPlaced();
                // The world key is set at once, so further placements are refused even before the
                // server replies.
                if (ZoneSystem.instance) ZoneSystem.instance.SetGlobalKey(LinkedChests.AbyssalWorldKey);
            }
        }
    }

    /// <summary>
    /// Runs before any WearNTear is destroyed; only abyssal chests act here.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
    internal static class AbyssalDestroyedPatch
    {
        /// <summary>Al destruir el único restante, vuelve a dejar poner uno.</summary>
        private static void Prefix(WearNTear __instance)
        {
            // Clearing the key lets a new abyssal chest be placed once the server's total also
            // drops to zero.
            if (__instance.GetComponent<AbyssalChest>() && ZoneSystem.instance)
                ZoneSystem.instance.RemoveGlobalKey(LinkedChests.AbyssalWorldKey);
        }
    }
}
