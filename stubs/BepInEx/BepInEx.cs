// Stand-in for the BepInEx loader, written for this project: plug-in base class, attributes, config, logging and
// the Chainloader, plus HarmonyX's UnpatchSelf. Harmony itself is the real Lib.Harmony.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's name for removing every patch this instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new Version(0, 0); }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        { MinimumVersion = new Version(MinimumDependencyVersion); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        internal Type Type;
    }

    public static class Paths
    {
        /// <summary>Where the plug-ins' .cfg files go.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        internal static PluginInfo Loading;
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // BepInEx does not throw when a plug-in is created outside the Chainloader; it fills
            // Info itself from the plug-in's attribute. This stub throws instead, so a plug-in can
            // only be made while Start is running.
            Info = Loading ?? throw new InvalidOperationException("Plug-ins are created by the Chainloader.");
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line any source has written, oldest first.</summary>
        public static readonly List<string> Lines = new();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        private void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// In this stub this is a plain property and a new value is never written to the file. In
        /// BepInEx, setting Value also raises SettingChanged and can save the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>A .cfg file of [Section] blocks and "Key = value" lines; Bind writes a missing key with its default.</summary>
    public class ConfigFile
    {
        private readonly string path;
        /// <summary>
        /// saveOnInit is ignored and nothing is read here. BepInEx loads an existing file in its
        /// constructor and, with saveOnInit true, saves it at once. This stub reads and writes the
        /// file only in Bind.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit) => path = configPath;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text = File.Exists(path) ? File.ReadAllText(path) : "";
            string current = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                else if (current == section && !line.StartsWith("#") && line.Contains('=')
                         && line.Substring(0, line.IndexOf('=')).Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(line.Substring(line.IndexOf('=') + 1).Trim(), typeof(T)) };
            }
            string value = defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // BepInEx saves the whole file with one header per section. This stub appends instead,
            // so each missing key adds its own [section] header, and the file is read again on
            // every Bind.
            File.AppendAllText(path, "[" + section + "]\n\n## " + description + "\n# Setting type: " + typeof(T).Name
                + "\n# Default value: " + value + "\n" + key + " = " + value + "\n\n");
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        private static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>
        /// Loads the plug-in assemblies, orders the plug-ins by dependency and adds each to one kept manager object,
        /// skipping (with an error) a plug-in whose hard dependency is missing or older than it asks.
        /// </summary>
        public static void Start(IEnumerable<string> assemblyPaths)
        {
            // BepInEx's Chainloader returns early when Start is called a second time. This stub
            // clears PluginInfos and loads everything again on every call.
            PluginInfos.Clear();
            List<PluginInfo> found = new();
            foreach (string file in assemblyPaths)
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(file);
                foreach (Type type in assembly.GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() is { } meta)
                        found.Add(new PluginInfo { Metadata = meta, Type = type, Location = file,
                            Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() });
            }
            GameObject manager = new("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Repeatedly loads every plug-in whose dependencies are all settled, until no more can be loaded.
            for (bool progress = true; progress;)
            {
                progress = false;
                foreach (PluginInfo info in found.ToArray())
                {
                    // Only hard dependencies set the load order here. BepInEx also loads a plug-in
                    // after any of its soft dependencies that are present.
                    BepInDependency[] hard = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0).ToArray();
                    if (hard.Any(d => !PluginInfos.ContainsKey(d.DependencyGUID) && found.Any(p => p.Metadata.GUID == d.DependencyGUID)))
                        continue;
                    found.Remove(info);
                    progress = true;
                    BepInDependency missing = hard.FirstOrDefault(d => !PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo have)
                        || have.Metadata.Version < d.MinimumVersion);
                    if (missing != null)
                    {
                        Log.LogError("Could not load [" + info.Metadata.Name + "] because it needs [" + missing.DependencyGUID
                            + "] version " + missing.MinimumVersion + " or newer.");
                        continue;
                    }
                    PluginInfos[info.Metadata.GUID] = info;
                    BaseUnityPlugin.Loading = info;
                    try { info.Instance = (BaseUnityPlugin)manager.AddComponent(info.Type); }
                    finally { BaseUnityPlugin.Loading = null; }
                    Log.LogInfo("Loaded [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
                }
            }
            foreach (PluginInfo info in found) Log.LogError("Could not load [" + info.Metadata.Name + "]: circular dependencies.");
        }
    }
}
