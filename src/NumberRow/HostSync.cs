/*
 * Makes a multiplayer session use the host's enabled flag and column count, falling back to the
 * player's own settings otherwise. The host sends "on|columns" over a routed RPC to each peer that
 * joins and to all peers when its setting changes. A client also asks once when its player spawns,
 * in case it missed the push. Received values live in static fields that are cleared on ZNet.Awake
 * and ZNet.OnDestroy. Has only turns true for a client that parsed a valid message, so the host
 * and solo play always use local values.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace NumberRow
{
    /// <summary>What the host has set, arrived over RPC, lives only in this client's memory.</summary>
    internal static class HostSync
    {
        const string Push = "NumberRow_Config";
        const string Ask = "NumberRow_Ask";

        /// <summary>When the host runs without the mod, the player's own settings count.</summary>
        internal static bool Has { get { return received && ZNet.instance && !ZNet.instance.IsServer(); } }
        internal static bool On { get { return Has ? hostOn : LocalOn(); } }
        internal static int Columns { get { return Has ? hostColumns : LocalColumns(); } }
        /// <summary>
        /// Defaults until Plugin.Awake replaces them with the config entries.
        /// </summary>
        internal static Func<bool> LocalOn = () => true;
        internal static Func<int> LocalColumns = () => 12;
        internal static Action<string> Log = _ => { };

        static bool received, hostOn;
        static int hostColumns;
        /// <summary>
        /// Server peer id that was last asked, so each server is asked at most once per session.
        /// </summary>
        static long asked;

        /// <remarks>
        ///     "1|12". A value the reader does not understand is treated as nothing: by protocol
        ///     the host sends it at login and on every change, so the next message will fit.
        /// </remarks>
        internal static string Write(bool on, int columns)
        {
            // Clamping keeps the host from sending anything Read would reject. For example,
            // Write(true, 15) gives "1|12".
            return (on ? "1" : "0") + "|" + Mathf.Clamp(columns, 8, 12);
        }

        internal static bool Read(string text, out bool on, out int columns)
        {
            on = false;
            columns = 8;
            var parts = (text ?? "").Split('|');
            // Exactly two parts, a first part of "0" or "1", and a count from 8 to 12. "1|10"
            // gives on with 10 columns, while "1|13" or "2|10" returns false with the defaults off
            // and 8.
            if (parts.Length != 2 || (parts[0] != "0" && parts[0] != "1") || !int.TryParse(parts[1], out int count) || count < 8 || count > 12)
                return false;
            on = parts[0] == "1";
            columns = count;
            return true;
        }

        internal static void Register()
        {
            // Each new ZNet starts with nothing received, so an earlier host's values do not carry
            // over.
            received = false;
            asked = 0;
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.Register<string>(Push, Receive);
            rpc.Register(Ask, Asked);
        }

        static void Receive(long sender, string text)
        {
            // Messages are accepted only from the current server peer, and the host ignores its
            // own broadcast.
            if (!ZNet.instance || ZNet.instance.IsServer() || ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            if (!Read(text, out bool on, out int count))
            {
                Log("Number Row: the host's settings were not understood: " + text);
                return;
            }
            // Logs on the first message and on real changes only, since the host may repeat the
            // same values.
            bool changed = !received || on != hostOn || count != hostColumns;
            received = true;
            hostOn = on;
            hostColumns = count;
            if (changed) Log("Number Row: the host sets " + (on ? count + " columns" : "8 columns (off)") + " for everyone; your own setting waits until you play alone.");
        }

        static void Asked(long sender)
        {
            // Only the host answers, and it replies to the asking peer alone.
            if (ZNet.instance && ZNet.instance.IsServer()) Send(sender);
        }

        /// <remarks>Target 0 reaches every peer of the session.</remarks>
        internal static void Send(long target)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            // Sends the host's own local settings, which are what its players should use.
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Push, Write(LocalOn(), LocalColumns()));
        }

        internal static void Changed()
        {
            Send(0);
        }

        internal static void AskOnce()
        {
            if (received || !ZNet.instance || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            long server = ZRoutedRpc.instance.GetServerPeerID();
            // A server id of zero means the server is not yet known, so the request waits for a
            // later spawn.
            if (server == 0 || server == asked) return;
            asked = server;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, Ask);
        }

        internal static void Forget()
        {
            received = false;
            asked = 0;
        }
    }

    [HarmonyPatch]
    internal static class HostSyncHooks
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        static void Session()
        {
            HostSync.Register();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        static void Left()
        {
            HostSync.Forget();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        static void Joined(ZNet __instance, ZRpc rpc)
        {
            // Runs after the game has handled a peer's info on the server, giving each joining
            // client the values right away.
            if (!__instance.IsServer()) return;
            var peer = __instance.GetPeer(rpc);
            // A zero uid would turn the targeted send into a broadcast, so it is skipped.
            if (peer != null && peer.m_uid != 0) HostSync.Send(peer.m_uid);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static void Spawned(Player __instance)
        {
            // Other players' spawns are ignored, and AskOnce itself stops once the host has
            // answered.
            if (__instance == Player.m_localPlayer) HostSync.AskOnce();
        }
    }
}
