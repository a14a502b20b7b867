/*
 * Replays triggered traps to one joiner on the host: bottle traps, chomp books, a batched list of
 * triggered brooms and, when enabled, per-broom breaks. Build captures the level serial and the
 * join attempt up front. These values go into the e.Once keys and into the delayed chomp-book
 * stop, so work left over from an earlier level or attempt is dropped. A chomp book gets a start
 * RPC right away and a stop RPC from a coroutine BookStopDelay seconds later. A trap is skipped
 * when GimmickSync.ReachedGenerated reports its WorldClock stamp as reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LateJoin.Core;
using LateJoin.Host.Cache;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    // Level traps: bottles, chomp books and brooms; broom break is opt-in.
    internal sealed class GimmickSyncTrapsStep : ICatchUpStep
    {
        /// <summary>
        /// Delay in real-time seconds between the chomp book start RPC and its stop RPC.
        /// </summary>
        private const float BookStopDelay = 1.5f;

        public GimmickSyncTrapsStep() { GimmickSync.Init(); }

        public CatchUpStage Stage { get { return CatchUpStage.Generated; } }
        public int Order { get { return 770; } }
        public string Name { get { return "Gimmick.Traps"; } }

        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost) yield break;

            // Captured once at build time. SendBookStop compares them again after the delay.
            int level = JoinTracker.LevelSerial;
            int attempt = e.Attempt;

            foreach (BottleTrap b in StickyUtil.All<BottleTrap>())
            {
                // Traps whose "trapStart" stamp ReachedGenerated reports as reached are skipped.
                if (b == null || !b.trapTriggered || Live(e, b)) continue;
                yield return delegate
                {
                    if (StickyUtil.Live(b) && b.trapTriggered)
                        Net.Rpc(b, "TrapStartRPC", e.Player);
                };
            }

            foreach (ChompBookTrap c in StickyUtil.All<ChompBookTrap>())
            {
                if (c == null || !c.trapTriggered || Live(e, c)) continue;
                yield return delegate
                {
                    if (!StickyUtil.Live(c) || !c.trapTriggered) return;
                    // The stop is only scheduled when the start RPC was sent and the host's own
                    // book is no longer active.
                    if (!Net.Rpc(c, "TrapStartRPC", e.Player)) return;
                    // RPC only opens the book; the stop follows after a delay.
                    if (!c.trapActive && Plugin.Instance != null)
                        Plugin.Instance.StartCoroutine(StopBookLater(e, c, level, attempt));
                };
            }

            // Compact list of triggered brooms.
            yield return delegate
            {
                // Broom ids are collected when the delegate runs rather than at build time, and
                // view id 0 is left out.
                List<int> ids = new List<int>();
                foreach (WizardBroomValuable bw in StickyUtil.All<WizardBroomValuable>())
                {
                    if (bw == null || !bw.trapTriggered) continue;
                    PhotonView pv = bw.GetComponent<PhotonView>();
                    if (pv != null && pv.ViewID != 0) ids.Add(pv.ViewID);
                }
                // Nothing is sent for an empty list, or when e.Once rejects the key. For example,
                // level 4 attempt 2 uses the key "GimmickBrooms:4:2".
                if (ids.Count == 0 || !e.Once(string.Format("GimmickBrooms:{0}:{1}", level, attempt))) return;
                // Payload is the brooms tag, the level name and the broom view ids.
                if (ModChannel.Send(ModChannel.Kind.Gimmicks, new object[] { GimmickSync.SubBrooms, GimmickSync.LevelName(), ids.ToArray() }, e.Player))
                    Log.Debug(string.Format("sent {0} triggered brooms to {1}", ids.Count, e.Name));
            };

            // Per-broom breaks follow only when BroomBreak is enabled. SendBroomBreak checks the
            // setting again when it runs.
            if (!Cfg.BroomBreak.Value) yield break;

            foreach (WizardBroomValuable w in StickyUtil.All<WizardBroomValuable>())
            {
                if (w == null || !w.trapTriggered || GimmickSync.ReachedGenerated(e, WorldClock.At(w, "broomTrigger"))) continue;
                yield return delegate { SendBroomBreak(e, w, level, attempt); };
            }
        }

        private static void SendBroomBreak(JoinEntry e, WizardBroomValuable w, int level, int attempt)
        {
            if (!Cfg.BroomBreak.Value || !StickyUtil.Live(w) || !w.trapTriggered) return;
            PhysGrabObjectImpactDetector det = w.GetComponent<PhysGrabObjectImpactDetector>();
            PhysGrabObject pg = w.GetComponent<PhysGrabObject>();
            PhotonView pv = w.GetComponent<PhotonView>();
            if (det == null || pg == null || pv == null || pv.ViewID == 0) return;
            // Adding the view id to the key lets each broom be handled on its own within one level
            // and attempt.
            if (!e.Once(string.Format("BroomBreak:{0}:{1}:{2}", level, attempt, pv.ViewID))) return;
            // Sends the break with the heavy break level at the object's center point.
            if (Net.Rpc(det, "BreakRPC", e.Player, 0f, pg.centerPoint, det.breakLevelHeavy, true))
                Log.Debug("broom " + w.name + " opened for " + e.Name);
        }

        private static bool Live(JoinEntry e, Trap t) { return GimmickSync.ReachedGenerated(e, WorldClock.At(t, "trapStart")); }

        // Chomp book gets a stop after a short delay.
        private static IEnumerator StopBookLater(JoinEntry e, ChompBookTrap c, int level, int attempt)
        {
            // Real-time wait, so a changed time scale does not stretch the delay.
            yield return new WaitForSecondsRealtime(BookStopDelay);
            SendBookStop(e, c, level, attempt);
        }

        private static void SendBookStop(JoinEntry e, ChompBookTrap c, int level, int attempt)
        {
            // This runs from a coroutine, so any exception is caught and logged at debug level.
            try
            {
                // Nothing is sent if the host role, the joiner's room membership, the level or the
                // attempt changed during the delay.
                if (!Net.IsHost || !Net.InRoom(e.Player) || JoinTracker.LevelSerial != level || e.Attempt != attempt) return;
                // If the host's book became active again, it is not stopped.
                if (!StickyUtil.Live(c) || !c.trapTriggered || c.trapActive) return;
                if (Net.Rpc(c, "TrapStopRPC", e.Player))
                    Log.Debug("chomp book stop to " + e.Name + " (" + c.name + ")");
            }
            catch (Exception ex) { Log.Debug("chomp book stop: " + ex.GetBaseException().Message); }
        }
    }
}
