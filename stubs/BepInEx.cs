// Stand-in for BepInEx: plugin attributes, BaseUnityPlugin with its Config and Logger, a ConfigFile that
// writes and reads a real .cfg file, and a ManualLogSource that prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// This stub keeps neither the GUID nor the flags. BepInEx stores them as DependencyGUID
        /// and Flags and checks dependencies before loading a plug-in.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths { public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"); }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap { public static class Chainloader { public static readonly Dictionary<string, object> PluginInfos = new(); } }

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public static event Action<string> Written;
        /// <summary>
        /// Lines go straight to standard output and the Written event, whereas BepInEx hands log
        /// events to its registered listeners.
        /// </summary>
        private void Log(string level, object data) { string line = $"[{level,-7}:{SourceName,10}] {data}"; Console.WriteLine(line); Written?.Invoke(line); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogMessage(object data) => Log("Message", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); public abstract string ToDescriptionString(); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object v) => MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in the Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key; public ConfigDescription Description; public object DefaultValue; public Type SettingType;
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;
        internal static string Write(object v) => Convert.ToString(v, CultureInfo.InvariantCulture) switch { "True" => "true", "False" => "false", var s => s };
        internal static object Read(string s, Type t) => t == typeof(string) ? s : t == typeof(bool) ? bool.Parse(s) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                object v = Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, v)) return;
                _value = (T)v; File?.Save(); SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _stored = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (System.IO.File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }
        public void Reload()
        {
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                { int i = line.IndexOf('='); _stored[(section, line[..i].Trim())] = line[(i + 1)..].Trim(); }
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, SettingType = typeof(T) };
            T value = defaultValue;
            if (_stored.TryGetValue((section, key), out string s)) { try { value = (T)ConfigEntryBase.Read(s, typeof(T)); } catch (FormatException) { } }
            entry.Value = value;
            entry.File = this;
            _entries.Add(entry);
            Save();
            return entry;
        }
        public void Save()
        {
            if (!SaveOnConfigSet) return;
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}").AppendLine($"# Default value: {ConfigEntryBase.Write(e.DefaultValue)}");
                    if (e.Description?.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine($"{e.Key} = {ConfigEntryBase.Write(e.BoxedValue)}").AppendLine();
                }
            }
            foreach (var kv in _stored.Where(kv => !_entries.Any(e => e.Section == kv.Key.Item1 && e.Key == kv.Key.Item2)))
                sb.AppendLine($"[{kv.Key.Item1}]").AppendLine($"{kv.Key.Item2} = {kv.Value}").AppendLine();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
