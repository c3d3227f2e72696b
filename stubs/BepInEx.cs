// Stand-in for the BepInEx loader's classes that SmolCraft uses: the plug-in attribute and base
// class, Paths, the log source, and the .cfg settings file. The file is text a user can edit:
// [Section] headers, "Key = value" lines, descriptions as # comments. Values in the file that
// nothing has bound are kept and written back; setting a value saves the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here. The BepInEx attribute parses it into a Version
        /// property, which this stub does not have.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx/config folder; the host sets it before it loads a plug-in.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to the console with the level and the source's name.</summary>
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Messages go straight to the console here, padded to fixed widths. The BepInEx log source
        /// hands them to the loader's log listeners instead.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_source,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are ignored and not kept here, unlike BepInEx, whose ConfigDescription exposes
        /// them as Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value) =>
            _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;

        public override string ToDescriptionString() =>
            FormattableString.Invariant($"# Acceptable value range: From {_min} to {_max}");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        internal abstract string DefaultText { get; }
        internal abstract string Text { get; set; }

        protected static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description)
        {
            _file = file;
            _value = _default = Clamp(defaultValue);
        }

        /// <summary>Fires when Value is set to something new, before the file is saved.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Every change saves the file here. BepInEx saves on a set only while the file's
                // SaveOnConfigSet is true, which it is by default.
                _file.Save();
            }
        }

        internal override string DefaultText => Write(_default);

        internal override string Text
        {
            get => Write(_value);
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        private T Clamp(T value) =>
            Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        /// <summary>The entry already bound under section and key, or a new one that takes the file's value.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_unbound.Remove(definition, out var text)) entry.Text = text;
            Save();
            return entry;
        }

        /// <summary>Drops a bound entry; the next Save leaves it out of the file.</summary>
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        /// <summary>Reads the file again and sets the bound entries from it.</summary>
        public void Reload()
        {
            var read = new Dictionary<ConfigDefinition, string>();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            _unbound.Clear();
            foreach (var pair in read.Where(p => !_entries.ContainsKey(p.Key))) _unbound.Add(pair.Key, pair.Value);
            // Setting a value saves the file, so the whole file is read before any entry is set.
            foreach (var pair in read.Where(p => _entries.ContainsKey(p.Key))) _entries[pair.Key].Text = pair.Value;
        }

        public void Save()
        {
            // Unlike BepInEx's own Save, this writes no plug-in header and no "# Setting type:"
            // line for each entry. The tests therefore see only the description, default, range
            // and value lines.
            var lines = new List<string>();
            var keys = _entries.Keys.Concat(_unbound.Keys)
                .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
            foreach (var section in keys.GroupBy(d => d.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var definition in section)
                {
                    lines.Add("");
                    if (!_entries.TryGetValue(definition, out var entry))
                    {
                        lines.Add(definition.Key + " = " + _unbound[definition]);
                        continue;
                    }
                    if (entry.Description != null) lines.Add("## " + entry.Description.Description);
                    lines.Add("# Default value: " + entry.DefaultText);
                    if (entry.Description?.AcceptableValues != null)
                        lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(definition.Key + " = " + entry.Text);
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
