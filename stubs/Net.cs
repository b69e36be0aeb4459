/*
 * Stand-in for the game's network and input layer: packages, object data, the session (ZNet) with
 * its peers, the routed RPC and the keys. There is no real network: ZRoutedRpc keeps handlers by
 * name, puts each invoked call in an outbox that the host side hands on, and delivers an incoming
 * call to its handler. ZInput holds the keys and gamepad state that the host sets for a frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int value) { writer.Write(value); }
    public void Write(string value) { writer.Write(value); }
    public int ReadInt() { return reader.ReadInt32(); }
    public string ReadString() { return reader.ReadString(); }
    public byte[] GetArray() { return stream.ToArray(); }
}

/// <summary>An object's stored data: the container's items and their revision.</summary>
public class ZDO
{
    public int DataRevision;
    public byte[] m_items = new byte[0];
}

public class ZNetView : MonoBehaviour
{
    readonly ZDO zdo = new ZDO();

    public ZDO GetZDO() { return zdo; }
}

public class ZRpc { }

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Set by the host before a session starts: 0 makes it the server, else the server's uid.</summary>
    public static long m_serverUid;
    bool server;
    readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        server = m_serverUid == 0;
        ZRoutedRpc.instance = new ZRoutedRpc(m_serverUid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() { return server; }

    public ZNetPeer GetPeer(ZRpc rpc) { return peers.Find(p => p.m_rpc == rpc); }

    /// <summary>A joining peer's info reaches the server, which takes it in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, long uid)
    {
        if (server) peers.Add(new ZNetPeer { m_rpc = rpc, m_uid = uid });
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>Calls sent, in order, for the host to hand on: target (0 for all), method, arguments.</summary>
    public readonly List<(long target, string method, object[] args)> m_outbox = new List<(long, string, object[])>();
    readonly Dictionary<string, Action<long, object[]>> functions = new Dictionary<string, Action<long, object[]>>();
    readonly long serverUid;

    public ZRoutedRpc(long serverUid) { this.serverUid = serverUid; }

    public void Register(string name, Action<long> f) { functions[name] = (sender, args) => f(sender); }

    public void Register<T>(string name, Action<long, T> f) { functions[name] = (sender, args) => f(sender, (T)args[0]); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_outbox.Add((targetPeerID, methodName, parameters));
    }

    /// <summary>A call arrives from a peer and goes to the handler of its name, if any.</summary>
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (functions.TryGetValue(methodName, out var f)) f(sender, parameters);
    }

    public long GetServerPeerID() { return serverUid; }
}

public static class ZInput
{
    /// <summary>Keys that went down this frame; the host clears them after it.</summary>
    public static readonly HashSet<KeyCode> m_keysDown = new HashSet<KeyCode>();
    public static bool m_gamepadActive;

    public static bool GetKeyDown(KeyCode key) { return m_keysDown.Contains(key); }
    public static bool IsGamepadActive() { return m_gamepadActive; }
}
