// Stand-in for the mod loader's configuration (BepInEx 5's API), which no registry serves: a ConfigFile
// that really reads and writes the plug-in's .cfg file, its entries and their acceptable values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        // The value itself when acceptable, the nearest acceptable one, or null for none.
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        /// <summary>
        /// An unlisted value gives null here, so the entry falls back to its default value, whereas
        /// the BepInEx list returns its first acceptable value instead.
        /// </summary>
        internal override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : null;
        internal override string Describe() => "Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        internal override string Describe() => $"Acceptable value range: From {min} to {max}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract string GetSerializedValue();
        // Sets the value from its text, as the .cfg file or a config manager gives it.
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        internal T value;
        public T DefaultValue { get; internal set; }
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                object accepted = Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
                T next = accepted == null ? DefaultValue : (T)accepted;
                if (EqualityComparer<T>.Default.Equals(this.value, next)) return;
                this.value = next;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string GetSerializedValue() => Convert.ToString(value, CultureInfo.InvariantCulture);

        public override void SetSerializedValue(string text)
        {
            // Text that does not parse resets the entry to its default here, and only
            // FormatException is caught, whereas BepInEx logs a warning and keeps the current
            // value.
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { Value = DefaultValue; }
        }
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values the file holds for keys not bound yet.
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (System.IO.File.Exists(path))
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && equals > 0)
                        OrphanedEntries[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T> { File = this, Definition = definition, Description = configDescription ?? new ConfigDescription(""), DefaultValue = defaultValue, value = defaultValue };
            entries[definition] = entry;
            if (OrphanedEntries.Remove(definition, out string saved)) entry.SetSerializedValue(saved);
            Save();
            return entry;
        }

        /// <summary>
        /// The file written here lacks the setting type and default value comment lines that
        /// BepInEx writes above each entry.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using StreamWriter writer = new StreamWriter(path);
            var all = entries.Values.Select(e => (e.Definition, e.GetSerializedValue(), e.Description))
                .Concat(OrphanedEntries.Select(o => (o.Key, o.Value, (ConfigDescription)null)));
            foreach (var group in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key))
            {
                writer.WriteLine("[" + group.Key + "]");
                foreach (var (definition, value, description) in group)
                {
                    writer.WriteLine();
                    if (!string.IsNullOrEmpty(description?.Description)) writer.WriteLine("## " + description.Description);
                    if (description?.AcceptableValues != null) writer.WriteLine("# " + description.AcceptableValues.Describe());
                    writer.WriteLine(definition.Key + " = " + value);
                }
                writer.WriteLine();
            }
        }
    }
}
