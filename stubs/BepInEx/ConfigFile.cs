// Stand-in for the BepInEx loader's config API: a ConfigFile that really reads its .cfg file when
// created and writes it again whenever an entry is bound or a value is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This constructor accepts any pair of bounds, unlike BepInEx, which throws an
        /// ArgumentException when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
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
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigFile ConfigFile { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => Convert(BoxedValue);
        public void SetSerializedValue(string value)
        {
            // A failed parse is dropped silently here, while BepInEx also logs a warning that
            // names the setting and the rejected text.
            try { BoxedValue = Parse(value, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one, as the loader does */ }
        }

        /// <summary>
        /// Strings are written as they are here, while BepInEx's TOML converter escapes characters
        /// such as backslashes and line breaks in string values.
        /// </summary>
        internal static string Convert(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            return System.Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnValueChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T value)
            => Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file that no entry has been bound to yet (kept and written back).
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any type T binds here, and the section and key are not checked, while BepInEx throws an
        /// ArgumentException for a type its TOML converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries[(section, key)] = entry;
            if (_orphans.TryGetValue((section, key), out var text))
            {
                _orphans.Remove((section, key));
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(id, out var entry)) entry.SetSerializedValue(value);
                else _orphans[id] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = _entries.Keys.Select(k => k.Item1).Concat(_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var e in _entries.Values.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append("## ").AppendLine(e.Description.Description.Replace("\n", "\n## "));
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    sb.Append("# Default value: ").AppendLine(ConfigEntryBase.Convert(e.DefaultValue));
                    if (e.Description?.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.Append(e.Key).Append(" = ").AppendLine(e.GetSerializedValue()).AppendLine();
                }
                foreach (var o in _orphans.Where(o => o.Key.Item1 == section))
                    sb.Append(o.Key.Item2).Append(" = ").AppendLine(o.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>
        /// This only saves, while BepInEx's ConfigFile also raises its own SettingChanged event
        /// whenever any of its entries changes.
        /// </summary>
        internal void OnValueChanged() { if (SaveOnConfigSet) Save(); }
    }
}
