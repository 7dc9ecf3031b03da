// A plain stand-in for BepInEx (plug-in attributes, chainloader, config files, log), written so the mod runs here; not the real thing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Hard dependencies are the only ones that decide load order here. BepInEx's chainloader sorts
    /// plug-ins so that soft dependencies, when present, also load before the plug-ins that name
    /// them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name; public Version Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID; public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
    }

    public static class Paths
    {
        /// <summary>Where each plug-in's GUID.cfg lives; the host sets it.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.loading;
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>GUIDs present before any plug-in loads; the R2API stand-in adds its modules'.</summary>
        public static readonly HashSet<string> Provided = new();
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
        internal static PluginInfo loading;
        static GameObject manager;

        /// <summary>Loads each [BepInPlugin] class of the folder's assemblies once its hard dependencies are present.</summary>
        public static void LoadPlugins(string folder)
        {
            if (!manager) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
            var found = new List<(Type type, BepInPlugin meta, string path)>();
            foreach (var path in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try
                {
                    var full = Path.GetFullPath(path);
                    var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.Location == full) ?? Assembly.LoadFile(full);
                    types = assembly.GetTypes();
                }
                catch (Exception) { continue; }
                foreach (var type in types)
                    if (type.GetCustomAttribute<BepInPlugin>() is { } meta && typeof(BaseUnityPlugin).IsAssignableFrom(type)) found.Add((type, meta, path));
            }
            for (var progress = true; progress;)
            {
                progress = false;
                foreach (var (type, meta, path) in found.ToList())
                {
                    var missing = type.GetCustomAttributes<BepInDependency>()
                        .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Provided.Contains(d.DependencyGUID) && !PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
                    if (missing.Count > 0) continue;
                    found.Remove((type, meta, path)); progress = true;
                    loading = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(path) };
                    manager.AddComponent(type);
                }
            }
            foreach (var (_, meta, _) in found) Console.WriteLine($"[Error  :   BepInEx] Could not load [{meta.Name} {meta.Version}] because it has missing dependencies");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string name) { SourceName = name; }
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,8}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract string Serialized { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// In this stub this is a plain field, so assigning it raises no SettingChanged event and
        /// does not save the file. In BepInEx, the Value setter does both, saving when
        /// SaveOnConfigSet is on.
        /// </summary>
        public T Value;
        public override string Serialized => Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Value.ToString();
    }

    /// <summary>A GUID.cfg file: "[Section]" lines, then "Key = Value" lines, each with its "## description".</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new();
        readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var at and > 0) read[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = Parse<T>(text); }
                catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException) { }
            }
            // Binding the same section and key twice adds a second entry here, and both are
            // written out. BepInEx's Bind hands back the entry already bound instead.
            entries.Add(entry);
            Save();
            return entry;
        }

        static T Parse<T>(string text) =>
            typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) lines.AddRange(new[] { "", "## " + e.Description, e.Key + " = " + e.Serialized });
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        /// <summary>"LeftControl + V": the modifiers, then the main key.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            // Text that names no KeyCode makes Enum.Parse throw here, and Bind catches that to
            // keep the default. BepInEx's Deserialize logs the error and returns
            // KeyboardShortcut.Empty instead.
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[^1], keys[..^1]);
        }
        public override string ToString() => string.Join(" + ", (Modifiers ?? new KeyCode[0]).Append(MainKey));
    }
}
