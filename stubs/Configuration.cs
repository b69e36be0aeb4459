/*
 * Stand-in for BepInEx's config file: writes and reads a real "[Section] / Key = Value" file, clamps
 * ranged values and raises SettingChanged when a value changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
    // "Section/Key" to its text, as last read; writing keeps the keys not yet bound.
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

    // Takes the file's value when it has one, then writes the file.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        string name = section + "/" + key;
        var entry = new ConfigEntry<T>(defaultValue, description.AcceptableValues);
        entries[name] = entry;
        if (values.TryGetValue(name, out string text)) entry.SetText(text);
        values[name] = entry.Text;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllLines(ConfigFilePath, values.GroupBy(v => v.Key.Split('/')[0])
            .SelectMany(g => g.Select(v => v.Key.Split('/')[1] + " = " + v.Value).Prepend("[" + g.Key + "]")));
        return entry;
    }

    public void Reload()
    {
        values = Read();
        foreach (var pair in entries)
            if (values.TryGetValue(pair.Key, out string text)) pair.Value.SetText(text);
    }

    Dictionary<string, string> Read()
    {
        var read = new Dictionary<string, string>();
        string section = "";
        foreach (var raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0])
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (eq > 0 && !line.StartsWith("#")) read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        return read;
    }
}

public abstract class ConfigEntryBase
{
    internal abstract string Text { get; }
    internal abstract void SetText(string text);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    readonly AcceptableValueBase range;
    T value;
    public event EventHandler SettingChanged;

    internal ConfigEntry(T defaultValue, AcceptableValueBase range)
    {
        this.range = range;
        Value = defaultValue;
    }

    // Clamped to the acceptable range; a change raises SettingChanged.
    public T Value
    {
        get { return value; }
        set
        {
            var v = range == null ? value : (T)range.Clamp(value);
            if (Equals(v, this.value)) return;
            this.value = v;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal override string Text { get { return Convert.ToString(value, CultureInfo.InvariantCulture); } }

    // A value that does not parse leaves the old one.
    internal override void SetText(string text)
    {
        try { Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
        catch (Exception) { }
    }
}

public sealed class ConfigDescription
{
    public readonly AcceptableValueBase AcceptableValues;

    /// <summary>
    /// The description text is dropped here, so the file this stub writes has only sections and key
    /// = value lines, while BepInEx writes each description as a comment above its setting.
    /// </summary>
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        AcceptableValues = acceptableValues;
    }
}

public abstract class AcceptableValueBase
{
    internal Func<object, object> Clamp;
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        Clamp = v => ((T)v).CompareTo(minValue) < 0 ? minValue : ((T)v).CompareTo(maxValue) > 0 ? maxValue : v;
    }
}
