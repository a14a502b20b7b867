using System.Collections.Generic;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

/// <summary>
/// Records, per joining actor, when the host saw the join reach its
/// generated phase; cleared on every new level.
/// </summary>
internal static class JoinGeneratedClock
{
    private static readonly Dictionary<int, float> Times = new Dictionary<int, float>();
    private static bool _hooked;

    internal static void Hook()
    {
        // Subscribes only once, however many steps are constructed.
        if (_hooked) return;
        _hooked = true;
        JoinTracker.PhaseReached += e =>
        {
            // A later Generated phase for the same actor overwrites the earlier time.
            if (e.Phase == JoinPhase.Generated) Times[e.Actor] = e.PhaseAt;
        };
        JoinTracker.NewLevel += Times.Clear;
    }

    /// <summary>
    /// When this join's host generation ended, on the host's own clock, or -1 while
    /// it has not yet.
    /// </summary>
    internal static float At(JoinEntry e) =>
        e != null && e.LevelSerial == JoinTracker.LevelSerial && Times.TryGetValue(e.Actor, out var t) ? t : -1f;
}

/// <summary>
/// Level objects that carry RPC state: flat screens, the charging station,
/// broken floors, damaged mine carts and cosmetic world objects.
/// </summary>
internal sealed class WorldGimmickStep : ICatchUpStep
{
    /// <summary>
    /// Hooking here makes sure the clock and the withhold exist before the first Build.
    /// </summary>
    public WorldGimmickStep()
    {
        JoinGeneratedClock.Hook();
        FloorWithhold.Init();
    }

    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 630;
    public string Name => "World.Gimmicks";

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        foreach (var tv in WorldSync.All<FlatScreenTV>())
        {
            if (tv == null) continue;
            // Sent for every screen, whether broken or not.
            yield return () => Net.Rpc(tv, "BrokenOrNotRPC", e.Player, tv.broken);
        }

        var station = ChargingStation.instance;
        if (station != null && station.isCharging)
            yield return () => Net.Rpc(station, "StartChargeRPC", e.Player);

        // A broken floor is replayed as Break then BreakPhysical. Before the host's
        // generation for this join has ended, only a break the joiner could not have
        // seen live is replayed; after it, only a break from before that moment. A
        // floor withheld from this joiner is always replayed and then released; one that
        // fell meanwhile as Break then Fell, the order of the timeout flush.
        float generatedAt = JoinGeneratedClock.At(e);
        var floors = WorldSync.All<BreakableFloor>();
        foreach (var f in floors)
        {
            if (f == null) continue;
            // A floor without a view has id 0 and is never treated as withheld.
            int fview; bool held;
            { var pv = f.GetComponent<PhotonView>(); fview = pv != null ? pv.ViewID : 0; held = fview != 0 && FloorWithhold.Contains(e, fview); }
            var last = held && f.stateCurrent == BreakableFloor.State.Fell ? BreakableFloor.State.Fell : BreakableFloor.State.BreakPhysical;
            if (last != BreakableFloor.State.Fell && f.stateCurrent != BreakableFloor.State.Break && f.stateCurrent != BreakableFloor.State.BreakPhysical) continue;
            float broke = WorldClock.At(f, "break");
            // With generation ended at 40.0, a break at 38.5 is replayed and one at 41.0 is
            // skipped, unless the floor is withheld.
            if (!held && (generatedAt < 0 ? WorldSync.SeenLive(e, broke) : broke >= generatedAt)) continue;
            // Break goes before BreakPhysical (or Fell), and the floor is released only after both are sent.
            yield return () => { Net.Rpc(f, "StateSetRPC", e.Player, BreakableFloor.State.Break); Net.Rpc(f, "StateSetRPC", e.Player, last); if (held) FloorWithhold.Replayed(e, fview); };
        }

        foreach (var mc in WorldSync.All<MineCart>())
        {
            // Carts at full health are skipped.
            if (mc == null || mc.minecartHP >= mc.minecartHPMax) continue;
            yield return () => Net.Rpc(mc, "MinecartHPRPC", e.Player, mc.minecartHP);
        }

        foreach (var cw in WorldSync.All<CosmeticWorldObject>())
        {
            if (cw == null) continue;
            // Sent for every object, as its target health.
            yield return () => Net.Rpc(cw, "HealthUpdateRPC", e.Player, cw.healthAmountTarget);
        }
    }
}

/// <summary>
/// Components that send their own snapshot when a player enters the room:
/// their handler is run again for the joiner once the level is generated.
/// </summary>
internal sealed class WorldVanillaSnapshotStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 800;
    public string Name => "World.VanillaSnapshots";

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        foreach (var es in WorldSync.All<EnemySnatcher>())
        {
            if (es == null) continue;
            yield return () => Call(es, e);
        }
        foreach (var l in WorldSync.All<Larva>())
        {
            if (l == null) continue;
            yield return () => Call(l, e);
        }
        foreach (var sp in WorldSync.All<LarvaPimpleSpawner>())
        {
            if (sp == null) continue;
            yield return () => Call(sp, e);
        }
        foreach (var t in WorldSync.All<SemiWorldTextSequence>())
        {
            if (t == null) continue;
            yield return () => Call(t, e);
        }
    }

    private static void Call(MonoBehaviourPunCallbacks cb, JoinEntry e)
    {
        // Rechecked at send time, since the component, the host role or the joiner may have
        // changed while the action waited.
        if (cb == null || !cb.isActiveAndEnabled || !Net.IsHost || !Net.InRoom(e.Player)) return;
        var pv = cb.GetComponent<PhotonView>();
        // A component without a view id is skipped.
        if (pv == null || pv.ViewID == 0) return;
        cb.OnPlayerEnteredRoom(e.Player);
    }
}

/// <summary>
/// Runs last among the generated-world steps and resets the photon views'
/// serialization, so every view sends its full state again.
/// </summary>
internal sealed class WorldSerializeResetStep : ICatchUpStep
{
    /// <summary>
    /// Starting at -100 means the first reset is never held back.
    /// </summary>
    private static float _lastReset = -100f;

    public CatchUpStage Stage => CatchUpStage.Generated;
    /// <summary>
    /// 999 puts this after the other generated-world steps here.
    /// </summary>
    public int Order => 999;
    public string Name => "World.SerializeReset";

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        yield return () =>
        {
            // At most one reset per second, however many joins arrive together.
            float now = Time.realtimeSinceStartup;
            if (now - _lastReset < 1.0f) return;
            _lastReset = now;
            PhotonNetwork.ResetPhotonViewsOnSerialize();
        };
    }
}
