// Stand-in for the BepInEx mod loader's settings file (ConfigFile, ConfigEntry): "[Section]" and
// "Key = Value" lines with "#" comments, values read and written invariantly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        // Values as the file holds them, kept so that Save writes back entries not bound this run.
        private readonly Dictionary<(string Section, string Key), string> _read = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _bound = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0) _read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// BepInEx by default saves the file after each new binding and each change of a value, but
        /// this stub writes only when Save is called. A value that cannot be converted throws here,
        /// whereas BepInEx logs it and keeps the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_bound.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(description, defaultValue);
            if (_read.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _bound[(section, key)] = entry;
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            var keys = _bound.Keys.Concat(_read.Keys.Where(k => !_bound.ContainsKey(k))).ToList();
            foreach (string section in keys.Select(k => k.Section).Distinct())
            {
                lines.Add($"[{section}]");
                lines.Add(string.Empty);
                foreach (var key in keys.Where(k => k.Section == section))
                {
                    if (_bound.TryGetValue(key, out ConfigEntryBase entry))
                    {
                        lines.Add($"# {entry.Description}");
                        lines.Add($"{key.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                    }
                    else
                    {
                        lines.Add($"{key.Key} = {_read[key]}");
                    }
                    lines.Add(string.Empty);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Description;
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string description, T value)
        {
            Description = description;
            Value = value;
        }

        public T Value { get; set; }

        internal override object BoxedValue => Value;
    }
}
