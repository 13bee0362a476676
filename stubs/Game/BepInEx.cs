// Stand-in for BepInEx 6 (IL2CPP): Paths from the game folder, BasePlugin, ConfigFile/ConfigEntry persisted to config/<GUID>.cfg, ManualLogSource.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Stand-in only: the game folder the host was given; creates the BepInEx folders.</summary>
        public static void SetGameRoot(string dir)
        {
            GameRootPath = Path.GetFullPath(dir);
            foreach (var d in new[] { PluginPath, CachePath, ConfigPath }) Directory.CreateDirectory(d);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private static readonly object Gate = new object();
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void LogInfo(object msg) => Write("Info   ", msg);
        public void LogWarning(object msg) => Write("Warning", msg);

        /// <summary>Stdout and BepInEx/LogOutput.log, as BepInEx's console and disk listeners.</summary>
        private void Write(string level, object msg)
        {
            string line = $"[{level}:{SourceName}] {msg}";
            lock (Gate)
            {
                Console.WriteLine(line);
                try { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine); }
                catch { }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;

        internal static string Write(object v) => v switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };

        internal static bool TryRead(Type t, string s, out object v)
        {
            v = null;
            s = s.Trim();
            try
            {
                if (t.IsEnum) { v = Enum.Parse(t, s, true); return true; }
                if (t == typeof(bool)) { if (bool.TryParse(s, out bool b)) v = b; return v != null; }
                v = Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                if (File != null && File.SaveOnConfigSet) File.Save();
            }
        }
        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (System.IO.File.Exists(path)) Read();
            if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path: ConfigFilePath, Encoding.UTF8))
            {
                string l = raw.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { section = l.Substring(1, l.Length - 2); continue; }
                int eq = l.IndexOf('=');
                if (eq > 0) _saved[section + "\n" + l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in _entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.BoxedValue = _saved.TryGetValue(section + "\n" + key, out string s) && ConfigEntryBase.TryRead(typeof(T), s, out object v)
                ? v : defaultValue;
            entry.File = this;
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every bound entry, grouped by section, each under its description.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in _entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string sec in sections)
            {
                sb.Append('[').Append(sec).Append("]\n\n");
                foreach (var e in _entries)
                {
                    if (e.Section != sec) continue;
                    foreach (string dl in (e.Description ?? "").Split('\n')) sb.Append("## ").Append(dl).Append('\n');
                    sb.Append("# Setting type: ").Append(e.BoxedValue?.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Write(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Write(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        private ConfigFile _config;
        private ManualLogSource _log;
        private BepInPlugin Meta => GetType().GetCustomAttribute<BepInPlugin>();

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Meta.GUID + ".cfg"), false);
        public ManualLogSource Log => _log ??= new ManualLogSource(Meta.Name);

        public abstract void Load();
    }
}
