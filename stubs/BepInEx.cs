// Stand-in for the BepInEx mod loader's API, which no registry serves: only the members the plugin calls,
// written from its callers. Settings go to BepInEx/config/<GUID>.cfg below the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes this object and never writes the file, unlike BepInEx's
        /// own ConfigEntry, which saves its config file when a value is set.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<string> _lines;

        public ConfigFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        // Returns the value the file holds under [section] key; an entry it lacks is written there first,
        // with its description and default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            foreach (string line in _lines)
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("[")) current = l.Trim('[', ']');
                else if (current == section && eq > 0 && !l.StartsWith("#") && l.Substring(0, eq).Trim() == key)
                    return new ConfigEntry<T>
                    {
                        Value = (T)Convert.ChangeType(l.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture)
                    };
            }
            int at = _lines.IndexOf("[" + section + "]");
            if (at < 0)
            {
                _lines.Add("[" + section + "]");
                _lines.Add("");
                at = _lines.Count;
            }
            else
                while (++at < _lines.Count && !_lines[at].StartsWith("[")) { }
            string text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            _lines.InsertRange(at, new[] { "## " + description, "# Default value: " + text, key + " = " + text, "" });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Logging
{
    // Writes each line, with its level and the plugin's name, to the console.
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) { _name = name; }

        public void LogInfo(object data) { Console.WriteLine("[Info] " + _name + ": " + data); }

        public void LogWarning(object data) { Console.WriteLine("[Warning] " + _name + ": " + data); }
    }
}
