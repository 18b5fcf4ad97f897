/*
 * Stand-in for the loader's configuration files: entries bound by section and key, written to a
 * .cfg text file with their descriptions, defaults and ranges, read back when the file exists, and
 * re-read on Reload (the toolkit's live watcher calls it when the file changes on disk).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly BepInPlugin? _owner;
        // What the file holds, bound or not yet: saving keeps the values of entries bound later.
        private Dictionary<(string, string), string> _values;

        public ConfigFile(string configPath, BepInPlugin? owner = null)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            _values = ReadValues();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            // A key already bound with another type is added again as a second entry here, unlike
            // BepInEx, which throws when it casts the existing entry to the new type.
            if (_entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key) is ConfigEntry<T> bound)
                return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? ConfigDescription.Empty);
            _entries.Add(entry);
            if (_values.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        /// <summary>Reads the file again; every entry whose value changed raises its SettingChanged.</summary>
        public void Reload()
        {
            _values = ReadValues();
            foreach (var entry in _entries)
                if (_values.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner is not null)
                text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            foreach (var section in _entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var entry in section)
                {
                    foreach (var line in entry.Description.Description.Split('\n'))
                        text.Append("## ").Append(line).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ConfigEntryBase.Serialize(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues is { } range)
                        text.Append(range.ToDescriptionString()).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                    _values[(entry.Section, entry.Key)] = entry.GetSerializedValue();
                }
            }
            foreach (var ((section, key), value) in _values)
                if (!_entries.Any(entry => entry.Section == section && entry.Key == key))
                    text.Append('[').Append(section).Append("]\n").Append(key).Append(" = ").Append(value).Append("\n\n");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private Dictionary<(string, string), string> ReadValues()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at)
                    values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
            return values;
        }
    }

    public sealed class ConfigDescription
    {
        internal static readonly ConfigDescription Empty = new("");

        /// <summary>
        /// The tags are dropped here, unlike BepInEx, which keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted here, unlike BepInEx, which throws
        /// an ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object? defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object? DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object? BoxedValue { get; set; }

        public event EventHandler? SettingChanged;

        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>Text that does not read as the setting's type leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value); }
            catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
            {
                Logging.Logger.CreateLogSource("Config").LogWarning($"{Section}.{Key}: \"{value}\" is not a {SettingType.Name}, kept {GetSerializedValue()}");
            }
        }

        internal static string Serialize(object? value)
            => value is null ? "" : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value) ?? "";
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
            => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                var clamped = Description.AcceptableValues is { } range && value is not null ? (T)range.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                // A change raises only the entry's SettingChanged and does not write the file
                // here, unlike BepInEx, which also raises the file's SettingChanged and saves when
                // SaveOnConfigSet is on, as it is by default.
                OnSettingChanged();
            }
        }

        public override object? BoxedValue
        {
            get => Value;
            set => Value = (T)value!;
        }
    }
}
