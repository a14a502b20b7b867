/*
 * Builds a host-only list of deferred actions that replay the current state of several kinds of
 * living enemy to one joining player through targeted RPCs. Build walks each enemy type and checks
 * liveness and a state condition while the list is built. Each closure checks again when it runs,
 * so an enemy that died or changed state in between sends nothing. Every player target passes
 * through Sendable before its view id is sent. Spinny and Oogly use helper predicates to decide
 * which states carry a target and which states are replayed at all.
 */
using System;
using System.Collections.Generic;
using LateJoin.Core;
using Photon.Pun;

namespace LateJoin.Host.Steps;

// Catch-up (generated): fan stable living-enemy RPC state to the joiner only.
internal sealed class EnemySyncStatesStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 745;
    public string Name => "EnemySync.States";

    // Every snapshot re-reads its target at apply time, since the state may change between the yields.
    public IEnumerable<Action> Build(JoinEntry e)
    {
        // Enemy state is read from the host's copies, so on a client the list stays empty.
        if (!Net.IsHost) yield break;
        foreach (var spinny in StickyUtil.All<EnemySpinny>())
            if (StickyUtil.EnemyLive(spinny)) yield return () => Spinny(spinny, e);
        foreach (var eye in StickyUtil.All<EnemyCeilingEye>())
            if (StickyUtil.EnemyLive(eye))
            {
                yield return () => { if (StickyUtil.EnemyLive(eye)) Net.Rpc(eye, "UpdatePositionRPC", e.Player, eye.transform.position, eye.transform.rotation); };
                // The Attack state is tested at build time and again in the closure;
                // UpdateStateRPC goes out only if TargetPlayerRPC was sent, so the target always
                // arrives before the state.
                if (eye.currentState == EnemyCeilingEye.State.Attack)
                    yield return () =>
                    {
                        if (!StickyUtil.EnemyLive(eye) || eye.currentState != EnemyCeilingEye.State.Attack || !Sendable(eye.targetPlayer, e)) return;
                        if (Net.Rpc(eye, "TargetPlayerRPC", e.Player, eye.targetPlayer.photonView.ViewID))
                            Net.Rpc(eye, "UpdateStateRPC", e.Player, EnemyCeilingEye.State.Attack);
                    };
            }
        foreach (var oogly in StickyUtil.All<EnemyOogly>())
            if (StickyUtil.EnemyLive(oogly) && OoglyStable(oogly.currentState)) yield return () =>
            {
                if (!StickyUtil.EnemyLive(oogly)) return;
                var st = oogly.currentState;
                if (!OoglyStable(st)) return;
                // ChaseLaugh12 is not replayed once every extraction point is completed.
                if (st == EnemyOogly.State.ChaseLaugh12 && RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted) return;
                // In Attack the target is sent first when it is sendable; StateSetRPC follows
                // either way, even without a target.
                if (st == EnemyOogly.State.Attack && Sendable(oogly.targetPlayer, e)) Net.Rpc(oogly, "SetTargetRPC", e.Player, oogly.targetPlayer.photonView.ViewID);
                Net.Rpc(oogly, "StateSetRPC", e.Player, (int)st);
            };
        foreach (var shadow in StickyUtil.All<EnemyShadow>())
            if (StickyUtil.EnemyLive(shadow) && shadow.playerTarget != null) yield return () =>
            {
                if (StickyUtil.EnemyLive(shadow) && Sendable(shadow.playerTarget, e)) Net.Rpc(shadow, "UpdatePlayerTargetRPC", e.Player, shadow.playerTarget.photonView.ViewID, true);
            };
        foreach (var hg in StickyUtil.All<EnemyHeadGrabber>())
            if (StickyUtil.EnemyLive(hg) && hg.topColliderActive) yield return () =>
            { if (StickyUtil.EnemyLive(hg) && hg.topColliderActive) Net.Rpc(hg, "ToggleTopColliderRPC", e.Player, true); };
        foreach (var boy in StickyUtil.All<EnemyBirthdayBoy>())
            if (StickyUtil.EnemyLive(boy) && boy.anim != null && boy.anim.lookTarget != null) yield return () =>
            {
                // The look target is read null-safe here, before the liveness check, because the
                // enemy or its animator may be gone by apply time.
                var t = boy != null && boy.anim != null ? boy.anim.lookTarget : null;
                if (StickyUtil.EnemyLive(boy) && Sendable(t, e)) Net.Rpc(boy, "UpdateLookTargetRPC", e.Player, t.photonView.ViewID);
            };
        foreach (var h in StickyUtil.All<EnemyHeartHugger>())
            if (StickyUtil.EnemyLive(h) && h.networkTargetViewID != -1) yield return () =>
            {
                if (!StickyUtil.EnemyLive(h)) return;
                // The view id is read once into tid, so the check and the send use the same value;
                // -1 is skipped.
                int tid = h.networkTargetViewID;
                if (tid != -1 && Sendable(SemiFunc.PlayerAvatarGetFromPhotonID(tid), e)) Net.Rpc(h, "UpdateCurrentTargetRPC", e.Player, tid);
            };
    }

    // A target is only sent when it is a live, enabled avatar that is neither the joiner's own nor still pending.
    private static bool Sendable(PlayerAvatar a, JoinEntry e) => a != null && !a.isDisabled
        && a.photonView != null && a.photonView.ViewID != 0 && a.photonView.Owner != e.Player
        && !JoinTracker.IsPending(a);

    /// <summary>
    /// These are the Spinny states that carry a player target, which Spinny sends before anything
    /// else.
    /// </summary>
    private static bool SpinnyTargetState(EnemySpinny.State s) => s == EnemySpinny.State.Hurt || s == EnemySpinny.State.Stuck
        || s == EnemySpinny.State.Jump || s == EnemySpinny.State.JumpCooldown || s == EnemySpinny.State.JumpLand
        || s == EnemySpinny.State.Charge || s == EnemySpinny.State.ChargeCooldown;

    /// <summary>
    /// Trace: in Stuck with a sendable target it sends UpdatePlayerTargetRPC, then
    /// UpdateStateRPC(Stuck); in Charge it sends only the target, plus the roulette data while a
    /// roulette runs; in a non-target state it sends only the state.
    /// </summary>
    private static void Spinny(EnemySpinny sp, JoinEntry e)
    {
        if (!StickyUtil.EnemyLive(sp)) return;
        var st = sp.currentState;
        if (SpinnyTargetState(st))
        {
            var t = sp.playerTarget;
            // If the target cannot be sent, nothing at all is sent, not even the state.
            if (!Sendable(t, e) || !Net.Rpc(sp, "UpdatePlayerTargetRPC", e.Player, t.photonView.ViewID)) return;
            if (sp.RouletteGoingOn()) Net.Rpc(sp, "GetAndSyncRandomRotationRPC", e.Player, sp.extraSpins, sp.targetAngleDegrees);
            if (st == EnemySpinny.State.Charge || st == EnemySpinny.State.ChargeCooldown) return;
        }
        Net.Rpc(sp, "UpdateStateRPC", e.Player, st);
    }

    /// <summary>
    /// Only these three Oogly states are replayed; an Oogly in any other state gets no closure.
    /// </summary>
    private static bool OoglyStable(EnemyOogly.State s) =>
        s == EnemyOogly.State.Chase180Delay || s == EnemyOogly.State.ChaseLaugh12 || s == EnemyOogly.State.Attack;
}
