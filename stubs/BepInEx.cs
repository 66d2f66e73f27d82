// Stand-in for the BepInEx plugin loader: the plugin attribute, the plugin base class with its logger
// and its settings file BepInEx/config/<GUID>.cfg, read when present.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx's attribute parses it and keeps it as its Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);

        public void LogDebug(object data) => Log("Debug", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine($"[{level}:{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();

        /// <summary>
        /// This ConfigFile only reads the file, and only if it exists; BepInEx's ConfigFile also
        /// writes the file as entries are bound and set.
        /// </summary>
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue(section + "\n" + key, out string value))
            {
                entry.SetSerializedValue(value);
            }
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it for the settings file and
        /// config managers.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_minValue.CompareTo(value) > 0) return _minValue;
            if (_maxValue.CompareTo(value) < 0) return _maxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }

        // Sets the value from its text form, as the settings file or a config manager gives it.
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _configFile;
        private readonly ConfigDescription _description;
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string key, T defaultValue, ConfigDescription description)
        {
            _configFile = configFile;
            _description = description;
            _value = defaultValue;
            Definition = new ConfigDefinition(key);
        }

        public T Value
        {
            get => _value;
            // Only the file's SettingChanged fires here; in BepInEx the entry also raises its own
            // SettingChanged event.
            set
            {
                if (_description.AcceptableValues != null)
                {
                    value = (T)_description.AcceptableValues.Clamp(value);
                }
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _configFile.OnSettingChanged(this);
            }
        }

        /// <summary>
        /// Text that does not convert throws here, whereas BepInEx logs a warning and keeps the old
        /// value.
        /// </summary>
        public override void SetSerializedValue(string value)
        {
            Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
