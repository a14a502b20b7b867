/*
 * Builds, on the host only, a lazy sequence of deferred actions that replay enemy state to one
 * joiner through RPCs aimed at that joiner alone. Build filters enemies when it enumerates them,
 * but each action reads the enemy's fields again when it runs, so the joiner gets the values
 * current at that moment. The head grabber's two actions share one captured flag, so the second
 * one depends on the first having run and succeeded. Slow mouth actions are chosen by the state
 * read in Build, and the attached case checks that state again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps {
    // Enemy states a joiner would otherwise miss: Elsa's size, Bombhead's grown head, a head grabber's
    // target, grabbed enemies, tick health and bloat, slow mouth attachment and chase target, freeze,
    // and bang's head and voice pitch. Each action re-checks that the enemy is still live.
    internal sealed class StickyEnemiesStep : ICatchUpStep {
        public CatchUpStage Stage => CatchUpStage.Generated;
        public int Order => 730;
        public string Name => "Sticky.Enemies";

        public IEnumerable<Action> Build(JoinEntry e) {
            // A non-host yields no actions and never enumerates any enemy.
            if (!Net.IsHost) { yield break; }
            foreach (EnemyElsa x in StickyUtil.All<EnemyElsa>()) {
                if (StickyUtil.EnemyLive(x)) {
                    yield return () => {
                        if (!StickyUtil.EnemyLive(x)) { return; }
                        // A small Elsa always gets TransformBigToSmallRPC and the action returns,
                        // so the big branch below runs only while IsBig holds.
                        if (!x.IsBig()) { Net.Rpc(x, "TransformBigToSmallRPC", e.Player, false); return; }
                        // The grow RPC is skipped when StickyUtil.SeenLive reports the "big" key
                        // for this joiner and enemy.
                        if (!StickyUtil.SeenLive(e, x, "big")) { Net.Rpc(x, "TransformSmallToBigRPC", e.Player); }
                    };
                }
            }
            foreach (EnemyBombThrower x in StickyUtil.All<EnemyBombThrower>()) {
                if (StickyUtil.EnemyLive(x) && x.headGrown) { yield return () => { if (StickyUtil.EnemyLive(x) && x.headGrown) { Net.Rpc(x, "HeadGrownSetRPC", e.Player, true); } }; }
            }
            foreach (EnemyHeadGrabber x in StickyUtil.All<EnemyHeadGrabber>()) {
                if (!StickyUtil.EnemyLive(x) || !x.headTargetActive) { continue; }
                // Each loop iteration gets its own flag, shared only by the two closures yielded
                // for this grabber.
                bool sent = false;
                yield return () => {
                    PlayerDeathHead h = x.headTarget;
                    if (!StickyUtil.EnemyLive(x) || !x.headTargetActive || h == null || h.photonView == null) { return; }
                    PlayerAvatar a = h.playerAvatar;
                    // Heads of the joiner's own avatar, or of an avatar JoinTracker still lists as
                    // pending, are not sent, and the flag stays false.
                    if (a == null || a.photonView == null || a.photonView.Owner == e.Player || JoinTracker.IsPending(a)) { return; }
                    // Holds Net.Rpc's result, so a failed send also blocks the activation RPC that
                    // follows.
                    sent = Net.Rpc(x, "UpdateHeadTargetRPC", e.Player, h.photonView.ViewID);
                };
                // Only once the target went through.
                yield return () => { if (sent && StickyUtil.EnemyLive(x) && x.headTargetActive && x.headTarget != null) { Net.Rpc(x, "UpdateHeadTargetActiveRPC", e.Player, true); } };
            }
            foreach (EnemyRigidbody x in StickyUtil.All<EnemyRigidbody>()) {
                if (StickyUtil.EnemyLive(x) && x.grabbed) { yield return () => { if (StickyUtil.EnemyLive(x) && x.grabbed) { Net.Rpc(x, "GrabbedSetRPC", e.Player, true); } }; }
            }
            foreach (EnemyTick x in StickyUtil.All<EnemyTick>()) {
                if (!StickyUtil.EnemyLive(x)) { continue; }
                // Health and bloat collider go out as two separate actions, each carrying the
                // value read when it runs.
                yield return () => { if (StickyUtil.EnemyLive(x)) { Net.Rpc(x, "UpdateSyncedHealthRPC", e.Player, x.syncedHealth); } };
                yield return () => { if (StickyUtil.EnemyLive(x)) { Net.Rpc(x, "UpdateBloatColliderRPC", e.Player, x.bloatColliderActive); } };
            }
            foreach (EnemySlowMouth x in StickyUtil.All<EnemySlowMouth>()) {
                if (!StickyUtil.EnemyLive(x)) { continue; }
                // This build-time state only chooses which action to queue. The attached action
                // reads the state again, and the chase action checks it again.
                EnemySlowMouth.State st = x.currentState;
                if (SlowMouthAttachedState(st)) { yield return () => SlowMouthAttached(x, e); }
                else if (SlowMouthChaseState(st)) {
                    // A chasing mouth: point the joiner's copy at the current target.
                    yield return () => { if (StickyUtil.EnemyLive(x) && SlowMouthChaseState(x.currentState)) { SlowMouthTarget(x, e); } };
                }
            }
            foreach (Enemy x in StickyUtil.All<Enemy>()) {
                // The timer is read when the action runs, so the joiner gets the remaining freeze
                // time, not the value seen in Build.
                if (StickyUtil.EnemyLive(x) && x.FreezeTimer > 0f) { yield return () => { if (StickyUtil.EnemyLive(x) && x.FreezeTimer > 0f) { Net.Rpc(x, "FreezeRPC", e.Player, x.FreezeTimer); } }; }
            }
            // Bang's head choice and voice pitch; inactive ones included.
            foreach (EnemyBang x in StickyUtil.AllIncludingInactive<EnemyBang>()) {
                if (x != null) {
                    yield return () => BangHead(x, e);
                    yield return () => {
                        // With no animator or no idle-breaker sound, no pitch is sent.
                        Sound y = x != null && x.anim != null ? x.anim.soundIdleBreaker : null;
                        if (y != null) { Net.Rpc(x, "SetVoicePitchRPC", e.Player, y.Pitch); }
                    };
                }
            }
        }

        private static bool SlowMouthAttachedState(EnemySlowMouth.State s) =>
            s == EnemySlowMouth.State.Attach || s == EnemySlowMouth.State.AttachHoldStill;              // 9, 10

        private static bool SlowMouthChaseState(EnemySlowMouth.State s) =>
            s == EnemySlowMouth.State.Chase    // 7
            || s == EnemySlowMouth.State.TargetPlayer   // 16
            || s == EnemySlowMouth.State.Close   // 13
            || s == EnemySlowMouth.State.Detach   // 14
            || s == EnemySlowMouth.State.Charge;   // 8

        /// <summary>
        /// Returns false when the target is missing, disabled, the joiner's own avatar, or pending.
        /// It returns true only when Net.Rpc reports success, and SlowMouthAttached uses that as
        /// its gate.
        /// </summary>
        private static bool SlowMouthTarget(EnemySlowMouth sm, JoinEntry e) {
            PlayerAvatar a = sm.playerTarget;
            if (a == null || a.isDisabled || a.photonView == null || a.photonView.Owner == e.Player || JoinTracker.IsPending(a)) { return false; }
            return Net.Rpc(sm, "UpdatePlayerTargetRPC", e.Player, a.photonView.ViewID);
        }

        private static void SlowMouthAttached(EnemySlowMouth sm, JoinEntry e) {
            if (!StickyUtil.EnemyLive(sm)) { return; }
            EnemySlowMouth.State st = sm.currentState;                 // re-read inside the action: the state may have moved since Build
            if (!SlowMouthAttachedState(st) || !SlowMouthTarget(sm, e)) { return; }
            // Leaves the joiner in the state read above. With Attach the sends are AttachHoldStill
            // then Attach, and with AttachHoldStill a third send of AttachHoldStill follows.
            Net.Rpc(sm, "UpdateStateRPC", e.Player, EnemySlowMouth.State.AttachHoldStill);
            Net.Rpc(sm, "UpdateStateRPC", e.Player, EnemySlowMouth.State.Attach);
            if (st == EnemySlowMouth.State.AttachHoldStill) { Net.Rpc(sm, "UpdateStateRPC", e.Player, EnemySlowMouth.State.AttachHoldStill); }
        }

        // Sends the head only when exactly one head object is present.
        private static void BangHead(EnemyBang bang, JoinEntry e) {
            // Skipped when SeenLive reports the "head" key for this joiner and this Bang.
            if (bang == null || bang.headObjects == null || StickyUtil.SeenLive(e, bang, "head")) { return; }
            int active = -1;
            int live = 0;
            // Counts non-null head slots and keeps the last index found. For example, [null, obj,
            // null] gives live 1 and active 1, so SetHeadRPC(1) is sent. Two non-null slots give
            // live 2, and nothing is sent.
            for (int i = 0; i < bang.headObjects.Length; i++) {
                if (bang.headObjects[i] == null) { continue; }
                active = i;
                live++;
            }
            if (live == 1) { Net.Rpc(bang, "SetHeadRPC", e.Player, active); }
        }
    }
}
