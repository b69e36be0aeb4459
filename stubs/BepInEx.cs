/*
 * Stand-in for the BepInEx loader: the plug-in attribute, the plug-in base with its config file and
 * log, and a config file that writes and reads a real "[Section] / Key = Value" file, clamps ranged
 * values and raises SettingChanged when a reload changes a value. Harmony's UnpatchSelf, which only
 * the loader's fork of Harmony has, hands on to Lib.Harmony's UnpatchAll.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths
    {
        /// <summary>Where the loader keeps config files: BepInEx/config in the game folder.</summary>
        public static string ConfigPath = Path.Combine("game", "BepInEx", "config");
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }

    /// <summary>The loader's log: to the console.</summary>
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>The file's values as last read, so writing the bound entries loses none.</summary>
        Dictionary<string, string> values;
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            values = Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Takes the file's value when it has one, then writes the file with every entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(section + "/" + key, defaultValue, description);
            entries.Add(entry);
            if (values.TryGetValue(entry.Path, out string text)) entry.SetText(text);
            Save();
            return entry;
        }

        public void Reload()
        {
            values = Read();
            foreach (var entry in entries)
                if (values.TryGetValue(entry.Path, out string text)) entry.SetText(text);
        }

        /// <summary>"Section/Key" to its text.</summary>
        Dictionary<string, string> Read()
        {
            var read = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return read;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return read;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Path.Split('/')[0]))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) lines.AddRange(new[] { "", "## " + e.Description.Description, e.Path.Split('/')[1] + " = " + e.Text, "" });
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Path;
        public ConfigDescription Description { get; protected set; }
        internal abstract string Text { get; }
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(string path, T defaultValue, ConfigDescription description)
        {
            Path = path;
            Description = description;
            Value = defaultValue;
        }

        /// <summary>Clamped to the acceptable range; a change raises SettingChanged.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                var v = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text { get { return Convert.ToString(value, CultureInfo.InvariantCulture); } }

        /// <summary>A value that does not parse leaves the old one.</summary>
        internal override void SetText(string text)
        {
            try { Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyFork
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
