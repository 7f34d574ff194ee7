// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap): loads plugins the way BepInEx does, a GameObject each, and keeps their
// config in memory. Not BepInEx's code.
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID) : this(DependencyGUID, DependencyFlags.HardDependency) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped here, so the plug-in loads in any process; BepInEx's
        /// chainloader skips a plug-in whose BepInProcess names only other processes.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile();
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Setting Value only stores it here; BepInEx's ConfigEntry also raises SettingChanged when
        /// the value changes.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            // Here the first default given for a section and key stays, and the description is
            // dropped; BepInEx also reads and writes the plug-in's .cfg file and shows the
            // description there.
            if (!entries.TryGetValue(id, out var entry)) entries[id] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    // Prints "[Level:Source] text" to standard output, as BepInEx's console does; debug
    // lines are left out, as in its default console filter.
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) { }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Loads the plugin types in dependency order: a GameObject each, kept across scenes,
        // with the plugin added to it (so its Awake runs). A plugin missing a hard dependency
        // is skipped.
        public static void Load(params Type[] pluginTypes)
        {
            var left = pluginTypes.ToList();
            while (left.Count > 0)
            {
                var next = left.FirstOrDefault(t => Dependencies(t).All(d => !left.Any(o => Guid(o) == d.DependencyGUID))) ?? left[0];
                left.Remove(next);
                var meta = next.GetCustomAttribute<BepInPlugin>();
                var missing = Dependencies(next).FirstOrDefault(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it needs [{missing.DependencyGUID}]"); continue; }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(next);
            }
        }

        private static string Guid(Type t) => t.GetCustomAttribute<BepInPlugin>().GUID;
        private static IEnumerable<BepInDependency> Dependencies(Type t) => t.GetCustomAttributes<BepInDependency>();
    }
}
