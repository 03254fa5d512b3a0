// Stand-in for BepInEx.Configuration (loader): a config file of section/key entries, saved as plain text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object? obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object? defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object? DefaultValue { get; }
        public abstract object? BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture) ?? "";
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = defaultValue; }

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed(this);
            }
        }
        public override object? BoxedValue { get => _value; set => Value = (T)value!; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        readonly Dictionary<ConfigDefinition, string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs>? SettingChanged;
        internal void Changed(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;
        public int Count => _entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out var saved))
            {
                bool keep = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(saved);
                SaveOnConfigSet = keep;
            }
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            if (_entries.TryGetValue(new ConfigDefinition(section, key), out var e) && e is ConfigEntry<T> t) { entry = t; return true; }
            entry = null!;
            return false;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line[..eq].Trim());
                var value = line[(eq + 1)..].Trim();
                if (_entries.TryGetValue(def, out var e))
                {
                    bool keep = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    e.SetSerializedValue(value);
                    SaveOnConfigSet = keep;
                }
                else _orphans[def] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var bySection = new SortedDictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
            foreach (var e in _entries.Values)
            {
                if (!bySection.TryGetValue(e.Definition.Section, out var list)) bySection[e.Definition.Section] = list = new();
                list.Add(e);
            }
            foreach (var (section, list) in bySection)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var e in list)
                {
                    if (e.Description.Description.Length > 0) text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    text.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
