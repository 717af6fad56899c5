// Stand-in for BepInEx's ConfigFile: written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    // Plain text settings file: "[Section]" headers, "Key = Value" lines, "#" comments.
    public class ConfigFile
    {
        private readonly object sync = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; written back so they are not lost.
        private Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();
        private bool reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.Supports(typeof(T)))
            {
                throw new ArgumentException("Setting type " + typeof(T).Name + " is not supported");
            }
            configDescription = configDescription ?? new ConfigDescription(string.Empty);
            if (configDescription.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
            {
                throw new ArgumentException("Acceptable values of " + section + "." + key + " are not of type " + typeof(T).Name);
            }
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (sync)
            {
                if (entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    // A clash of setting types throws InvalidOperationException in this stub,
                    // while BepInEx's Bind casts the stored entry and so throws
                    // InvalidCastException.
                    return existing as ConfigEntry<T>
                        ?? throw new InvalidOperationException(definition + " is already bound as " + existing.SettingType.Name);
                }
                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (unbound.TryGetValue(definition, out string saved))
                {
                    entry.SetSerializedValue(saved, false);
                    unbound.Remove(definition);
                }
                entries.Add(definition, entry);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        // Re-reads the file; entries whose value changed are set, raising SettingChanged (the file is not rewritten).
        public void Reload()
        {
            Dictionary<ConfigDefinition, string> values = Read();
            var changes = new List<KeyValuePair<ConfigEntryBase, string>>();
            lock (sync)
            {
                unbound = new Dictionary<ConfigDefinition, string>();
                foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                {
                    if (entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                    {
                        changes.Add(new KeyValuePair<ConfigEntryBase, string>(entry, pair.Value));
                    }
                    else
                    {
                        unbound[pair.Key] = pair.Value;
                    }
                }
            }
            // No ConfigReloaded event follows a reload in this stub, unlike BepInEx, which raises
            // one once the values are applied.
            reloading = true;
            try
            {
                foreach (KeyValuePair<ConfigEntryBase, string> change in changes)
                {
                    change.Key.SetSerializedValue(change.Value, true);
                }
            }
            finally
            {
                reloading = false;
            }
        }

        public void Save()
        {
            lock (sync)
            {
                // Lines always end in "\n" in this stub, while BepInEx writes the platform's line
                // ends and, when given owner metadata, a header naming the plug-in and its GUID.
                var text = new StringBuilder();
                IEnumerable<ConfigDefinition> all = entries.Keys.Concat(unbound.Keys);
                foreach (IGrouping<string, ConfigDefinition> section in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (ConfigDefinition definition in section.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            WriteComments(text, entry);
                            text.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                        }
                        else
                        {
                            text.Append(definition.Key).Append(" = ").Append(unbound[definition]).Append("\n\n");
                        }
                    }
                }
                string folder = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !reloading)
            {
                Save();
            }
        }

        private static void WriteComments(StringBuilder text, ConfigEntryBase entry)
        {
            string description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
            {
                foreach (string line in description.Replace("\r", string.Empty).Split('\n'))
                {
                    text.Append("## ").Append(line).Append('\n');
                }
            }
            text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(ValueText.ToText(entry.DefaultValue)).Append('\n');
            string acceptable = entry.Description.AcceptableValues?.ToDescriptionString();
            // Flags enums get no extra comment line about combining values in this stub, unlike
            // BepInEx.
            if (acceptable == null && entry.SettingType.IsEnum)
            {
                acceptable = "# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType));
            }
            if (acceptable != null)
            {
                text.Append(acceptable).Append('\n');
            }
        }

        private Dictionary<ConfigDefinition, string> Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath))
            {
                return values;
            }
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    values[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            return values;
        }
    }
}
