// Stand-in for BepInEx (the plug-in loader): plug-in attributes, BaseUnityPlugin with its Logger
// and Config, the BepInEx folder and the chainloader's registry of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Real BepInEx also checks the version string as a version number and skips a plug-in whose
    /// version does not parse; this stub stores any string.
    /// </summary>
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
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    /// <summary>The BepInEx folder. The host sets it (tests and the example use a temp folder);
    /// without a setting it is the BEPINEX_ROOT variable, else ./BepInEx.</summary>
    public static class Paths
    {
        static string _root;
        /// <summary>
        /// Real BepInEx sets this root from the game folder at start-up. This stub reads
        /// BEPINEX_ROOT or the working directory instead, and SetRoot may change it at any time.
        /// </summary>
        public static string BepInExRootPath => _root ??= Environment.GetEnvironmentVariable("BEPINEX_ROOT") is { Length: > 0 } r
            ? r : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static void SetRoot(string path) => _root = path;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Real BepInEx throws when a plug-in class lacks [BepInPlugin]. This stub falls back to
        /// the type name for the logger and the config file.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The plug-ins the host registered, by GUID.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Real BepInEx also has All, every level combined, which this stub lacks.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    /// <summary>Prints each line and raises <see cref="Logged"/>, which tests read.</summary>
    public class ManualLogSource
    {
        public static event Action<LogLevel, string, string> Logged;
        public static bool Echo = true;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// Real BepInEx passes each event to its registered log listeners. The console echo and the
        /// static Logged event belong to this stub only.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var text = data?.ToString() ?? "";
            if (Echo) Console.WriteLine($"[{level,-7}:{SourceName,10}] {text}");
            Logged?.Invoke(level, SourceName, text);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Real BepInEx throws ArgumentException for sections or keys with characters such as '=',
        /// '[' or newlines. This stub accepts any string.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, string description) { Definition = definition; Description = description; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigDefinition definition, T value, string description) : base(definition, description) { Value = value; }
        /// <summary>
        /// In real BepInEx, setting Value clamps it to the acceptable values, raises SettingChanged
        /// and saves the file. Here it only stores the value.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
    }

    /// <summary>A BepInEx .cfg file: [Section] headers and "Key = value" lines. Bind returns the
    /// value the file holds for the key, else the default, and writes the file back.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _saved = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// saveOnInit is ignored. Real BepInEx writes a missing file at once when it is true, while
        /// this stub writes nothing until the first Bind or Save.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            T value = defaultValue;
            if (_saved.TryGetValue(def, out var text))
            {
                try { value = Parse<T>(text); } catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(def, value, description);
            _entries[def] = entry;
            Save();
            return entry;
        }

        static T Parse<T>(string text)
        {
            var t = typeof(T);
            if (t.IsEnum) return (T)Enum.Parse(t, text, true);
            if (t == typeof(string)) return (T)(object)text;
            return (T)Convert.ChangeType(text, t, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Real BepInEx also writes a header and each setting's type and default value, and it
        /// escapes string values. This stub writes only the description and the raw text.
        /// </summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var w = new System.Text.StringBuilder();
            // Keys the file holds that nothing bound yet are kept as they were.
            var rows = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            void Row(ConfigDefinition d, string description, string value)
            {
                if (!rows.TryGetValue(d.Section, out var list)) rows[d.Section] = list = new List<string>();
                list.Add((string.IsNullOrEmpty(description) ? "" : "## " + description + "\n") + d.Key + " = " + value + "\n");
            }
            foreach (var e in _entries.Values)
                Row(e.Definition, e.Description, Convert.ToString(e.BoxedValue, System.Globalization.CultureInfo.InvariantCulture));
            foreach (var kv in _saved)
                if (!_entries.ContainsKey(kv.Key)) Row(kv.Key, null, kv.Value);
            foreach (var s in rows)
                w.Append('[').Append(s.Key).Append("]\n\n").Append(string.Join("\n", s.Value)).Append('\n');
            File.WriteAllText(ConfigFilePath, w.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace HarmonyLib
{
    /// <summary>Stand-in for HarmonyX's [HarmonyWrapSafe] (Lib.Harmony has none): a marker only.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyWrapSafeAttribute : Attribute { }
}
