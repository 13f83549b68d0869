// Stand-in for the BepInEx plug-in loader's assembly, which cannot be had here: the plug-in base
// class and attribute, the log source (prints each message with its level and source), the config
// path, and a config file that really reads and writes its .cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }
        /// <summary>
        /// This stub drops GUID and Version and keeps only Name. BepInEx keeps all three on the
        /// attribute and parses Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }
    }

    /// <summary>
    /// Here ConfigPath is a relative default with a public setter. BepInEx sets it itself, as a
    /// read-only path to the config folder under its own root.
    /// </summary>
    public static class Paths
    {
        /// <summary>The folder of config files (BepInEx/config); the loader sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract object BoxedValue { get; }
        public abstract object DefaultBoxed { get; }
        public abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        public override object BoxedValue => Value;
        public override object DefaultBoxed => DefaultValue;
        public override Type SettingType => typeof(T);
    }

    /// <summary>A .cfg file: sections in brackets, "key = value" lines, '#' comments.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                var section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    var eq = line.IndexOf('=');
                    if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            else if (saveOnInit) Save();
        }

        /// <summary>Binds an entry; a value in the file that is not valid for T throws.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (read.TryGetValue((section, key), out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add(entry);
            return entry;
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            string section = null;
            foreach (var e in entries)
            {
                if (e.Section != section) { section = e.Section; sb.Append('[').Append(section).Append("]\n\n"); }
                sb.Append("## ").Append(e.Description).Append('\n');
                sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultBoxed, CultureInfo.InvariantCulture)).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)).Append("\n\n");
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
