// Stand-in for Valheim's assembly_valheim: chests (Container) and wards (PrivateArea).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "$piece_chest";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private byte[] m_loadedData;
    private bool m_loading;

    /// <summary>Makes the inventory and, in the world, loads it from the ZDO; every change is saved back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;

    private void Update()
    {
        // Another writer (the server on the ZDO) changed the saved items: read them again.
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetByteArray(ZDOVars.s_items) != m_loadedData) Load();
    }

    private void Load()
    {
        // Items live in the ZDO as a raw byte array in this stub; Valheim stores them as a base64
        // string of the package.
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        m_loadedData = data;
        m_loading = true;
        try
        {
            if (data != null && data.Length > 0) m_inventory.Load(new ZPackage(data));
            else m_inventory.GetAllItems().Clear();
        }
        finally
        {
            m_loading = false;
        }
    }

    private void OnContainerChanged()
    {
        if (m_loading || !m_nview || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loadedData = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loadedData);
    }

    /// <summary>True while someone other than this player's open inventory window uses it.</summary>
    public bool IsInUse()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.GetZDO().GetBool(ZDOVars.s_inUse)) return false;
        return !(InventoryGui.instance && InventoryGui.instance.GetCurrentContainer() == this);
    }

    public void SetInUse(bool inUse)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
    }

    /// <summary>A private chest opens only for its creator.</summary>
    private bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        long creator = m_piece ? m_piece.GetCreator() : 0L;
        return creator == 0L || creator == playerID;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string text = m_name + (m_inventory.GetAllItems().Count == 0 ? " ( $piece_container_empty )" : "")
                      + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return false;
        }
        if (!PrivateArea.CheckAccess(transform.position)) return false;
        if (IsInUse())
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A ward: inside its radius, while enabled, only its creator and permitted players may act.</summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview && m_nview.IsValid()) s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    private ZDO Zdo => m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public long GetCreator() => m_piece ? m_piece.GetCreator() : 0L;
    public bool IsEnabled() => Zdo != null && Zdo.GetBool(ZDOVars.s_enabled);

    public void SetEnabled(bool enabled)
    {
        Zdo?.Set(ZDOVars.s_enabled, enabled);
    }

    /// <summary>Called when placed: names the creator and switches the ward on.</summary>
    public void Setup(string creatorName)
    {
        Zdo?.Set(ZDOVars.s_creatorName, creatorName);
        SetEnabled(true);
    }

    public bool IsPermitted(long playerID)
    {
        ZDO zdo = Zdo;
        if (zdo == null) return false;
        int count = zdo.GetInt(ZDOVars.s_permitted);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }

    public void AddPermitted(long playerID, string playerName)
    {
        ZDO zdo = Zdo;
        if (zdo == null || IsPermitted(playerID)) return;
        int count = zdo.GetInt(ZDOVars.s_permitted);
        zdo.Set("pu_id" + count, playerID);
        zdo.Set("pu_name" + count, playerName);
        zdo.Set(ZDOVars.s_permitted, count + 1);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position;
        return Mathf.Sqrt(d.x * d.x + d.z * d.z) < m_radius + radius;
    }

    /// <summary>
    /// False when the point lies in an enabled ward of another player that does not permit the
    /// local player (with <paramref name="wardCheck"/>, disabled wards count too).
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        s_allAreas.RemoveAll(a => !a);
        bool access = true;
        foreach (PrivateArea area in s_allAreas)
        {
            if (!area.IsInside(point, radius) || (!wardCheck && !area.IsEnabled())) continue;
            if (area.GetCreator() == playerID || area.IsPermitted(playerID)) continue;
            access = false;
            // Flash only writes to the console in this stub; Valheim flashes the ward's shield
            // effect.
            if (flash) System.Console.WriteLine("[PrivateArea] Zona protegida por " + area.Zdo.GetString(ZDOVars.s_creatorName) + ".");
        }
        if (!access && flash && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return access;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string state = IsEnabled() ? "$piece_guardstone_active" : "$piece_guardstone_inactive";
        return Localization.instance.Localize(m_name + " ( " + state + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_guardstone_activate");
    }

    /// <summary>Its creator switches it on or off.</summary>
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        // Anyone but the creator is refused here; in Valheim another player can use a disabled
        // ward to add or remove themselves from its permitted list.
        if (GetCreator() != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return false;
        }
        SetEnabled(!IsEnabled());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
