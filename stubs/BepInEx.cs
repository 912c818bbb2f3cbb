// Stand-in for BepInEx: plugin attributes, a chainloader that loads plugins in dependency order with
// version checks, a config file per plugin that binds and saves, and log sources that print.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new Version(0, 0); }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { MinimumVersion = new Version(MinimumDependencyVersion); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// BepInEx's ConfigPath is a read-only property under the game's BepInEx folder. Here it is
        /// a settable field in the temp folder, which Host points at a fresh folder for each game.
        /// </summary>
        public static string ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // Info is a new PluginInfo, not the one Chainloader.PluginInfos holds for this GUID.
            // BepInEx's constructor reuses the chainloader's entry instead.
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>Loads the plugin types, each after the ones it depends on, on one persistent manager object.</summary>
        public static void Load(params Type[] pluginTypes)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var pending = pluginTypes.ToList();
            var guids = pluginTypes.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            while (pending.Count > 0)
            {
                Type next = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => !pending.Contains(guids.TryGetValue(d.DependencyGUID, out Type dep) ? dep : null)));
                if (next == null) { log.LogError("Circular plugin dependencies: " + string.Join(", ", pending)); return; }
                pending.Remove(next);
                BepInPlugin metadata = next.GetCustomAttribute<BepInPlugin>();
                string missing = next.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) &&
                        (!PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo found) || found.Metadata.Version < d.MinimumVersion))
                    .Select(d => d.DependencyGUID + " " + d.MinimumVersion).FirstOrDefault();
                if (missing != null) { log.LogError("Could not load [" + metadata.Name + "] because it needs " + missing); continue; }
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
        }

        internal static void Reset() => PluginInfos.Clear();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => LogOutput.Write("Info", SourceName, data);
        public void LogMessage(object data) => LogOutput.Write("Message", SourceName, data);
        public void LogWarning(object data) => LogOutput.Write("Warning", SourceName, data);
        public void LogError(object data) => LogOutput.Write("Error", SourceName, data);
    }

    /// <summary>Where every log line goes: kept for the host and printed when Echo is set.</summary>
    public static class LogOutput
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo;
        internal static void Write(string level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub does not check that minValue is below maxValue, unlike BepInEx, which throws
        /// an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => ((T)value).CompareTo(MinValue) < 0 ? MinValue : ((T)value).CompareTo(MaxValue) > 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T Value
        {
            get => value;
            // Setting Value in this stub raises no SettingChanged event and never writes the file,
            // unlike BepInEx, which raises the event and saves when SaveOnConfigSet is on.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file of "Key = Value" lines under [Section] headers; values saved earlier are read at Bind.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains(" = ")) saved[section + "/" + line.Substring(0, line.IndexOf(" = "))] = line.Substring(line.IndexOf(" = ") + 3);
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding a key that is already bound with another type adds a second entry here,
            // unlike BepInEx, where the cast of the existing entry throws.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription };
            entry.Value = saved.TryGetValue(section + "/" + key, out string text) ? (T)Parse(text, typeof(T)) : defaultValue;
            entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                    lines.Add("## " + entry.Description.Description.Replace("\n", " ") + Environment.NewLine + entry.Key + " = " + Format(entry.BoxedValue));
            }
            File.WriteAllLines(path, lines);
        }

        private static string Format(object value) => value is Vector3 v
            ? string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v.x, v.y, v.z)
            : Convert.ToString(value, CultureInfo.InvariantCulture);
        private static object Parse(string text, Type type)
        {
            if (type != typeof(Vector3)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            float[] parts = text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(parts[0], parts[1], parts[2]);
        }
    }
}
