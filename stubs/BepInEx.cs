// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-in attributes and base class, config files, log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        // The loader checks dependencies before loading; here there is nothing to check.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        /// <summary>
        /// In BepInEx this path lies under the game's install folder and can't be set from outside;
        /// here it hangs off the working directory and any code can set it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Built from the class's [BepInPlugin], as the loader does.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null)
                throw new InvalidOperationException($"{GetType().FullName} inherits from BaseUnityPlugin but has no BepInPlugin attribute");
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16
    }

    public class ManualLogSource
    {
        // Stand-in: every line logged by any source (level, source, text).
        public static event Action<LogLevel, string, string> Logged;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // This stub writes every level straight to standard output; a BepInEx source only
            // raises its log event, and its listeners decide where and which levels are written.
            string text = data?.ToString() ?? "";
            Console.Out.WriteLine($"[{level,-7}:{SourceName}] {text}");
            Logged?.Invoke(level, SourceName, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// BepInEx rejects sections and keys holding characters such as = or brackets; this stub
        /// accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        // Setting a different value saves the file.
        public T Value
        {
            get => value;
            // Unlike BepInEx, no SettingChanged event is raised.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        // Values read from the file whose keys are not bound (yet); kept when saving.
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> orphanOrder = new List<ConfigDefinition>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            CheckType(typeof(T));
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException($"{def} is already bound with type {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(this, def, defaultValue, new ConfigDescription(description));
            entries[def] = entry;
            order.Add(def);
            if (orphaned.TryGetValue(def, out var text))
            {
                // A value that can't be read as T leaves the default.
                if (TryParse(text, typeof(T), out var stored)) entry.BoxedValue = stored;
                orphaned.Remove(def);
                orphanOrder.Remove(def);
            }
            // Saves on every new binding, where BepInEx saves only while SaveOnConfigSet is true.
            Save();
            return entry;
        }

        // Unbinds an entry; it leaves the file at the next save.
        public bool Remove(ConfigDefinition key)
        {
            order.Remove(key);
            return entries.Remove(key);
        }

        // Stand-in for an in-game config editor: sets a bound entry from text.
        public bool TrySet(string section, string key, string text)
        {
            if (!entries.TryGetValue(new ConfigDefinition(section, key), out var entry)) return false;
            if (!TryParse(text, entry.SettingType, out var value)) return false;
            entry.BoxedValue = value;
            return true;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                sb.AppendLine($"## Plugin GUID: {owner.GUID}");
            }
            var all = order.Concat(orphanOrder).ToList();
            foreach (string section in all.Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.AppendLine();
                sb.AppendLine($"[{section}]");
                foreach (var def in all.Where(d => d.Section == section))
                {
                    sb.AppendLine();
                    if (entries.TryGetValue(def, out var e))
                    {
                        if (e.Description.Description.Length > 0)
                            sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + ToText(e.DefaultValue));
                        sb.AppendLine($"{def.Key} = {ToText(e.BoxedValue)}");
                    }
                    else
                    {
                        sb.AppendLine($"{def.Key} = {orphaned[def]}");
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                if (!orphaned.ContainsKey(def)) orphanOrder.Add(def);
                orphaned[def] = line.Substring(eq + 1).Trim();
            }
        }

        private static void CheckType(Type t)
        {
            // BepInEx converts many more types, among them enums, double and Unity vectors and
            // colours; this stub takes only these four and throws for the rest.
            if (t != typeof(bool) && t != typeof(int) && t != typeof(float) && t != typeof(string))
                throw new ArgumentException($"Type {t.Name} is not supported by the config stand-in");
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        private static bool TryParse(string text, Type type, out object value)
        {
            text = text.Trim();
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f;
            return value != null;
        }
    }
}
