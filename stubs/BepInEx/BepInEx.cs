// Plain stand-in for BepInEx (the plug-in loader): only the members the add-on uses.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }

        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // As BepInEx does before Awake: a config file named after the GUID and a log source named
        // after the plug-in, both taken from the class's BepInPlugin attribute.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            // The path is the bare file name in this stub, where BepInEx puts the file in its
            // config folder.
            Config = new ConfigFile(meta.GUID + ".cfg", false);
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loaded plug-ins by GUID; the host fills it when it loads a plug-in.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // This stub writes straight to the console, where BepInEx hands each log event to its
            // registered log listeners.
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    // Values live in memory only; nothing is read from or written to disk.
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A second Bind of the same section and key returns the entry of the first.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue((section, key), out object found))
                {
                    var entry = found as ConfigEntry<T>;
                    if (entry == null) throw new InvalidOperationException("Setting [" + section + "] " + key + " is already bound with another type.");
                    return entry;
                }
                var created = new ConfigEntry<T>(defaultValue, configDescription);
                _entries.Add((section, key), created);
                return created;
            }
        }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;
        private readonly AcceptableValueBase _acceptable;

        public T DefaultValue { get; }
        public event EventHandler SettingChanged;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            _acceptable = description?.AcceptableValues;
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        // Setting a value clamps it to the acceptable values and raises SettingChanged when it
        // differs from the current one.
        public T Value
        {
            get { return _value; }
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T v)
        {
            return _acceptable == null ? v : (T)_acceptable.Clamp(v);
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// This stub drops the tags, which BepInEx keeps in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }
}
