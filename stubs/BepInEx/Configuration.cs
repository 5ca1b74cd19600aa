// Stand-in for BepInEx.Configuration: a plain cfg file of [Section] blocks and "Key = Value"
// lines, read when the file is opened and written again whenever an entry is bound or set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept so a save does not drop them.
        readonly Dictionary<(string section, string key), string> orphans = new Dictionary<(string, string), string>();

        /// <summary>
        /// This constructor is internal in this stub, while BepInEx makes it public so a plug-in
        /// can open extra cfg files of its own.
        /// </summary>
        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            this.owner = owner;
            Reload();
            if (saveOnInit)
                Save();
        }

        public void Reload()
        {
            orphans.Clear();
            if (!File.Exists(ConfigFilePath))
                return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var entry in entries)
            {
                if (orphans.TryGetValue((entry.Section, entry.Key), out var text))
                {
                    entry.SetSerializedValue(text);
                    orphans.Remove((entry.Section, entry.Key));
                }
            }
        }

        /// <summary>
        /// This stub binds any type T without checking it first, while BepInEx throws an
        /// ArgumentException when it has no converter for the type.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (orphans.TryGetValue((section, key), out var text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove((section, key));
            }
            entries.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                sb.AppendLine($"## Plugin GUID: {owner.GUID}");
                sb.AppendLine();
            }
            var sections = entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.AppendLine($"[{section}]");
                sb.AppendLine();
                foreach (var entry in entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(entry.Description))
                        foreach (var line in entry.Description.Split('\n'))
                            sb.AppendLine("## " + line.TrimEnd('\r'));
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    sb.AppendLine($"{entry.Key} = {entry.GetSerializedValue()}");
                    sb.AppendLine();
                }
                foreach (var orphan in orphans.Where(o => o.Key.section == section).OrderBy(o => o.Key.key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"{orphan.Key.key} = {orphan.Value}");
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnEntrySet()
        {
            if (SaveOnConfigSet)
                Save();
        }
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => Serialize(BoxedValue);

        // A value that does not parse keeps the current one.
        public void SetSerializedValue(string text)
        {
            try
            {
                // This stub drops a value that fails to parse without any message, while BepInEx
                // logs a warning that it ignored the setting.
                BoxedValue = Deserialize(text, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
            }
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        static object Deserialize(string text, Type type)
        {
            // This stub returns strings exactly as read, while BepInEx's converter escapes them
            // when writing and unescapes them when reading.
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value))
                    return;
                this.value = value;
                ConfigFile.OnEntrySet();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
