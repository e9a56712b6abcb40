// Stand-in for Valheim's assembly_valheim: building pieces (Piece, PieceTable, WearNTear),
// crafting stations with their area circle (CraftingStation, CircleProjector), vehicles (Ship,
// Vagon) and the hover/interaction interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    /// <summary>Hammer tab of the piece ("Misc", "Building", "Furniture", or a custom one).</summary>
    public string m_category = "Misc";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    public long GetCreator()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview && nview.IsValid() ? nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    }

    public void SetCreator(long uid)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid()) nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    /// <summary>The Piece of the table's prefab with that name.</summary>
    public Piece GetPiece(string prefabName)
    {
        GameObject go = m_pieces.FirstOrDefault(p => p && p.name == prefabName);
        return go ? go.GetComponent<Piece>() : null;
    }
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;
    /// <summary>Shows the station's range (a CircleProjector) while building.</summary>
    public GameObject m_areaMarker;

    private void Awake()
    {
        s_allStations.Add(this);
    }

    private void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    public bool InRange(Vector3 point) => Vector3.Distance(transform.position, point) <= m_rangeBuild;

    /// <summary>A live station of that name whose range covers the point.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        s_allStations.RemoveAll(s => !s);
        return s_allStations.FirstOrDefault(s => s.m_name == name && s.isActiveAndEnabled && s.InRange(point));
    }
}

/// <summary>A circle of segments around the object, laid out again whenever radius or count change.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    /// <summary>Template of one segment, cloned as a child for each.</summary>
    public GameObject m_prefab;

    private readonly List<GameObject> m_segments = new List<GameObject>();
    private float m_laidRadius = -1f;

    private void Start()
    {
        CreateSegments();
    }

    private void Update()
    {
        if (m_segments.Count != Mathf.Max(0, m_nrOfSegments) || m_laidRadius != m_radius || m_segments.Any(s => !s))
            CreateSegments();
    }

    /// <summary>Lays the segments out; segments already under the object (from a copied prefab) are reused.</summary>
    internal void CreateSegments()
    {
        m_segments.RemoveAll(s => !s);
        if (m_segments.Count == 0)
        {
            foreach (Transform child in transform)
            {
                if (child.name == "segment") m_segments.Add(child.gameObject);
            }
        }
        int count = Mathf.Max(0, m_nrOfSegments);
        while (m_segments.Count > count)
        {
            DestroyImmediate(m_segments[m_segments.Count - 1]);
            m_segments.RemoveAt(m_segments.Count - 1);
        }
        while (m_segments.Count < count && m_prefab)
        {
            GameObject segment = Instantiate(m_prefab, transform);
            segment.name = "segment";
            m_segments.Add(segment);
        }
        for (int i = 0; i < m_segments.Count; i++)
        {
            float angle = i * 360f / m_segments.Count;
            float rad = angle * Mathf.Deg2Rad;
            m_segments[i].transform.localPosition = new Vector3(Mathf.Sin(rad) * m_radius, 0f, Mathf.Cos(rad) * m_radius);
            m_segments[i].transform.localRotation = Quaternion.Euler(0f, angle, 0f);
        }
        m_laidRadius = m_radius;
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient
    }

    public float m_health = 100f;
    public MaterialType m_materialType = MaterialType.Wood;

    /// <summary>Breaks the piece: removes the object and its ZDO from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        ZNetView nview = GetComponent<ZNetView>();
        Console.WriteLine("[WearNTear] Se destruyó " + ZNetView.GetPrefabName(name) + ".");
        if (nview && nview.IsValid()) nview.Destroy();
        else Destroy(gameObject);
    }
}

/// <summary>A ship; its containers are not storage.</summary>
public class Ship : MonoBehaviour
{
    public float m_speed = 8f;
}

/// <summary>A cart; its container travels with it.</summary>
public class Vagon : MonoBehaviour
{
    public float m_mass = 20f;
}
