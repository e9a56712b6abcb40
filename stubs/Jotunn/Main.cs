// Stand-in for Jötunn's own plugin, its logger and utilities (Jotunn.dll).
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        /// <summary>Announces the vanilla prefabs once the game's scene and object database are up.</summary>
        private void Update()
        {
            PrefabManager.Instance.AnnounceWhenReady();
        }
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
        public static void LogDebug(object data) => Source.LogDebug(data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>Declares what the other peers need of this mod; the stand-in only records it.</summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce;
            EnforceSameVersion = strictness;
        }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    /// <summary>Tags a setting for the configuration manager; IsAdminOnly marks server-admin settings.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    public static class AssetUtils
    {
        /// <summary>Loads a PNG file into a texture; null when the file is missing or not an image.</summary>
        public static Texture2D LoadTexture(string texturePath, bool relativePath = true)
        {
            string path = relativePath ? Path.Combine(Paths.PluginPath, texturePath) : texturePath;
            if (!File.Exists(path)) return null;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(path) };
            return ImageConversion.LoadImage(tex, File.ReadAllBytes(path)) ? tex : null;
        }
    }
}
