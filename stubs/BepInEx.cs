// Stand-in for the plug-in loader (BepInEx): a small working replacement with the plug-in
// attribute, the plug-in base class, the loader's paths, a config file that is read and written,
// and a log. Written from what src/ calls; see README.md.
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
    /// <summary>
    /// Marks a plug-in class with its unique id, name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Where the loaded plug-in came from.
    /// </summary>
    public sealed class PluginInfo
    {
        public PluginInfo(string location)
        {
            Location = location;
        }

        /// <summary>
        /// Path of the plug-in's assembly.
        /// </summary>
        public string Location { get; }
    }

    /// <summary>
    /// The loader's folders. The host sets them before it loads a plug-in.
    /// </summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "plugins");
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }

    /// <summary>
    /// Base of every plug-in: reads the <see cref="BepInPlugin"/> attribute and opens the
    /// plug-in's config file when the loader adds it to a GameObject.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
            Info = new PluginInfo(GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log source. Each call writes one line with its level and source to the console.
    /// </summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of <c>[Section]</c> headers and <c>Key = Value</c> lines. Saved values are
    /// read when the file is opened; a bound entry starts from its saved value, else its default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _savedValues = new();
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly object _lock = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (var rawLine in File.ReadAllLines(configPath))
                {
                    var line = rawLine.Trim();
                    var separator = line.IndexOf('=');
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        section = line[1..^1].Trim();
                    }
                    else if (!line.StartsWith('#') && separator > 0)
                    {
                        _savedValues[(section, line[..separator].Trim())] = line[(separator + 1)..].Trim();
                    }
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            lock (_lock)
            {
                if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing)
                {
                    return existing;
                }

                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
                if (_savedValues.TryGetValue((section, key), out var saved))
                {
                    try
                    {
                        entry.SetSerializedValue(saved);
                    }
                    catch (FormatException)
                    {
                        // A value that does not parse leaves the default in place.
                    }
                }
                _entries.Add(entry);
                return entry;
            }
        }

        /// <summary>
        /// Writes every bound entry, grouped by section, with its description as a comment.
        /// </summary>
        public void Save()
        {
            lock (_lock)
            {
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using var writer = new StreamWriter(ConfigFilePath, false);
                foreach (var section in _entries.GroupBy(e => e.Section))
                {
                    writer.WriteLine($"[{section.Key}]");
                    writer.WriteLine();
                    foreach (var entry in section)
                    {
                        writer.WriteLine($"## {entry.Description.Description}");
                        writer.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                        writer.WriteLine();
                    }
                }
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>
        /// Setting the value clamps it to the entry's acceptable range and writes the file.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                ConfigFile.Save();
            }
        }

        public override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        public override void SetSerializedValue(string value)
            => _value = Clamp((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));

        private T Clamp(T value) => Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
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
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}
