// Stand-in for BepInEx.Configuration.ConfigFile: a plug-in's .cfg text file. Read on creation
// (values of settings not bound yet are kept and applied when bound), written on every real change
// while SaveOnConfigSet is on, and read again by Reload.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;
        private bool reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            var definition = new ConfigDefinition(section, key);
            lock (ioLock)
            {
                if (entries.TryGetValue(definition, out var existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries[definition] = entry;
                // When the stored text differs from the default, BepInEx applies it through the
                // ordinary setter, so there it also raises the file's SettingChanged; this stub
                // holds that event back. Both still save afterwards when SaveOnConfigSet is on.
                if (orphans.TryGetValue(definition, out string text))
                {
                    // The value read from the file is applied without raising SettingChanged: it is
                    // the setting's starting value, not a change.
                    reloading = true;
                    try { entry.SetSerializedValue(text); } finally { reloading = false; }
                    orphans.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again; bound settings take the file's values (raising
        /// SettingChanged where a value differs), the rest are kept for a later Bind.</summary>
        public void Reload()
        {
            var changed = new List<ConfigEntryBase>();
            lock (ioLock)
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    if (section.Length == 0 || key.Length == 0) continue;
                    var definition = new ConfigDefinition(section, key);
                    if (entries.TryGetValue(definition, out var entry))
                    {
                        object before = entry.BoxedValue;
                        reloading = true;
                        try { entry.SetSerializedValue(value); } finally { reloading = false; }
                        if (!Equals(before, entry.BoxedValue)) changed.Add(entry);
                    }
                    else orphans[definition] = value;
                }
            }
            // BepInEx raises each change while it reads and then raises a ConfigReloaded event.
            // This stub raises the gathered changes only after the lock is released and has no
            // ConfigReloaded event.
            foreach (var entry in changed)
                RaiseSettingChanged(entry, entry);
        }

        public void Save()
        {
            lock (ioLock)
            {
                var sb = new StringBuilder();
                if (owner != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine();
                    sb.Append("## Plugin GUID: ").Append(owner.GUID).AppendLine();
                    sb.AppendLine();
                }
                var all = entries.Select(e => (def: e.Key, entry: e.Value, text: (string)null))
                    .Concat(orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append(']').AppendLine().AppendLine();
                    foreach (var item in group)
                    {
                        if (item.entry != null) WriteEntry(sb, item.entry);
                        else sb.Append(item.def.Key).Append(" = ").Append(item.text).AppendLine().AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        private static void WriteEntry(StringBuilder sb, ConfigEntryBase entry)
        {
            string description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
                sb.Append("## ").Append(description.Replace("\n", "\n## ")).AppendLine();
            sb.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).AppendLine();
            if (entry.Description.AcceptableValues != null)
                sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
            else if (entry.SettingType.IsEnum)
            {
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).AppendLine();
                if (entry.SettingType.IsDefined(typeof(FlagsAttribute), false))
                    sb.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)").AppendLine();
            }
            sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine().AppendLine();
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (changedEntry.ConfigFile != this) throw new ArgumentException("The setting belongs to another file");
            // A value read from the file is neither saved back nor reported here; Reload reports
            // its changes once the whole file is read.
            if (reloading) return;
            if (SaveOnConfigSet) Save();
            RaiseSettingChanged(sender, changedEntry);
        }

        private void RaiseSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            var handlers = SettingChanged;
            if (handlers == null) return;
            var args = new SettingChangedEventArgs(changedEntry);
            foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
            {
                try { handler(sender, args); }
                catch (Exception e) { Bootstrap.Chainloader.Log.LogError(e); }
            }
        }
    }
}
