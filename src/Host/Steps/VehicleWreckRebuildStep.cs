using System.Collections.Generic;
using LateJoin.Core;
using Photon.Pun;

namespace LateJoin.Host.Steps;

/// <summary>
/// A vehicle wrecked before the joiner could have seen it is rebuilt on the
/// joiner: its copy there is destroyed, the recorded instantiate is replayed
/// under the same id at the host's current position and rotation, and the
/// battery and the final destruction state are sent after it.
/// </summary>
internal sealed class VehicleWreckRebuildStep : ICatchUpStep
{
    // The vehicles each joiner has been sent a rebuild for on the current level;
    // cleared on every new level.
    private static readonly Dictionary<(int Actor, int Serial), HashSet<int>> Rebuilt = new Dictionary<(int, int), HashSet<int>>();
    /// <summary>
    /// Rebuilds from an earlier level must not block rebuilds on the next one.
    /// </summary>
    static VehicleWreckRebuildStep() => JoinTracker.NewLevel += Rebuilt.Clear;

    public CatchUpStage Stage => CatchUpStage.InScene;
    public int Order => 460;
    public string Name => "World.VehicleWreckRebuild";

    internal static bool Handled(JoinEntry e, ItemVehicle v)
    {
        if (e == null || v == null || v.photonView == null) return false;
        HashSet<int> h;
        // The key includes the current level serial, so a rebuild recorded on another level does
        // not count.
        return Rebuilt.TryGetValue((e.Actor, JoinTracker.LevelSerial), out h) && h.Contains(v.photonView.ViewID);
    }

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        // No rebuild takes place during an arena race.
        if (!Net.IsHost || Cfg.VehicleRebuild == null || !Cfg.VehicleRebuild.Value || ArenaRace.instance != null) yield break;
        // The whole eligibility test reruns at send time, since the vehicle may
        // have changed while the action waited.
        foreach (var v in StickyUtil.All<ItemVehicle>())
        {
            if (!Eligible(v, e)) continue;
            yield return () => { if (Eligible(v, e)) Rebuild(v, e); };
        }
    }

    private static bool Eligible(ItemVehicle v, JoinEntry e)
    {
        if (!Net.IsHost || !Cfg.VehicleRebuild.Value || ArenaRace.instance != null) return false;
        if (!StickyUtil.Live(v) || !ValuableItemSync.Wrecked(v) || Handled(e, v)) return false;
        // Only a vehicle with a battery is rebuilt.
        if (v.GetComponent<ItemBattery>() == null) return false;
        // The joiner must have loaded the current level's scene.
        if (e.Phase < JoinPhase.InScene || e.AwaitingHostGenerated
            || e.SceneLevel != JoinTracker.LevelSerial || e.LevelSerial != JoinTracker.LevelSerial)
            return false;
        // The host's own generation must have finished too.
        if (!JoinTracker.HostGenerated()) return false;
        // A wreck the joiner saw live already exists on their side.
        if (StickyUtil.SeenLive(e, v, VehicleWreckRecord.Key)) return false;
        var pv = v.photonView;
        // Only a room view that the host itself owns qualifies.
        if (pv == null || pv.ViewID == 0 || !pv.IsRoomView || !pv.IsMine
            || pv.Owner == null || !pv.Owner.IsLocal) return false;
        // Only a vehicle whose own instantiate was recorded can be replayed.
        if (pv.InstantiationId != pv.ViewID
            || !LateJoin.Host.Cache.InstantiateRecorder.TryGet(pv.ViewID, out _)) return false;
        // Every photon view under the vehicle must come from the same instantiate.
        foreach (var c in v.GetComponentsInChildren<PhotonView>(true))
            if (c != null && c.InstantiationId != pv.ViewID) return false;
        // Only an empty, ungrabbed vehicle is rebuilt.
        if (v.seats != null) foreach (var seat in v.seats) if (seat != null && seat.seatedPlayer != null) return false;
        var pgo = v.GetComponent<PhysGrabObject>();
        if (pgo != null && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0) return false;
        return true;
    }

    private static void Rebuild(ItemVehicle v, JoinEntry e)
    {
        var pv = v.photonView;
        int viewId = pv.ViewID;
        if (!LateJoin.Host.Cache.InstantiateRecorder.TryGet(viewId, out var cached)) return;
        // The recorded payload holds the spawn-time transform; send the vehicle where it is now.
        var t = v.transform;
        cached[(byte)1] = t.position;
        cached[(byte)2] = t.rotation;
        // Key 6 is set to the current server timestamp.
        cached[(byte)6] = PhotonNetwork.ServerTimestamp;
        // Destroy the joiner's copy, then replay the instantiate under the same id.
        if (!Net.RawEvent(204, new ExitGames.Client.Photon.Hashtable { { (byte)0, viewId } }, e.Player, Photon.Realtime.EventCaching.DoNotCache)) return;
        // A failed instantiate leaves the vehicle unmarked, so a later Build may try again.
        if (!Net.RawEvent(202, cached, e.Player, Photon.Realtime.EventCaching.DoNotCache))
        { Log.Warn($"rebuilding {v.name} ({viewId}) on {e.Name}: the instantiate failed after the destroy; they will not see it"); return; }
        // Marked only after both events were sent, so Handled blocks a second rebuild for this
        // joiner.
        Mark(e, viewId);
        // The battery and the destruction state go after the instantiate, so they reach the new
        // copy.
        Net.Rpc(pv, "BatteryFullPercentChangeRPC", e.Player, 0, false, 0f, false);
        // The last destruction state: with 4 states, index 3.
        Net.Rpc(pv, "ChangeDestructionStateRPC", e.Player, v.destructionStates.Length - 1);
        Log.Info($"rebuilt the wrecked {v.name} ({viewId}) for {e.Name}");
    }

    private static void Mark(JoinEntry e, int viewId)
    {
        var key = (e.Actor, JoinTracker.LevelSerial);
        HashSet<int> h;
        // The set is created on the first rebuild for this actor and level.
        if (!Rebuilt.TryGetValue(key, out h)) Rebuilt[key] = h = new HashSet<int>();
        h.Add(viewId);
    }
}
