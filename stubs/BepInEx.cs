// Stand-in for the BepInEx loader: the plug-in attribute, and the plug-in base with its config and log.
using System;
using System.IO;
using BepInEx.Configuration;

namespace BepInEx;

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
    // Where the loader keeps config files: BepInEx/config in the game folder.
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

public sealed class ManualLogSource
{
    readonly string source;

    public ManualLogSource(string source) { this.source = source; }

    public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
}
