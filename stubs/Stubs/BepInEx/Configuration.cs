// Stand-in for BepInEx.Configuration: a plain .cfg file per plugin GUID ("[Section]" headers, "# " comments,
// "Key = Value" lines), read at construction and written by Save (and on every Value set while SaveOnConfigSet).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped and a null description becomes empty; BepInEx keeps the tags in
        /// Tags and throws ArgumentNullException on a null description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check that minValue is below maxValue here; BepInEx throws ArgumentException when it
        /// is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + MinValue + " to " + MaxValue;
        }
    }

    public sealed partial class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are taken as given; BepInEx rejects ones holding characters such as
        /// newlines, tabs, '=', '[' or ']'.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override bool Equals(object obj) { return obj is ConfigDefinition d && d.Section == Section && d.Key == Key; }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            DefaultValue = defaultValue; Description = description ?? new ConfigDescription(string.Empty);
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }

        public void SetSerializedValue(string value)
        {
            // BepInEx logs a warning when a stored value cannot be parsed, but this stub drops the
            // failure silently.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one, as the loader does */ }
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            // This stub only saves, through ConfigFile; BepInEx also raises SettingChanged on the
            // entry and on the ConfigFile, and this stub never does.
            ConfigFile.OnSettingChanged(sender, this);
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            lock (_entries)
            {
                if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries[def] = entry;
                if (_orphans.TryGetValue(def, out var text))
                {
                    entry.SetSerializedValue(text);
                    _orphans.Remove(def);
                }
            }
            if (SaveOnConfigSet) Save();
            return _entries[def] as ConfigEntry<T>;
        }

        /// <summary>The definitions of every bound entry.</summary>
        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_entries) return _entries.Keys.ToList(); }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_entries) return _entries[key]; }
        }

        public void Reload()
        {
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                lock (_entries)
                {
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[def] = value;
                }
            }
        }

        /// <summary>
        /// Unlike BepInEx, no plugin header or "# Setting type" line is written, sections follow
        /// bind order rather than being sorted, and an empty description still gives a bare "## "
        /// line.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            lock (_entries)
            {
                foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section))
                {
                    sb.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var e in group)
                    {
                        foreach (var d in e.Description.Description.Split('\n'))
                            sb.Append("## ").Append(d).Append('\n');
                        if (e.Description.AcceptableValues != null)
                            sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)).Append('\n');
                        sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                }
                foreach (var o in _orphans)
                    sb.Append('[').Append(o.Key.Section).Append("]\n").Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }
    }

    /// <summary>Converts setting values to and from their .cfg text.</summary>
    public static partial class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).ToString();
            if (type == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object ConvertToValue(string text, Type type)
        {
            // Strings come back exactly as written; BepInEx unescapes backslash sequences in
            // string values.
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public partial struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        /// <summary>
        /// Extra held keys are not checked here; in BepInEx a shortcut does not count as down or
        /// pressed while another modifier key outside it is held.
        /// </summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey); }
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey); }

        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "None";
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = (str ?? string.Empty).Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Enum.TryParse(s.Trim(), true, out KeyCode k) ? k : KeyCode.None).ToArray();
            if (keys.Length == 0) return Empty;
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
