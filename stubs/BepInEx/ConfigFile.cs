// Stand-in for BepInEx's ConfigFile so the plug-in runs outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A BepInEx .cfg file: "[Section]" headers, "## description" and "# ..." comment lines and
    /// "Key = Value" lines. Values in the file are read when the file is opened and used by Bind;
    /// the file is rewritten whenever an entry is added or its value changes.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept so a save does not drop them.
        private readonly Dictionary<(string section, string key), string> orphans = new Dictionary<(string, string), string>();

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

        /// <summary>Returns the entry, taking its value from the file when the file has one.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            foreach (var existing in entries)
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (orphans.TryGetValue((section, key), out var text))
            {
                orphans.Remove((section, key));
                entry.SetSerialized(text);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every entry (and unclaimed values read from the file) in .cfg form.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
                text.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n').Append('\n');
            }
            var sections = entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description))
                        foreach (var line in entry.Description.Split('\n')) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(entry.DefaultText).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
                }
                foreach (var orphan in orphans.Where(o => o.Key.section == section))
                    text.Append(orphan.Key.key).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal static string ToText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
