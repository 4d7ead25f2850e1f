// Stand-in for BepInEx's configuration: a ConfigFile that reads and writes BepInEx/config/<GUID>.cfg by sections and keys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;

        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; }

        internal abstract void Read(string text);

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        public T Value
        {
            get => value;
            set
            {
                // Unlike BepInEx, which skips an unchanged value, clamps to acceptable values and
                // raises SettingChanged, this stub stores and saves on every set and has no change
                // event.
                this.value = value;
                // As with BepInEx's default SaveOnConfigSet, setting a value writes the file.
                file.Save();
            }
        }

        public override object BoxedValue => value;

        internal override void Read(string text)
        {
            try { value = (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { value = (T)DefaultValue; }
        }

        internal void Init(T def) => value = def;
    }

    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, kept for keys that are not bound yet.
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (File.Exists(path)) Reload();
        }

        void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key bound again with another type is added here as a second entry, while BepInEx
            // fails with an exception.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Init(defaultValue);
            if (stored.TryGetValue((section, key), out var text)) entry.Read(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in entries.Select(e => e.Section).Concat(stored.Keys.Select(k => k.Item1)).Distinct())
            {
                sb.Append($"\n[{section}]\n");
                foreach (var e in entries.Where(e => e.Section == section))
                    sb.Append($"\n# {e.Description}\n{e.Key} = {ConfigEntryBase.Write(e.BoxedValue)}\n");
                // Values under keys that nobody has bound stay in the file.
                foreach (var k in stored.Keys.Where(k => k.Item1 == section && !entries.Any(e => e.Section == section && e.Key == k.Item2)))
                    sb.Append($"\n{k.Item2} = {stored[k]}\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
