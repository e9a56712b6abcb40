// Stand-in for the BepInEx loader: plugin attributes, BaseUnityPlugin with its Logger and Config,
// and the Chainloader that loads plugin types in dependency order onto one manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            // A new PluginInfo is always made here, separate from the one Chainloader stores under
            // the GUID. BepInEx instead reuses the Chainloader's entry when the GUID is already
            // there.
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// These paths come from the working directory here, while BepInEx derives them from its
        /// own install location.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject _manager;
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Host: loads every plugin type of these assemblies, dependencies first.</summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            List<Type> types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var byGuid = types.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var ordered = new List<Type>();
            var visiting = new HashSet<Type>();
            foreach (Type t in types) Order(t, byGuid, ordered, visiting);

            if (!_manager)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            foreach (Type t in ordered)
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(meta.GUID)) continue;
                string missing = t.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    Log.LogError("No se carga " + meta.Name + ": falta la dependencia " + missing);
                    continue;
                }
                Log.LogInfo("Cargando [" + meta.Name + " " + meta.Version + "]");
                var info = new PluginInfo { Metadata = meta, Location = t.Assembly.Location };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)_manager.AddComponent(t);
            }
        }

        private static void Order(Type t, Dictionary<string, Type> byGuid, List<Type> ordered, HashSet<Type> visiting)
        {
            if (ordered.Contains(t) || !visiting.Add(t)) return;
            foreach (BepInDependency dep in t.GetCustomAttributes<BepInDependency>())
                if (byGuid.TryGetValue(dep.DependencyGUID, out Type d)) Order(d, byGuid, ordered, visiting);
            ordered.Add(t);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console, while BepInEx's ManualLogSource raises a log event that
        /// its registered listeners write out.
        /// </summary>
        public void Log(LogLevel level, object data) =>
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}
