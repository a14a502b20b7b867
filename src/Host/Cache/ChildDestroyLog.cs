using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Cache;

/// <summary>
/// Keeps track of objects the master client destroyed during this level, and of which players already received the break
/// of an object, so that players who are still being caught up can be told about those destroys when their catch-up
/// reaches this point.
///
/// The destroy of an instantiated root instead removes that root's instantiate event from the room cache, together with
/// the cached RPCs of its children.
/// </summary>
internal static class ChildDestroyLog
{
    /// <summary>
    /// Both names are matched as RPC method names on the receiving side, so they must equal the
    /// patched methods' names.
    /// </summary>
    internal const string Method = "DestroyPhysGrabObjectRPC";
    const string BreakMethod = "DestroyObjectRPC";
    /// <summary>
    /// Caps the destroy records and the break map separately; at the cap, new entries are dropped
    /// and existing ones stay.
    /// </summary>
    const int MaxRecords = 4096;

    /// <summary>
    /// Level is JoinTracker.LevelSerial at record time; the replay step skips records whose level
    /// differs.
    /// </summary>
    internal readonly struct Rec
    {
        internal readonly int ViewId, InstantiationId, Prefix, Level;
        internal Rec(int viewId, int instantiationId, int prefix, int level)
        {
            ViewId = viewId;
            InstantiationId = instantiationId;
            Prefix = prefix;
            Level = level;
        }
    }

    static readonly List<Rec> _recs = new List<Rec>();
    /// <summary>
    /// Holds exactly the view IDs in _recs, so a view is recorded at most once; it must be rebuilt
    /// whenever _recs is pruned.
    /// </summary>
    static readonly HashSet<int> _ids = new HashSet<int>();

    /// <summary>
    /// View ID of a broken object mapped to the actors that received its break at break time; the
    /// array is never updated afterwards.
    /// </summary>
    static readonly Dictionary<int, int[]> _breakRecipients = new Dictionary<int, int[]>();

    static bool _hooked;

    /// <summary>
    /// Safe to call repeatedly: Reset is subscribed to NewLevel only once.
    /// </summary>
    internal static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        JoinTracker.NewLevel += Reset;
    }

    static void Reset()
    {
        _recs.Clear();
        _ids.Clear();
        _breakRecipients.Clear();
    }

    /// <summary>
    /// A copy, so records added or pruned during a catch-up do not disturb the enumeration.
    /// </summary>
    internal static Rec[] Snapshot() => _recs.ToArray();

    // Whether the destroy of this object should be sent together with its recorded break: only for a child (not an
    // instantiated root), only once a break was recorded, and only while there is room for another record.
    internal static bool ReplaysBreak(PhotonView pv) =>
        Net.IsHost && pv != null && pv.ViewID != 0
        && !(pv.isRuntimeInstantiated && pv.InstantiationId > 0 && pv.ViewID == pv.InstantiationId)
        && _breakRecipients.ContainsKey(pv.ViewID)
        && (_ids.Contains(pv.ViewID) || _recs.Count < MaxRecords);

    // Whether the break of this object already reached this player.
    internal static bool BreakReached(int viewId, int actor) =>
        _breakRecipients.TryGetValue(viewId, out var recipients) && Array.IndexOf(recipients, actor) >= 0;

    internal static void OnHostDestroy(PhotonView pv, PhotonMessageInfo info)
    {
        if (!Net.IsHost || pv == null || pv.ViewID == 0) return;
        // Only destroys sent by the master client.
        if (info.Sender == null || info.Sender != PhotonNetwork.MasterClient) return;
        // Hooked here too, so Reset is subscribed before the first record exists.
        Hook();
        // An instantiated root: its room cache goes instead of a record.
        if (pv.isRuntimeInstantiated && pv.InstantiationId > 0 && pv.ViewID == pv.InstantiationId)
        {
            CleanRootCache(pv);
            return;
        }
        // A repeated destroy of the same view keeps its first record.
        if (_recs.Count >= MaxRecords || !_ids.Add(pv.ViewID)) return;
        _recs.Add(new Rec(pv.ViewID, pv.InstantiationId, pv.Prefix, JoinTracker.LevelSerial));
        Log.Debug($"recorded destroyed view {pv.ViewID} ({pv.gameObject.name})");
    }

    internal static void OnHostBreak(PhotonView pv, PhotonMessageInfo info)
    {
        if (!Net.IsHost || pv == null || pv.ViewID == 0) return;
        // Only breaks sent by the master client.
        if (info.Sender == null || info.Sender != PhotonNetwork.MasterClient) return;
        // Instantiated roots are not tracked.
        if (pv.isRuntimeInstantiated && pv.InstantiationId > 0 && pv.ViewID == pv.InstantiationId) return;
        Hook();
        // The first break of a view fixes its recipients; later breaks of the same view change
        // nothing.
        if (_breakRecipients.Count >= MaxRecords || _breakRecipients.ContainsKey(pv.ViewID)) return;
        // The break reaches every other player except those still loading.
        var loading = new HashSet<int>();
        foreach (var je in JoinTracker.Entries)
            if (je.Phase < JoinPhase.InScene) loading.Add(je.Actor);
        var recipients = new List<int>();
        foreach (var p in PhotonNetwork.PlayerListOthers)
            if (p != null && !loading.Contains(p.ActorNumber)) recipients.Add(p.ActorNumber);
        // Players who join after this point are not in the array, so BreakReached is false for
        // them.
        _breakRecipients[pv.ViewID] = recipients.ToArray();
    }

    // Removes a destroyed instantiated root's instantiate event from the room cache, plus the cached RPCs of its own
    // children, and drops the records of those children.
    static void CleanRootCache(PhotonView root)
    {
        int inst = root.InstantiationId;
        // PUN's instantiate event (202), matched by its instantiation ID key (7).
        var ev = new Hashtable();
        ev.Add((byte)7, inst);
        var o = new RaiseEventOptions();
        o.CachingOption = EventCaching.RemoveFromRoomCache;
        PhotonNetwork.NetworkingClient.OpRaiseEvent(202, ev, o, SendOptions.SendReliable);
        // Inactive children are included; nested views from another instantiation are skipped.
        foreach (var child in root.GetComponentsInChildren<PhotonView>(true))
            if (child != null && child.ViewID != 0 && child.InstantiationId == inst)
                PhotonNetwork.OpCleanRpcBuffer(child);
        // The root itself is never recorded, only children of this instantiation; _ids is rebuilt
        // only when something was removed.
        if (_recs.RemoveAll(r => r.InstantiationId == inst && r.ViewId != inst) > 0)
        {
            _ids.Clear();
            foreach (var r in _recs) _ids.Add(r.ViewId);
        }
        Log.Debug($"removed cache of destroyed root {inst} ({root.gameObject.name})");
    }

    internal static void Replay(Rec r, Player target)
    {
        // Still exists here: nothing to replay.
        if (PhotonNetwork.GetPhotonView(r.ViewId) != null) return;
        // The break is included whenever one was recorded, regardless of who received it at break
        // time.
        Send(r.ViewId, r.Prefix, target, _breakRecipients.ContainsKey(r.ViewId));
    }

    // Sends PUN RPC events (200) straight to one player. Keys: 0 view ID, 1 prefix, 2 server time, 3 method name,
    // 4 parameters.
    internal static void Send(int viewId, int prefix, Player target, bool withBreak)
    {
        // Sent before the destroy, reliably to the same player, so the break arrives first.
        if (withBreak)
        {
            var rpc = new Hashtable
            {
                { (byte)0, viewId },
                { (byte)2, PhotonNetwork.ServerTimestamp },
                { (byte)3, BreakMethod },
                { (byte)4, new object[] { false } }
            };
            if (prefix > 0) rpc[(byte)1] = (short)prefix;
            // Not cached, so this per-player replay is not handed to later joiners from the room
            // cache.
            Net.RawEvent(200, rpc, target, EventCaching.DoNotCache);
        }
        var ev = new Hashtable
        {
            { (byte)0, viewId },
            { (byte)2, PhotonNetwork.ServerTimestamp },
            { (byte)3, Method }
        };
        if (prefix > 0) ev[(byte)1] = (short)prefix;
        Net.RawEvent(200, ev, target, EventCaching.DoNotCache);
    }
}

/// <summary>
/// Records destroys of physics objects - see ChildDestroyLog.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObject), "DestroyPhysGrabObjectRPC")]
static class RecordPhysGrabDestroy
{
    [HarmonyPrefix]
    static void Prefix(PhysGrabObject __instance, PhotonMessageInfo _info, bool __runOriginal)
    {
        try
        {
            // A prefix that already skipped the original means no destroy happens, so nothing is
            // recorded.
            if (!__runOriginal || __instance == null) return;
            ChildDestroyLog.OnHostDestroy(__instance.photonView, _info);
        }
        catch (Exception ex) { Log.Warn($"destroy record (PhysGrabObject) failed: {ex.GetBaseException().Message}"); }
    }
}

[HarmonyPatch(typeof(StaticGrabObject), "DestroyPhysGrabObjectRPC")]
static class RecordStaticGrabDestroy
{
    [HarmonyPrefix]
    static void Prefix(StaticGrabObject __instance, PhotonMessageInfo _info, bool __runOriginal)
    {
        try
        {
            if (!__runOriginal || __instance == null) return;
            ChildDestroyLog.OnHostDestroy(__instance.photonView, _info);
        }
        catch (Exception ex) { Log.Warn($"destroy record (StaticGrabObject) failed: {ex.GetBaseException().Message}"); }
    }
}

/// <summary>
/// Records breaks (see ChildDestroyLog).
/// </summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObjectRPC")]
static class RecordBreakOnDestroy
{
    [HarmonyPrefix]
    static void Prefix(PhysGrabObjectImpactDetector __instance, PhotonMessageInfo _info, bool __runOriginal)
    {
        try
        {
            // Recording failures are logged and never stop the original RPC.
            if (!__runOriginal || __instance == null) return;
            ChildDestroyLog.OnHostBreak(__instance.GetComponent<PhotonView>(), _info);
        }
        catch (Exception ex) { Log.Warn($"break record (DestroyObjectRPC) failed: {ex.GetBaseException().Message}"); }
    }
}

/// <summary>
/// On the host, takes over the destroy of a broken object whose break was recorded (see ChildDestroyLog): players still
/// loading are left out, their catch-up replays it; players the break did not reach get the break together with the
/// destroy; everyone else and the host get the destroy RPC.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObject), "DestroyPhysGrabObject")]
static class WithholdBreakDestroy
{
    [HarmonyPrefix]
    static bool Prefix(PhysGrabObject __instance, bool __runOriginal)
    {
        // Keeps another prefix's skip in place.
        if (!__runOriginal) return false;
        PhotonView pv;
        var reached = new List<Player>();
        var missed = new List<Player>();
        int loading = 0;
        try
        {
            if (__instance == null || !Net.IsHost || GameManager.instance == null || GameManager.instance.gameMode == 0) return true;
            pv = __instance.photonView;
            if (pv == null || pv.ViewID == 0) return true;
            // The instantiator's own root is destroyed the usual way.
            if (pv.ViewID == pv.InstantiationId && pv.IsMine) return true;
            if (!ChildDestroyLog.ReplaysBreak(pv)) return true;
            var entries = new Dictionary<int, JoinEntry>();
            foreach (var entry in JoinTracker.Entries)
                entries[entry.Actor] = entry;
            foreach (var p in PhotonNetwork.PlayerListOthers)
            {
                if (p == null) continue;
                if (entries.TryGetValue(p.ActorNumber, out var je) && je.Phase < JoinPhase.InScene) loading++;
                else if (ChildDestroyLog.BreakReached(pv.ViewID, p.ActorNumber)) reached.Add(p);
                else missed.Add(p);
            }
            // With nobody loading and nobody missing the break, the original destroy already
            // reaches everyone correctly.
            if (loading == 0 && missed.Count == 0) return true;
            int level = JoinTracker.LevelSerial;
            // These players get the destroy now, so their catch-up does not replay it.
            foreach (var p in missed)
                if (entries.TryGetValue(p.ActorNumber, out var je))
                    je.Once("child-destroy:" + level + ":" + pv.ViewID);
        }
        catch (Exception ex)
        {
            // Nothing has been sent yet when this is reached, so the original destroy reaches
            // every player once.
            Log.Warn("destroy hold failed, sending it to everyone: " + ex.GetBaseException().Message);
            return true;
        }
        foreach (var p in missed)
            ChildDestroyLog.Send(pv.ViewID, pv.Prefix, p, true);
        foreach (var p in reached)
        {
            try { pv.RPC(ChildDestroyLog.Method, p); }
            catch (Exception ex) { Log.Warn($"destroy to {p.ActorNumber} failed: {ex.GetBaseException().Message}"); }
        }
        // Running the RPC locally triggers the recording prefix with the master as sender; that
        // record is what loading players are replayed later, which is why ReplaysBreak checks for
        // room.
        try { pv.RPC(ChildDestroyLog.Method, PhotonNetwork.LocalPlayer); }
        catch (Exception ex) { Log.Warn("local destroy failed: " + ex.GetBaseException().Message); }
        Log.Debug($"destroy of broken {pv.name} ({pv.ViewID}) held back from {loading} loading joiner(s), break replayed to {missed.Count}");
        // Skipping the original keeps its destroy away from loading players.
        return false;
    }
}

/// <summary>
/// Replays the destroys ChildDestroyLog recorded in this level to a joiner during their catch-up.
/// </summary>
internal sealed class ChildDestroyReplayStep : ICatchUpStep
{
    public ChildDestroyReplayStep() { ChildDestroyLog.Hook(); }
    public CatchUpStage Stage => CatchUpStage.InScene;
    public int Order => 500;
    public string Name => "ChildDestroys";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        // Captured when the steps are built; the actions still use this level's keys if they run
        // later.
        int level = JoinTracker.LevelSerial;
        foreach (var r in ChildDestroyLog.Snapshot())
        {
            if (r.Level != level) continue;
            var rec = r;
            yield return () =>
            {
                // Once makes the replay happen at most once per player, level and view, shared
                // with WithholdBreakDestroy.
                if (e.Once("child-destroy:" + level + ":" + rec.ViewId))
                    ChildDestroyLog.Replay(rec, e.Player);
            };
        }
    }
}

/// <summary>
/// Watches for messages from players about objects the host already destroyed in this level: such a player still has a
/// leftover copy, which is destroyed on their side, and the late message itself can be dropped.
/// </summary>
internal static class GhostRepair
{
    /// <summary>
    /// A message this soon after the destroy may have been sent before the destroy reached the
    /// sender, so no destroy event is sent for it.
    /// </summary>
    const float InFlightSeconds = 3f;
    const int MaxRecords = 5000;
    static readonly Dictionary<int, (int Level, float At, string Name)> Destroyed = new Dictionary<int, (int, float, string)>();
    /// <summary>
    /// Actor number in the high 32 bits, view ID in the low 32; the uint cast stops a negative view
    /// ID from overwriting the actor bits. Actor 2, view 1001 gives 0x2_000003E9.
    /// </summary>
    static readonly HashSet<long> Told = new HashSet<long>();
    static int _quieted;
    static readonly HashSet<int> QuietedViews = new HashSet<int>();

    static GhostRepair() => JoinTracker.NewLevel += Reset;

    static void Reset()
    {
        FlushQuieted();
        Destroyed.Clear();
        Told.Clear();
    }

    internal static void NoteDestroyed(PhotonView pv)
    {
        if (!Net.IsHost || (!Cfg.GhostRepair.Value && !Cfg.QuietLateRpcs.Value) || pv == null || pv.ViewID <= 0)
            return;
        if (ConnectionHandler.AppQuits || !PhotonNetwork.IsMessageQueueRunning || !JoinTracker.HostSteady())
            return;
        // At the cap even a view already in the map is not refreshed.
        if (Destroyed.Count >= MaxRecords) return;
        // Player avatars are left alone.
        if (pv.GetComponent<PlayerAvatar>() != null) return;
        // The name is only used in the log line.
        string name = pv.gameObject.name.Replace("(Clone)", "").Trim();
        Destroyed[pv.ViewID] = (JoinTracker.LevelSerial, Time.realtimeSinceStartup, name);
    }

    // Answer true when the rpc should not run, because its target is something this level already destroyed.
    internal static bool OnRpcForMissingView(Hashtable rpcData, Player sender)
    {
        if (Destroyed.Count == 0) return false;
        if (!Net.IsHost) return false;
        if (sender == null || sender.IsLocal || rpcData == null) return false;
        if (!(rpcData[(byte)0] is int viewId)) return false;
        // Entries from an earlier level are ignored even if Reset has not cleared them.
        if (!Destroyed.TryGetValue(viewId, out var d) || d.Level != JoinTracker.LevelSerial) return false;
        // Back alive under the same view ID.
        if (PhotonNetwork.GetPhotonView(viewId) != null) return false;
        if (Cfg.GhostRepair.Value)
        {
            float age = Time.realtimeSinceStartup - d.At;
            // PUN's destroy event (204).
            if (age >= InFlightSeconds && Told.Add(((long)sender.ActorNumber << 32) | (uint)viewId))
                if (Net.RawEvent(204, new Hashtable { { (byte)0, viewId } }, sender, EventCaching.DoNotCache))
                    Log.Info($"ghost repair: {sender.NickName} ({sender.ActorNumber}) still had {d.Name} (view {viewId}), destroyed here {age:0}s ago; removed it on their side");
        }
        // With quieting off, the RPC still runs, even right after a destroy event was sent.
        if (!Cfg.QuietLateRpcs.Value) return false;
        _quieted++;
        QuietedViews.Add(viewId);
        return true;
    }

    static void FlushQuieted()
    {
        if (_quieted > 0)
            Log.Info($"quieted {_quieted} late message(s) for {QuietedViews.Count} object(s) this level that were already destroyed here (players' games sent them before the destroy reached them; vanilla race)");
        _quieted = 0;
        QuietedViews.Clear();
    }
}

/// <summary>
/// Remembers the moment a PhotonView dies on the host, so GhostRepair can recognise later messages about it.
/// </summary>
[LatePatch]
[HarmonyPatch(typeof(PhotonView), "OnDestroy")]
static class GhostRepairNoteDestroy
{
    [HarmonyPrefix]
    static void Prefix(PhotonView __instance)
    {
        try { GhostRepair.NoteDestroyed(__instance); }
        catch (Exception ex) { Log.Debug("ghost repair record failed: " + ex.Message); }
    }
}

/// <summary>
/// Lets GhostRepair look at incoming RPCs and skip those for objects already destroyed here.
/// </summary>
[LatePatch]
[HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc")]
static class GhostRepairRpcWatch
{
    [HarmonyPrefix]
    static bool Prefix(Hashtable rpcData, Player sender, bool __runOriginal)
    {
        if (!__runOriginal) return false;
        try { return !GhostRepair.OnRpcForMissingView(rpcData, sender); }
        catch (Exception ex) { Log.Debug("ghost repair failed: " + ex.Message); }
        // On failure the RPC runs as usual.
        return true;
    }
}
