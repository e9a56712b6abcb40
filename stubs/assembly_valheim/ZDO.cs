// Stand-in for Valheim's assembly_valheim: network objects (ZDO), their manager (ZDOMan) and the
// hashed variable names (ZDOVars).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds each variable name hashed once, so callers pass ints to ZDO. A ZDO keeps its typed values
/// in one dictionary per type, keyed by those hashes, and bools are stored as 0 or 1 among the
/// ints. ZDOMan files every ZDO by id and by 64 m sector, and ZDO.SetPosition moves an object to
/// another sector list only when the manager holds that exact instance. GetSessionID returns the
/// acting peer while an RPC handler runs as one. Save and Load write and read count-prefixed
/// sections in the same fixed order. Load moves m_nextUid past the loaded ids of this session, so
/// that new ZDOs never reuse them.
/// </summary>
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
}

/// <summary>The data of one network object: typed values keyed by hash, position, prefab, owner.</summary>
public class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    internal Vector2i m_sector;

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZDOMan.GetSector(position);
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    /// <summary>Moving into another sector re-files the object in ZDOMan.</summary>
    public void SetPosition(Vector3 position)
    {
        m_position = position;
        Vector2i sector = ZDOMan.GetSector(position);
        if (sector == m_sector) return;
        ZDOMan man = ZDOMan.instance;
        if (man != null && man.GetZDO(m_uid) == this)
        {
            man.RemoveFromSector(this, m_sector);
            m_sector = sector;
            man.AddToSector(this, sector);
        }
        else
        {
            m_sector = sector;
        }
    }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_owner);
        pkg.Write(m_ints.Count);
        foreach (KeyValuePair<int, int> kv in m_ints)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_longs.Count);
        foreach (KeyValuePair<int, long> kv in m_longs)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_floats.Count);
        foreach (KeyValuePair<int, float> kv in m_floats)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_strings.Count);
        foreach (KeyValuePair<int, string> kv in m_strings)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_byteArrays.Count);
        foreach (KeyValuePair<int, byte[]> kv in m_byteArrays)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
    }

    internal static ZDO Load(ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        int prefab = pkg.ReadInt();
        var zdo = new ZDO(id, pkg.ReadVector3());
        zdo.m_prefab = prefab;
        zdo.m_rotation = pkg.ReadQuaternion();
        zdo.m_owner = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        return zdo;
    }
}

/// <summary>
/// Holds every ZDO of the world by id and by sector (64 m squares). The session id is this
/// process's peer, except while an RPC handler runs as another peer (see ZRoutedRpc).
/// </summary>
public class ZDOMan
{
    public const float SectorSize = 64f;

    public static ZDOMan instance;

    /// <summary>Peer an RPC handler is running as; 0 when running as this process.</summary>
    internal static long s_actingPeer;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2i, List<ZDO>> m_objectsBySector = new Dictionary<Vector2i, List<ZDO>>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID()
    {
        if (s_actingPeer != 0L) return s_actingPeer;
        return instance != null ? instance.m_sessionID : 0L;
    }

    public static Vector2i GetSector(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt(point.x / SectorSize), Mathf.FloorToInt(point.z / SectorSize));
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long owner = GetSessionID();
        var id = new ZDOID(owner, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(owner, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(owner);
        m_objectsByID[id] = zdo;
        AddToSector(zdo, zdo.m_sector);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        RemoveFromSector(zdo, zdo.m_sector);
    }

    public int NrOfObjects() => m_objectsByID.Count;

    public List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();

    /// <summary>The ZDOs filed under one sector.</summary>
    public List<ZDO> GetSectorObjects(Vector2i sector)
    {
        return m_objectsBySector.TryGetValue(sector, out List<ZDO> list) ? list.ToList() : new List<ZDO>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, Vector2i sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            list = new List<ZDO>();
            m_objectsBySector[sector] = list;
        }
        if (!list.Contains(zdo)) list.Add(zdo);
    }

    /// <summary>Files a ZDO that comes from a saved world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitialAddToSector(ZDO zdo, Vector2i sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            list = new List<ZDO>();
            m_objectsBySector[sector] = list;
        }
        list.Add(zdo);
    }

    internal void RemoveFromSector(ZDO zdo, Vector2i sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) list.Remove(zdo);
    }

    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_objectsByID.Count);
        foreach (ZDO zdo in m_objectsByID.Values) zdo.Save(pkg);
    }

    /// <summary>Reads ZDOs written by Save, filing each with InitialAddToSector.</summary>
    internal void Load(ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDO zdo = ZDO.Load(pkg);
            m_objectsByID[zdo.m_uid] = zdo;
            if (zdo.m_uid.UserID == m_sessionID && zdo.m_uid.ID >= m_nextUid) m_nextUid = zdo.m_uid.ID + 1;
            InitialAddToSector(zdo, zdo.m_sector);
        }
    }
}
