using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace LateJoin.Core;

internal static class ModChannel
{
    /// <summary>
    /// Client and host must agree on this code and on Magic. The payload is object[] { Magic, kind
    /// byte, payload }.
    /// </summary>
    internal const byte EventCode = 197;
    private const string Magic = "JLJ1";

    internal enum Kind : byte
    {
        ExploredRooms = 1,
        PropSwitches = 2,
        DeadVoices = 3,
        Gimmicks = 4,
        WreckedVehicles = 5,
    }

    // Kind byte a client sends to announce that it runs the mod.
    internal const byte ClientModdedKind = 64;

    // Actors in the current room that announced they run the mod.
    internal static readonly HashSet<int> ModdedActors = new HashSet<int>();

    private static readonly Dictionary<Kind, Action<object>> Handlers = new Dictionary<Kind, Action<object>>();
    private static bool _subscribed;

    // Register a handler for one kind of host message; subscribes right away once the late pass is done.
    internal static void Register(Kind kind, Action<object> handler)
    {
        // A second Register for the same kind replaces the first handler.
        Handlers[kind] = handler;
        if (Plugin.LatePassDone) Subscribe();
    }

    internal static void Subscribe()
    {
        // Guarded because this runs from several triggers; a second subscription would handle
        // every event twice.
        if (_subscribed) return;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        _subscribed = true;
    }

    internal static bool Send(Kind kind, object payload, Player target)
        => Net.RawEvent(EventCode, new object[] { Magic, (byte)kind, payload }, target);

    // A client with its fixes on tells the master that it runs the mod.
    internal static void Announce()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || !Cfg.ClientFixes.Value) return;
        var opts = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
        PhotonNetwork.NetworkingClient.OpRaiseEvent(EventCode, new object[] { Magic, ClientModdedKind, null }, opts, SendOptions.SendReliable);
    }

    private static void OnEvent(EventData ev)
    {
        if (ev == null || ev.Code != EventCode) return;
        try
        {
            // On the host, only announcements are read; every other kind is ignored.
            if (PhotonNetwork.IsMasterClient)
            {
                // Announcement from a client that runs the mod: record it.
                if (!(ev.CustomData is object[] p) || p.Length != 3
                    || !(p[0] is string magic) || magic != Magic || !(p[1] is byte a) || a != ClientModdedKind)
                    return;
                // The set ignores repeats, and the Modded flag limits the log line to one per
                // entry.
                ModdedActors.Add(ev.Sender);
                var entry = JoinTracker.Get(ev.Sender);
                if (entry != null && !entry.Modded)
                {
                    entry.Modded = true;
                    Log.Info(entry.Name + " runs JustLateJoin (client fixes on their side)");
                }
                return;
            }
            // Client: host messages only. Malformed payloads are dropped.
            var master = PhotonNetwork.MasterClient;
            // Only events that really come from the current master are accepted.
            if (master == null || ev.Sender != master.ActorNumber || PhotonNetwork.IsMasterClient)
                return;
            if (!(ev.CustomData is object[] q) || q.Length != 3 || !(q[0] is string m) || m != Magic
                || !(q[1] is byte k))
                return;
            // Unknown kinds are dropped silently, and a handler receives only the third element.
            if (Handlers.TryGetValue((Kind)k, out var handler))
                handler(q[2]);
        }
        catch (Exception e)
        {
            Log.Warn("mod channel message failed: " + e.GetBaseException().Message);
        }
    }
}
