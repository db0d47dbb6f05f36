// Stand-in for the mod loader (BepInEx): plug-in base and attributes, logging, the config file
// and the chainloader that loads plug-ins and lists them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Defaults to a config folder under the current directory and can be reassigned from
        /// outside. In BepInEx this folder lies inside BepInEx's own folder and has no public
        /// setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    /// <summary>Gets its Logger and its Config (&lt;config folder&gt;/&lt;GUID&gt;.cfg) before its Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loads the plug-ins in order, each on its own GameObject; one whose hard dependency is missing is skipped.</summary>
        public static void Load(params Type[] pluginTypes)
        {
            // Plug-ins load strictly in the order given, so a hard dependency must come earlier in
            // the list, and each plug-in gets its own GameObject. The BepInEx chainloader sorts
            // plug-ins by their dependencies itself and adds them all to one manager GameObject.
            foreach (Type type in pluginTypes)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                string missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has a missing dependency: {missing}");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                var go = new GameObject(meta.Name);
                info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged in this process, in order.</summary>
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that minValue is below maxValue here; BepInEx throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string Describe() => string.Format(CultureInfo.InvariantCulture, "From {0} to {1}", MinValue, MaxValue);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void SetSerialized(string text)
        {
            try { BoxedValue = Convert.ChangeType(text.Trim(), DefaultValue.GetType(), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;

        /// <summary>Clamped to its range; a new value raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T clamped = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(clamped, _value)) return;
                _value = clamped;
                File?.OnChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Init(T value) => _value = value;
    }

    /// <summary>[Section] headers then "Key = value" lines, with each setting's description as comments.</summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // saveOnInit is ignored, so a missing file is first written by the first Bind. BepInEx
            // saves at once when saveOnInit is true and the file does not exist.
            Read();
        }

        public ConfigEntryBase[] Entries => _entries.ToArray();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Init(defaultValue);
            if (_fromFile.TryGetValue((section, key), out string text)) entry.SetSerialized(text);
            entry.File = this;
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again; each entry takes the value found there.</summary>
        public void Reload()
        {
            Read();
            foreach (ConfigEntryBase e in _entries)
                if (_fromFile.TryGetValue((e.Section, e.Key), out string text)) e.SetSerialized(text);
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        void Read()
        {
            _fromFile.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    _fromFile[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (ConfigEntryBase e in group)
                {
                    w.WriteLine($"## {e.Description?.Description}");
                    w.WriteLine($"# Setting type: {e.DefaultValue.GetType().Name}");
                    w.WriteLine($"# Default value: {Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)}");
                    if (e.Description?.AcceptableValues != null) w.WriteLine($"# Acceptable value range: {e.Description.AcceptableValues.Describe()}");
                    w.WriteLine($"{e.Key} = {e.Serialized}");
                    w.WriteLine();
                }
            }
        }
    }
}
