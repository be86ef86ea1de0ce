// Stand-in for BepInEx 6 (IL2CPP): the plugin attribute and base class, the log source, the
// folders, and a config file that reads and writes a real .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version stays the string it was given, where BepInEx parses it into a version
        /// object.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }

        /// <summary>Points every folder at DIR/BepInEx, as BepInEx does for the game in DIR.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only Info, Warning and Error exist here, and every line goes to one static event; BepInEx's
    /// log source also has Fatal, Message and Debug and passes its events on to the registered log
    /// listeners.
    /// </summary>
    public sealed class ManualLogSource
    {
        /// <summary>Every line any source writes; the host sends it to the console and LogOutput.log.</summary>
        public static event Action<string> LineWritten;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => LineWritten?.Invoke($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public abstract void Load();
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        internal override string Describe() => $"# Acceptable value range: From {ConfigFile.Text(MinValue)} to {ConfigFile.Text(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract Type SettingType { get; }
        internal abstract string Serialized { get; }
        internal abstract string DefaultSerialized { get; }
        internal abstract void Deserialize(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        /// <summary>Kept within the acceptable range; a changed value is saved to the file.</summary>
        public T Value
        {
            get => value;
            // Every change is saved at once and no SettingChanged event is raised, unlike BepInEx,
            // which raises that event on the entry and on its file and saves only while the file's
            // SaveOnConfigSet is on.
            set
            {
                var v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, this.value)) return;
                this.value = v;
                file.Save();
            }
        }

        private T Clamp(T v) => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        internal override Type SettingType => typeof(T);
        internal override string Serialized => ConfigFile.Text(value);
        internal override string DefaultSerialized => ConfigFile.Text(DefaultValue);

        // A value that does not parse keeps the default.
        internal override void Deserialize(string text)
        {
            // Parsing uses Enum.Parse or Convert.ChangeType rather than BepInEx's
            // TomlTypeConverter, and a value that fails is dropped silently, where BepInEx logs a
            // warning before keeping the current value.
            try
            {
                object parsed = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = Clamp((T)parsed);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// A .cfg file: [Section] headers, "## description" comments and "Key = value" lines. Values
    /// in the file are taken when their setting is bound; unknown ones are kept as they were.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> unbound = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Any T is accepted here, where BepInEx's Bind throws an ArgumentException for a type
            // its TomlTypeConverter cannot convert.
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (unbound.Remove((section, key), out var text)) entry.Deserialize(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            // No header lines naming the owning plugin and its GUID are written, unlike BepInEx,
            // which starts a plugin's config file with them.
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(unbound.Keys.Select(k => k.Item1)).Distinct();
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    sb.Append('\n');
                    if (!string.IsNullOrEmpty(e.Description?.Description))
                        sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultSerialized).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialized).Append('\n');
                }
                foreach (var kv in unbound.Where(kv => kv.Key.Item1 == section))
                    sb.Append('\n').Append(kv.Key.Item2).Append(" = ").Append(kv.Value).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Text(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };
    }
}
