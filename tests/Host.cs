/*
 * What the loader and the game do around each test: a fresh config folder, the plug-in loaded, a
 * session and a local player; frames run by hand and the log caught.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using NumberRow;
using UnityEngine;
using Object = UnityEngine.Object;

// Harmony patches and the add-on's statics are global.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public abstract class Host : IDisposable
{
    protected readonly StringWriter log = new StringWriter();
    protected Plugin plugin;
    protected GameObject session;
    protected Player me;

    protected void Start(string cfg = "")
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), cfg);
        Console.SetOut(log);
        plugin = new GameObject().AddComponent<Plugin>();
        Session(0);
        Spawn();
    }

    protected void Session(long server)
    {
        Object.Destroy(session);
        ZNet.m_serverUid = server;
        session = new GameObject();
        session.AddComponent<ZNet>();
        if (me) me.OnSpawned();
    }

    protected Player Spawn()
    {
        me = new GameObject().AddComponent<Player>();
        me.OnSpawned();
        return me;
    }

    protected void Edit(string cfg)
    {
        File.WriteAllText(plugin.Config.ConfigFilePath, cfg);
        plugin.Config.Reload();
        Frame();
    }

    protected ItemDrop.ItemData Put(int x, int y)
    {
        var item = new ItemDrop.ItemData { m_gridPos = new Vector2i(x, y) };
        me.GetInventory().m_inventory.Add(item);
        return item;
    }

    protected void Frame(KeyCode key = KeyCode.None)
    {
        ZInput.m_keysDown.Add(key);
        MonoBehaviour.UpdateAll();
        ZInput.m_keysDown.Clear();
    }

    /// <summary>The last routed call: target, method, text.</summary>
    protected static (long, string, string) Sent()
    {
        var call = ZRoutedRpc.instance.m_outbox.Last();
        return (call.target, call.method, string.Join("", call.args));
    }

    public void Dispose()
    {
        if (!plugin) return;
        Object.Destroy(plugin.gameObject);
        Object.Destroy(session);
        Player.m_localPlayer = null;
        Player.m_menuOpen = ZInput.m_gamepadActive = false;
        ItemDrop.s_instances.Clear();
    }
}
