// Stand-in for Valheim's assembly_valheim: the session (Game), world-wide keys (ZoneSystem) and
// translations (Localization).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    private bool m_started;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The game starts: from here on the world runs and the player plays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_started = true;
        string who = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "nadie";
        Console.WriteLine("[Game] Partida iniciada (jugador: " + who + ", objetos en el mundo: "
                          + (ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : 0) + ").");
    }

    public bool IsStarted() => m_started;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Keys are case-insensitive (kept in lower case).</summary>
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public void SetGlobalKey(string name)
    {
        if (m_globalKeys.Add(name.ToLowerInvariant())) Console.WriteLine("[ZoneSystem] Clave global: " + name);
    }

    public void RemoveGlobalKey(string name)
    {
        if (m_globalKeys.Remove(name.ToLowerInvariant())) Console.WriteLine("[ZoneSystem] Clave global quitada: " + name);
    }

    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
}

public class Localization
{
    public static Localization instance;

    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private readonly string m_language;

    public Localization(string language)
    {
        m_language = language;
        instance = this;
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds or replaces a word; the key has no leading '$'.</summary>
    public void AddWord(string key, string value)
    {
        m_translations[key.TrimStart('$')] = value;
    }

    /// <summary>Replaces each $token with its word; an unknown token shows as [token].</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word)
            ? word : "[" + m.Groups[1].Value + "]");
    }
}
