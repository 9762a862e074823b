// Stand-in for BepInEx's configuration: ConfigFile binds entries, reads the values a .cfg already
// holds, and saves in BepInEx's .cfg format (## description, # Setting type, # Default value,
// # Acceptable values / value range, key = value); TomlTypeConverter turns values to and from text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are not checked in this stub, unlike BepInEx, which throws
        /// ArgumentException for characters its .cfg can't hold, such as '=' or newlines.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // The tags argument is ignored in this stub, unlike BepInEx, which keeps them in a
            // Tags property.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) { AcceptableValues = acceptableValues; }
        public override object Clamp(object value) => value is T t && AcceptableValues.Any(x => x.Equals(t)) ? value : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => x.ToString()));
    }

    public abstract class ConfigEntryBase
    {
        private object _value;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
            _value = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public object BoxedValue
        {
            get => _value;
            set
            {
                if (Description?.AcceptableValues != null) value = Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                Changed();
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal abstract void Changed();

        internal void Write(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description?.Description))
                foreach (string l in Description.Description.Split('\n')) sb.Append("## ").Append(l.TrimEnd('\r')).AppendLine();
            sb.Append("# Setting type: ").Append(SettingType.Name).AppendLine();
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).AppendLine();
            if (Description?.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
            sb.Append(Definition.Key).Append(" = ").Append(TomlTypeConverter.ConvertToString(BoxedValue, SettingType)).AppendLine().AppendLine();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { }

        public event EventHandler SettingChanged;

        public T Value { get => (T)BoxedValue; set => BoxedValue = value; }

        internal override void Changed() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Reads the values the file holds; entries not bound yet keep theirs until they are.</summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out ConfigEntryBase e)) Read(e, text);
                else _orphans[def] = text;
            }
        }

        private static void Read(ConfigEntryBase e, string text)
        {
            try { e.BoxedValue = TomlTypeConverter.ConvertToValue(text, e.SettingType); }
            catch (Exception) { }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase had)) return (ConfigEntry<T>)had;
            var e = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            _entries[def] = e;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (_orphans.TryGetValue(def, out string text)) { Read(e, text); _orphans.Remove(def); }
            SaveOnConfigSet = save;
            if (save) Save();
            return e;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            }
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in group) e.Write(sb);
            }
            // Orphaned values are written after all bound sections, each under its own header,
            // unlike BepInEx, which groups them with the bound entries of the same section.
            foreach (var o in _orphans) sb.AppendLine($"[{o.Key.Section}]").AppendLine($"{o.Key.Key} = {o.Value}").AppendLine();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            // Strings pass through unescaped in this stub, unlike BepInEx, whose converter escapes
            // and unescapes characters such as backslashes and newlines.
            if (valueType == typeof(string)) return value;
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(bool)) return bool.Parse(value);
            // Any type Convert.ChangeType handles is accepted in this stub, unlike BepInEx, which
            // throws for a type with no registered converter.
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
