using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Cache;

/// <summary>
/// Remembers the host's instantiate events for item vehicles, valuables and cosmetic world objects, so they can be sent
/// to a late joiner explicitly.
/// </summary>
internal static class InstantiateRecorder
{
    /// <summary>
    /// Keyed by root view ID (the instantiation ID); values are copies of the sent events.
    /// </summary>
    static readonly Dictionary<int, Hashtable> Events = new Dictionary<int, Hashtable>();
    /// <summary>
    /// Always a subset of the keys in Events.
    /// </summary>
    static readonly HashSet<int> SwitchFillers = new HashSet<int>();

    static InstantiateRecorder() => JoinTracker.NewLevel += () => { Events.Clear(); SwitchFillers.Clear(); };

    // Recorded valuables and cosmetic world objects that no longer exist, with copies of their instantiate events.
    internal static List<(int RootView, Hashtable Event)> DestroyedSwitchFillers()
    {
        var list = new List<(int, Hashtable)>();
        foreach (int root in SwitchFillers)
            if (PhotonView.Find(root) == null && Events.TryGetValue(root, out var ev))
                list.Add((root, Copy(ev)));
        return list;
    }

    internal static bool TryGet(int rootViewId, out Hashtable ev)
    {
        ev = null;
        if (!Events.TryGetValue(rootViewId, out var e)) return false;
        ev = Copy(e);
        return true;
    }

    internal static void Record(Hashtable sent)
    {
        // Key 7 of an instantiate event is its instantiation ID.
        if (!(sent != null && sent[(byte)7] is int rootId) || rootId == 0) return;
        var pv = PhotonView.Find(rootId);
        // Gone already, or not a kind of object that is recorded.
        if (pv == null || !Wanted(pv))
        {
            Events.Remove(rootId);
            SwitchFillers.Remove(rootId);
            return;
        }
        // Stored as a copy so later changes to the sent table do not reach the record.
        Events[rootId] = Copy(sent);
        if (pv.GetComponent<ValuableObject>() != null || pv.GetComponent<CosmeticWorldObject>() != null)
            SwitchFillers.Add(rootId);
        else
            SwitchFillers.Remove(rootId);
    }

    internal static void Forget(int rootViewId)
    {
        Events.Remove(rootViewId);
        SwitchFillers.Remove(rootViewId);
    }

    static bool Wanted(PhotonView pv) =>
        pv.GetComponent<ItemVehicle>() != null || pv.GetComponent<ValuableObject>() != null ||
        pv.GetComponent<CosmeticWorldObject>() != null;

    static Hashtable Copy(Hashtable src)
    {
        var h = new Hashtable();
        // Only keys 0 to 9 are kept; arrays are cloned one level deep, and elements of an object
        // array stay shared.
        for (byte i = 0; i <= 9; i++)
        {
            if (!src.ContainsKey(i)) continue;
            object v = src[i];
            if (v is int[] a) v = (int[])a.Clone();
            else if (v is object[] o) v = (object[])o.Clone();
            h[i] = v;
        }

        return h;
    }
}

/// <summary>
/// Records instantiate events the host sends (see <see cref="InstantiateRecorder"/>), and keeps those sent while the old
/// level is ending out of the room cache.
/// </summary>
[LatePatch]
[HarmonyPatch(typeof(PhotonNetwork), "SendInstantiate")]
static class InstantiateRecorderPatch
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    static void Postfix(bool __result)
    {
        if (!__result || !Net.IsHost) return;
        try { InstantiateRecorder.Record(PhotonNetwork.SendInstantiateEvHashtable); }
        catch (System.Exception ex) { Log.Debug("instantiate record failed: " + ex.GetBaseException().Message); }
        // Separate try, so a failed record does not skip the cache removal.
        try { if (LevelCacheWipe.OldSceneEnding) LevelCacheWipe.Uncache(PhotonNetwork.SendInstantiateEvHashtable); }
        catch (System.Exception ex) { Log.Debug("outro instantiate cache removal failed: " + ex.GetBaseException().Message); }
    }
}

/// <summary>
/// Removes the old level's non-persistent room cache when the host changes levels, so a later joiner is not sent the old
/// level's objects.
/// </summary>
[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
static class LevelCacheWipe
{
    const byte AnyEventCode = 0;
    const byte KeyPersist = 9;
    /// <summary>
    /// Reset at every ChangeLevel call and true only if that call sent the wipe.
    /// </summary>
    internal static bool WipeSentThisCall;
    /// <summary>
    /// Upper bound in seconds for the OldSceneEnding window, even if the restart never finishes.
    /// </summary>
    const float OldSceneEndingMax = 60f;
    static float _oldSceneEndingAt = -1f;

    static LevelCacheWipe()
    {
        JoinTracker.NewLevel += () => _oldSceneEndingAt = -1f;
        // A scene change ends the window.
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged += (a, b) => _oldSceneEndingAt = -1f;
    }

    // True from a sent wipe until the restart is over (or a minute has passed): objects instantiated meanwhile still
    // belong to the old level.
    internal static bool OldSceneEnding
    {
        get
        {
            if (_oldSceneEndingAt < 0f) return false;
            var run = RunManager.instance;
            // The window is closed lazily on the first read after the restart finishes or the
            // minute passes.
            if (run == null || !run.restarting || Time.realtimeSinceStartup - _oldSceneEndingAt > OldSceneEndingMax)
            {
                _oldSceneEndingAt = -1f;
                return false;
            }
            return true;
        }
    }

    // Removes one instantiate event from the room cache again, unless it is marked persistent.
    internal static void Uncache(Hashtable instantiateEvent)
    {
        if (instantiateEvent == null || !Net.IsHost) return;
        // Instantiations flagged persistent stay in the cache.
        if (instantiateEvent.ContainsKey(KeyPersist) && instantiateEvent[KeyPersist] is bool persistentFlag && persistentFlag)
            return;
        if (instantiateEvent[(byte)7] is not int viewId || viewId == 0) return;
        var opts = new RaiseEventOptions();
        opts.CachingOption = EventCaching.RemoveFromRoomCache;
        // PUN's instantiate event (202), matched by its instantiation ID key (7).
        if (PhotonNetwork.NetworkingClient.OpRaiseEvent(202,
                new Hashtable { { (byte)7, viewId } }, opts, SendOptions.SendReliable))
            Log.Info($"level change: an object created during the outro (view {viewId}) was kept out of the next level's room cache");
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    static void Prefix(RunManager __instance, bool __runOriginal)
    {
        WipeSentThisCall = false;
        try
        {
            if (!__runOriginal || __instance == null) return;
            // A call while restarting sends no wipe and leaves WipeSentThisCall false.
            if (__instance.restarting) return;
            if (!Net.IsHost || !GameManager.Multiplayer() || PhotonNetwork.OfflineMode) return;
            // Event code 0 matches every cached event; only entries not marked persistent are removed.
            var ev = new Hashtable { { KeyPersist, false } };
            var opts = new RaiseEventOptions();
            opts.CachingOption = EventCaching.RemoveFromRoomCache;
            // Delivery is limited to the master client; the cache removal itself is the purpose of
            // the event.
            opts.Receivers = ReceiverGroup.MasterClient;
            bool sent = PhotonNetwork.NetworkingClient.OpRaiseEvent(AnyEventCode, ev, opts, SendOptions.SendReliable);
            WipeSentThisCall = sent;
            // Opens the OldSceneEnding window; instantiates sent from here until the restart ends
            // are removed from the cache again.
            if (sent) _oldSceneEndingAt = Time.realtimeSinceStartup;
            if (sent) Log.Info("level change: removed the non-persistent room cache of the old level");
            else Log.Warn("level change: room cache wipe was not sent");
        }
        catch (System.Exception ex)
        {
            Log.Warn("level cache wipe failed: " + ex.GetBaseException().Message);
        }
    }
}
