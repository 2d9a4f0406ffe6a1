// Stand-in of the BepInEx plug-in loader's members that the plug-in calls: the plug-in attribute and
// base class, a config file that is read from and written to a real .cfg file, and a console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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
        /// <summary>BepInEx/config of the server folder; set by the host before plug-ins load.</summary>
        public static string ConfigPath = "";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value writes nothing here; in BepInEx it raises SettingChanged and saves the
        /// file when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }
        public override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sections of "key = value" lines with "## description" above each. Values already in the file
    /// win over the defaults; the file is written anew with every setting bound so far.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding a key again adds a second entry and writes it twice, while BepInEx returns the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { Console.WriteLine($"[Warning:    Config] {section}.{key}: «{text}» не прочитано, взято {defaultValue}"); }
            }
            _entries.Add(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Keys read from the file but not yet bound are dropped when it is rewritten; BepInEx
            // keeps such orphaned entries and also writes type and default-value comments.
            File.WriteAllLines(_path, _entries.GroupBy(e => e.Section).SelectMany(g =>
                new[] { "[" + g.Key + "]", "" }.Concat(g.SelectMany(e => new[] { "## " + e.Description, e.Key + " = " + e.Text, "" }))));
            return entry;
        }
    }
}
