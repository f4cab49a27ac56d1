// Stand-in for the BepInEx plug-in loader (not available outside the game): plug-in attributes, the
// loaded plug-in table, the base plug-in class with its config file and log source. The config file
// is read from and saved to text as "Key = value" lines under [Section] headers.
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
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// A settable field that defaults to the working folder in this stub. In BepInEx it is a
        /// read-only property that the loader points at its own config folder.
        /// </summary>
        public static string ConfigPath = ".";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // In this stub, a class without BepInPlugin fails here with a null reference. BepInEx
            // throws an exception naming the missing attribute.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // Loads one plug-in as the loader does: on its own object, awake at once, then listed.
        public static BaseUnityPlugin LoadPlugin(Type type, GameObject manager)
        {
            var plugin = (BaseUnityPlugin)manager.AddComponent(type);
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    /// <summary>
    /// In this stub, lines go straight to standard error and to the static Logged event. BepInEx
    /// routes them through its registered log listeners.
    /// </summary>
    public class ManualLogSource
    {
        // Every line logged by any source, as the loader's log listeners receive it.
        public static event Action<ManualLogSource, LogLevel, object> Logged;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data)
        {
            System.Console.Error.WriteLine($"[{level}: {SourceName}] {data}");
            Logged?.Invoke(this, level, data);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? Array.Empty<KeyCode>(); }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name makes Enum.Parse throw here. BepInEx logs the failure and
            // returns an empty shortcut.
            var keys = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<KeyCode>).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub stores the bounds unchecked. BepInEx throws when the minimum is not below the
        /// maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T current;
        internal ConfigEntry(ConfigFile file, T defaultValue) { this.file = file; DefaultValue = defaultValue; current = defaultValue; }
        public T DefaultValue { get; }
        public T Value
        {
            get => current;
            set
            {
                value = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
                if (Equals(current, value)) return;
                current = value;
                file.Save();
            }
        }
        internal override string Text
        {
            get => current is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : current.ToString();
            set => Value = (T)(typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
                : typeof(T).IsEnum ? Enum.Parse(typeof(T), value)
                : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
        }
    }

    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        readonly Dictionary<(string, string), string> stored = new();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
                {
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at)
                        stored[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
                }
            if (saveOnInit && !File.Exists(configPath)) Save();
        }
        public string ConfigFilePath { get; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // If a key is bound again with another type, this stub adds a second entry. BepInEx
            // fails on the type mismatch instead.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out var text)) entry.Text = text;
            Save();
            return entry;
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group) lines.AddRange(new[] { "", "## " + e.Description.Description, $"{e.Key} = {e.Text}" });
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
