// Stand-in for Valheim's assembly_valheim: the network layer (ZNet, ZNetPeer, ZRoutedRpc,
// ZNetView, ZNetScene). Everything runs in this process: this process is the server and the
// local player's peer; other peers are only an id and a reference position.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    /// <summary>Where the peer is; the host may move it.</summary>
    public Vector3 m_refPos;

    public ZNetPeer(long uid, string playerName, Vector3 refPos)
    {
        m_uid = uid;
        m_playerName = playerName;
        m_refPos = refPos;
    }

    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private long m_uid;
    private bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Makes this process the server with the given session id, with its ZDOMan and ZRoutedRpc.</summary>
    internal void Init(long uid)
    {
        m_uid = uid;
        m_isServer = true;
        new ZDOMan(uid);
        new ZRoutedRpc(true);
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers.ToList();

    internal ZNetPeer AddPeer(long uid, Vector3 refPos)
    {
        ZNetPeer peer = GetPeer(uid);
        if (peer == null)
        {
            peer = new ZNetPeer(uid, "Jugador " + uid, refPos);
            m_peers.Add(peer);
            Console.WriteLine("[ZNet] Se conectó el par " + uid + ".");
        }
        peer.m_refPos = refPos;
        return peer;
    }

    internal bool RemovePeer(long uid)
    {
        bool removed = m_peers.RemoveAll(p => p.m_uid == uid) > 0;
        if (removed) Console.WriteLine("[ZNet] Se desconectó el par " + uid + ".");
        return removed;
    }

    private void Update()
    {
        ZRoutedRpc.instance?.Flush();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>
/// RPCs by method name. Delivery rule of this stand-in: every call is queued and delivered on the
/// next ZNet update (each frame), in order, including calls queued by handlers during the flush.
/// A call to the local session runs as this process; a call to another known peer runs "as that
/// peer" (same registrations, ZDOMan.GetSessionID() reads as its id); a call to an unknown peer
/// is dropped. ZPackage arguments are copied at send time, so the handler reads from the start.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private sealed class Call
    {
        public long Sender;
        public long Target;
        public ZDOID TargetZDO;
        public string Method;
        public object[] Args;
    }

    private readonly bool m_server;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();
    private readonly Queue<Call> m_queue = new Queue<Call>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);
    }

    /// <summary>To the server, which is this process.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ServerId(), ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        object[] args = (parameters ?? new object[0])
            .Select(a => a is ZPackage pkg ? new ZPackage(pkg.GetArray()) : a).ToArray();
        m_queue.Enqueue(new Call
        {
            Sender = ZDOMan.GetSessionID(),
            Target = targetPeerID,
            TargetZDO = targetZDO,
            Method = methodName,
            Args = args
        });
    }

    private long ServerId() => m_server && ZNet.instance ? ZNet.instance.GetUID() : ZDOMan.GetSessionID();

    internal void Flush()
    {
        int budget = 10000;
        while (m_queue.Count > 0 && budget-- > 0)
        {
            Call call = m_queue.Dequeue();
            if (call.Target == Everybody)
            {
                Deliver(call, ServerId());
                foreach (ZNetPeer peer in ZNet.instance ? ZNet.instance.GetPeers() : new List<ZNetPeer>())
                    Deliver(call, peer.m_uid);
            }
            else
            {
                Deliver(call, call.Target);
            }
        }
    }

    private void Deliver(Call call, long target)
    {
        long local = ZNet.instance ? ZNet.instance.GetUID() : 0L;
        if (target != local && (!ZNet.instance || ZNet.instance.GetPeer(target) == null))
        {
            Console.WriteLine("[ZRoutedRpc] " + call.Method + " para el par desconocido " + target + ": descartado.");
            return;
        }
        object[] args = call.Args.Select(a => a is ZPackage pkg ? new ZPackage(pkg.GetArray()) : a).ToArray();
        long previous = ZDOMan.s_actingPeer;
        ZDOMan.s_actingPeer = target == local ? 0L : target;
        try
        {
            int hash = call.Method.GetStableHashCode();
            if (call.TargetZDO.IsNone())
            {
                if (m_functions.TryGetValue(hash, out Action<long, object[]> f)) f(call.Sender, args);
                else Console.WriteLine("[ZRoutedRpc] Nadie registró " + call.Method + ".");
                return;
            }
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(call.TargetZDO) : null;
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            if (view) view.HandleRPC(hash, call.Method, call.Sender, args);
            else Console.WriteLine("[ZRoutedRpc] " + call.Method + ": el objeto " + call.TargetZDO + " no está cargado.");
        }
        catch (Exception e)
        {
            Console.WriteLine("[ZRoutedRpc] Error en " + call.Method + ": " + e);
        }
        finally
        {
            ZDOMan.s_actingPeer = previous;
        }
    }
}

/// <summary>Binds a GameObject to its ZDO and carries the object's RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene while it instantiates the object of an existing ZDO.</summary>
    internal static ZDO s_initZDO;

    private ZDO m_zdo;
    private bool m_bound;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    private void Awake()
    {
        Bind();
    }

    /// <summary>Takes the ZDO the scene is creating, or creates a new one (objects in a live scene only).</summary>
    private void Bind()
    {
        if (m_bound || !gameObject.activeInHierarchy || ZDOMan.instance == null) return;
        m_bound = true;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject.name).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    /// <summary>The prefab name of an instance: its name without "(Clone)".</summary>
    public static string GetPrefabName(string name) => name.Replace("(Clone)", "").Trim();

    public bool IsValid()
    {
        Bind();
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        Bind();
        return m_zdo;
    }

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);
    }

    /// <summary>To the owner of the object (the server when nobody owns it).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        long target = m_zdo.HasOwner() ? m_zdo.GetOwner() : (ZNet.instance ? ZNet.instance.GetUID() : 0L);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(target, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRPC(int hash, string method, long sender, object[] args)
    {
        if (m_functions.TryGetValue(hash, out Action<long, object[]> f)) f(sender, args);
        else Console.WriteLine("[ZNetView] " + name + " no registró " + method + ".");
    }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy()
    {
        if (m_zdo != null)
        {
            if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
            ZDOMan.instance?.DestroyZDO(m_zdo);
            m_zdo = null;
        }
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }
}

/// <summary>
/// The prefabs of the world and the live instances of its ZDOs: an instance exists for each ZDO
/// within m_activeRange of the local player or of another peer's reference position, and is
/// dropped (its ZDO kept) when all of them are farther away.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public float m_activeRange = 64f;

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<int> m_reportedMissing = new HashSet<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject found) && found) return found;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab && prefab.name.GetStableHashCode() == hash)
            {
                m_namedPrefabs[hash] = prefab;
                return prefab;
            }
        }
        return null;
    }

    public GameObject FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        return FindInstance(ZDOMan.instance?.GetZDO(id));
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && (current == view || !current)) m_instances.Remove(zdo);
    }

    private void Update()
    {
        CreateDestroyObjects();
    }

    /// <summary>Syncs instance positions into their ZDOs, then loads and drops instances by range.</summary>
    public void CreateDestroyObjects()
    {
        if (ZDOMan.instance == null) return;
        List<Vector3> refs = new List<Vector3>();
        if (Player.m_localPlayer) refs.Add(Player.m_localPlayer.transform.position);
        if (ZNet.instance) refs.AddRange(ZNet.instance.GetPeers().Select(p => p.m_refPos));

        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToList())
        {
            ZDO zdo = pair.Key;
            ZNetView view = pair.Value;
            if (!view)
            {
                m_instances.Remove(zdo);
                continue;
            }
            if (ZDOMan.instance.GetZDO(zdo.m_uid) != zdo)
            {
                m_instances.Remove(zdo);
                Destroy(view.gameObject);
                continue;
            }
            if (view.transform.position != zdo.GetPosition()) zdo.SetPosition(view.transform.position);
            if (!InRange(zdo.GetPosition(), refs))
            {
                m_instances.Remove(zdo);
                Destroy(view.gameObject);
            }
        }

        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
            if (!m_instances.ContainsKey(zdo) && InRange(zdo.GetPosition(), refs)) CreateObject(zdo);
    }

    private bool InRange(Vector3 point, List<Vector3> refs)
    {
        return refs.Any(r => Vector3.Distance(r, point) <= m_activeRange);
    }

    private void CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab)
        {
            if (m_reportedMissing.Add(zdo.GetPrefab()))
                Console.WriteLine("[ZNetScene] Falta el prefab " + zdo.GetPrefab() + " del objeto " + zdo.m_uid + ".");
            return;
        }
        GameObject go;
        ZNetView.s_initZDO = zdo;
        try
        {
            go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.s_initZDO = null;
        }
        if (!m_instances.ContainsKey(zdo))
        {
            if (m_reportedMissing.Add(zdo.GetPrefab()))
                Console.WriteLine("[ZNetScene] El prefab " + prefab.name + " no tiene ZNetView.");
            DestroyImmediate(go);
        }
    }
}
