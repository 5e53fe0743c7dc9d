// Stand-in for BepInEx, the mod loader, which can't be had here: the plug-in base and attributes,
// a log that prints one line a message, and a settings file that really reads, writes and reloads
// BepInEx/config/<guid>.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogDebug(object data)
        {
            Log("Debug", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            // Prints straight to the console, whereas BepInEx raises the message as an event for
            // its log listeners, such as the console and the disk log, to write out.
            Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // "Section.Key" to the text the file holds for it, bound or not.
        private Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private bool reloading;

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

        public string ConfigFilePath { get; }

        // Raised when a bound entry's value changes.
        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Binding a key again returns its entry; a new entry takes the file's value when it has one.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var bound = entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key);
            if (bound != null)
            {
                return (ConfigEntry<T>)bound;
            }
            var created = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fileValues.TryGetValue(section + "." + key, out var text))
            {
                Apply(created, text);
            }
            entries.Add(created);
            return created;
        }

        // Rereads the file into the bound entries.
        public void Reload()
        {
            fileValues = new Dictionary<string, string>();
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    fileValues[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            foreach (var entry in entries)
            {
                if (fileValues.TryGetValue(entry.Section + "." + entry.Key, out var text))
                {
                    Apply(entry, text);
                }
            }
        }

        // Writes each bound entry under its section, its description as a comment above it.
        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add(string.Empty);
                foreach (var entry in section)
                {
                    // Only the description goes above a key here, whereas BepInEx also writes the
                    // setting's type, its default value and any acceptable range as comment lines.
                    lines.Add("## " + entry.Description.Description);
                    lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                    lines.Add(string.Empty);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        // Taking a value from the file does not write the file.
        private void Apply(ConfigEntryBase entry, string text)
        {
            reloading = true;
            try
            {
                entry.SetSerializedValue(text);
            }
            finally
            {
                reloading = false;
            }
        }

        // A changed value is written at once, except while the file itself is being reread.
        internal void OnSettingChanged()
        {
            if (!reloading)
            {
                Save();
            }
            // Raised with EventArgs.Empty, whereas BepInEx passes SettingChangedEventArgs that
            // name the changed entry.
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ConfigDescription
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
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            var typed = (T)value;
            return typed.CompareTo(MinValue) < 0 ? MinValue : typed.CompareTo(MaxValue) > 0 ? MaxValue : typed;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);
    }

    // Values are bool, int, float or string, read and written in the invariant culture.
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }

        public T Value
        {
            get { return value; }
            set
            {
                var clamped = Clamp(value);
                if (!EqualityComparer<T>.Default.Equals(this.value, clamped))
                {
                    this.value = clamped;
                    ConfigFile.OnSettingChanged();
                }
            }
        }

        internal override string GetSerializedValue()
        {
            return value is bool flag
                ? (flag ? "true" : "false")
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal override void SetSerializedValue(string text)
        {
            // Convert.ChangeType reads only IConvertible targets, so an enum entry throws here,
            // while BepInEx's own converter reads enums by name.
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        private T Clamp(T candidate)
        {
            var range = Description.AcceptableValues;
            return range == null ? candidate : (T)range.Clamp(candidate);
        }
    }
}
