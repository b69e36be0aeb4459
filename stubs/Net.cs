/*
 * Stand-in for the game's network and input: packages, object data, the session and the routed
 * RPC, with no real network (an outbox of calls sent, Deliver for one arriving), and the keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream stream;

    public ZPackage() { stream = new MemoryStream(); }
    public ZPackage(byte[] data) { stream = new MemoryStream(data); }

    public void Write(int value) { new BinaryWriter(stream).Write(value); }
    public void Write(string value) { new BinaryWriter(stream).Write(value); }
    public int ReadInt() { return new BinaryReader(stream).ReadInt32(); }
    public string ReadString() { return new BinaryReader(stream).ReadString(); }
    public byte[] GetArray() { return stream.ToArray(); }
}

// An object's stored data: the container's items and their revision.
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
    // Set by the host before a session starts: 0 makes it the server, else the server's uid.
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

    // A joining peer's info reaches the server, which takes it in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, long uid)
    {
        if (server) peers.Add(new ZNetPeer { m_rpc = rpc, m_uid = uid });
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    // Calls sent, in order, for the host to hand on: target (0 for all), method, arguments.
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

    // A call arrives from a peer and goes to the handler of its name, if any.
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (functions.TryGetValue(methodName, out var f)) f(sender, parameters);
    }

    public long GetServerPeerID() { return serverUid; }
}

public static class ZInput
{
    // Keys that went down this frame; the host clears them after it.
    public static readonly HashSet<KeyCode> m_keysDown = new HashSet<KeyCode>();
    public static bool m_gamepadActive;

    public static bool GetKeyDown(KeyCode key) { return m_keysDown.Contains(key); }
    public static bool IsGamepadActive() { return m_gamepadActive; }
}
