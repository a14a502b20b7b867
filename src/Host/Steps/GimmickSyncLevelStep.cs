/*
 * Builds the catch-up actions that replay level gimmick state to one joining player, and does so
 * only on the host. Build chains three lazy generators in a fixed order: riding locks on frozen or
 * broken floors, then activated animatronic scenes, then Halloween towers. Each yielded delegate
 * runs later than it was built, so it checks the live object again before it sends any RPC. An
 * animatronic scene is skipped when GimmickSync.ReachedGenerated reports its "activate" WorldClock
 * stamp as reached for this joiner.
 */
using System;
using System.Collections.Generic;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    // Level-world gimmicks: activated script lights, frozen floors, armed towers.
    internal sealed class GimmickSyncLevelStep : ICatchUpStep
    {
        public GimmickSyncLevelStep() { GimmickSync.Init(); }

        public CatchUpStage Stage { get { return CatchUpStage.Generated; } }
        public int Order { get { return 780; } }
        public string Name { get { return "Gimmick.Level"; } }

        public IEnumerable<Action> Build(JoinEntry e)
        {
            // On a non-host the whole enumeration is empty, so none of the three generators run.
            if (!Net.IsHost) yield break;

            foreach (Action a in KeepFrozen(e)) yield return a;
            foreach (Action a in ActivatedScripts(e)) yield return a;
            foreach (Action a in HalloweenTowers(e)) yield return a;
        }

        // Objects on frozen or broken floors keep riding disabled.
        private static IEnumerable<Action> KeepFrozen(JoinEntry e)
        {
            foreach (BreakableFloor floor in StickyUtil.All<BreakableFloor>())
            {
                if (floor == null || floor.physGrabObjects == null) continue;
                // Only floors in the Freeze or Broken state are replayed; any other state leaves
                // its objects alone.
                if (floor.stateCurrent != BreakableFloor.State.Freeze && floor.stateCurrent != BreakableFloor.State.Broken) continue;
                foreach (PhysGrabObject o in floor.physGrabObjects)
                {
                    if (o != null && o.physRidingDisabled)
                    {
                        PhysGrabObject grab = o;
                        yield return delegate
                        {
                            // The flag is checked again when the delegate runs, so an object that
                            // was destroyed or let go in the meantime gets no stale lock.
                            if (grab != null && grab.physRidingDisabled && grab.photonView != null)
                                Net.Rpc(grab.photonView, "PhysRidingDisabledRPC", e.Player, true);
                        };
                    }
                }
            }
        }

        // Script lights replay activation and host's current clip.
        private static IEnumerable<Action> ActivatedScripts(JoinEntry e)
        {
            foreach (AnimatronicScene sc in StickyUtil.All<AnimatronicScene>())
            {
                // Inactive scenes, and scenes whose activation ReachedGenerated reports as already
                // reached, get no action.
                if (sc == null || !sc.active || GimmickSync.ReachedGenerated(e, WorldClock.At(sc, "activate"))) continue;
                yield return delegate
                {
                    if (!StickyUtil.Live(sc) || !sc.active || sc.clips == null) return;
                    // The joiner must step through every clip up to the host's current one. For
                    // example, activeIndex 2 gives three NextClipRPC calls after ActivateRPC.
                    int advances = sc.activeIndex + 1;
                    // An activeIndex of -1 gives 0 advances, and an index past the clip list gives
                    // too many; both cases send nothing.
                    if (advances <= 0 || advances > sc.clips.Count) return;

                    // Clip advances are only sent when the activation RPC itself went out, so the
                    // joiner never gets clips for a scene it never activated.
                    if (!Net.Rpc(sc, "ActivateRPC", e.Player)) return;
                    for (int i = 0; i < advances; i++)
                        Net.Rpc(sc, "NextClipRPC", e.Player);
                };
            }
        }

        // Halloween towers replay host's act.
        private static IEnumerable<Action> HalloweenTowers(JoinEntry e)
        {
            // Towers are only replayed during the Halloween event and inside a level run.
            if (!SemiFunc.GameEventIsHalloween() || !SemiFunc.RunIsLevel()) yield break;

            foreach (ExtractionHalloweenTower t in StickyUtil.All<ExtractionHalloweenTower>())
            {
                if (t == null) continue;
                yield return delegate { Tower(t, e); };
            }
        }

        private static void Tower(ExtractionHalloweenTower t, JoinEntry e)
        {
            if (!StickyUtil.Live(t) || !t.isActiveAndEnabled || !t.setup) return;

            // A tower that is staging with its reward not yet accepted has its state history
            // replayed before the staging state.
            if (t.currentState == ExtractionHalloweenTower.State.Staging && !t.rewardAccepted)
            {
                double now = PhotonNetwork.Time;
                if (t.rewardUsed)
                {
                    // When the reward was used, the joiner steps through UnusedRewards and then
                    // UsedRewards, both stamped with the current network time.
                    Net.Rpc(t, "HalloweenStateRPC", e.Player, (int)ExtractionHalloweenTower.State.UnusedRewards, now);
                    Net.Rpc(t, "HalloweenStateRPC", e.Player, (int)ExtractionHalloweenTower.State.UsedRewards, now);
                }
                // Staging is sent last with the host's original start time, so the joiner's stage
                // timer lines up with the host's.
                Net.Rpc(t, "HalloweenStateRPC", e.Player, (int)ExtractionHalloweenTower.State.Staging, t.stateStartedTime);
            }

            // Pillar lights are sent whatever the tower state, as long as the count is not
            // negative.
            if (t.pillarLightCount >= 0)
                Net.Rpc(t, "HalloweenPillarLightsRPC", e.Player, t.pillarLightCount);
        }
    }
}
