/*
 * Wraps the patched service's late-sync coroutine on the host so that it runs only after the
 * joining player's level is built. Prepare enables the patch only when the compat flag is set and
 * the four-argument LateSyncPlayer overload resolves. The postfix then replaces the returned
 * enumerator with Defer. Defer polls readiness, waits a margin, refreshes the caller's team
 * snapshot dictionary in place, and then steps the original coroutine by hand. If the avatar is
 * gone by then, Requeue calls the service's queue by reflection and records the actor in Requeued,
 * and the next postfix consumes that record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Realtime;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    /// <summary>Holds SharedUpgradesPlus' late sync of a joiner (LateSyncPlayer)
    /// until the joiner's level is built (capped), plus a short margin, then
    /// refreshes the team snapshot in place and runs the original coroutine.
    /// If the avatar is gone before the release, the joiner is re-queued in
    /// SharedUpgradesPlus for a fresh share at the next level.</summary>
    [LatePatch]
    [HarmonyPatch]
    internal static class SharedUpgradesLateSyncDefer
    {
        /// <summary>
        /// Holds actors marked by Requeue. The postfix removes an actor's mark on that actor's next
        /// call, so each re-queue lets exactly one later call be deferred even when the player is
        /// untracked.
        /// </summary>
        private static readonly HashSet<int> Requeued = new HashSet<int>();

        /// <summary>
        /// Real-time seconds of polling before the share is released even if the level never
        /// reports as built.
        /// </summary>
        private const float MaxWait = 150f;
        /// <summary>
        /// Extra wait after readiness: 1.5 s for tracked joiners and 3 s for players that were only
        /// re-queued.
        /// </summary>
        private const float Margin = 1.5f;
        private const float RequeuedMargin = 3f;

        /// <summary>
        /// Resolved by name on every access, so it is null when the type is not loaded; each caller
        /// checks for that.
        /// </summary>
        private static Type ServiceType
        {
            get { return AccessTools.TypeByName("SharedUpgradesPlus.Services.NetworkCallbackService"); }
        }

        /// <summary>The four-argument LateSyncPlayer overload; its presence gates this patch.</summary>
        private static MethodBase Target()
        {
            Type t = ServiceType;
            return t == null ? null : AccessTools.Method(t, "LateSyncPlayer", new[]
            {
                typeof(PlayerAvatar),
                typeof(string),
                typeof(Dictionary<string, int>),
                typeof(bool),
            });
        }

        /// <summary>
        /// Harmony calls Prepare before patching, and a false result skips this class, so the
        /// postfix never runs without the target overload.
        /// </summary>
        private static bool Prepare() { return Compat.SharedUpgradesPlus && Target() != null; }

        private static MethodBase TargetMethod() { return Target(); }

        /// <summary>Exceptions are caught and logged here.</summary>
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar avatar, string steamID, Dictionary<string, int> teamSnapshot, ref IEnumerator __result)
        {
            try
            {
                // Only the host defers, and a null enumerator has nothing to wrap.
                if (__result == null || avatar == null || !Net.IsHost) return;
                Player owner = avatar.photonView != null ? avatar.photonView.Owner : null;
                if (owner == null || owner.IsLocal) return;
                // Remove runs before the tracked check, so the mark is consumed on this call even
                // when the joiner is also tracked.
                bool requeued = Requeued.Remove(owner.ActorNumber);
                bool tracked = JoinTracker.Get(owner) != null;
                // Defer only tracked joiners and ones this patch re-queued.
                if (!tracked && !requeued) return;
                __result = Defer(__result, avatar, owner, tracked, steamID, teamSnapshot);
            }
            catch (Exception e) { Log.Warn("SharedUpgradesPlus late sync hold: " + e.Message); }
        }

        private static IEnumerator Defer(IEnumerator original, PlayerAvatar avatar,
            Player owner, bool tracked, string steamID,
            Dictionary<string, int> teamSnapshot)
        {
            // Real-time clocks and WaitForSecondsRealtime keep the hold independent of
            // Time.timeScale.
            float start = Time.realtimeSinceStartup;
            Log.Info("holding the SharedUpgradesPlus late-join share for " + owner.NickName + " until its level is built");
            // Polls every 0.25 s and stops as soon as the player is ready, the avatar or its
            // photonView is gone, hosting ends, or MaxWait passes.
            while (Alive(avatar) && Net.IsHost && Time.realtimeSinceStartup - start < MaxWait
                && !Ready(owner))
                yield return new WaitForSecondsRealtime(0.25f);

            // Pass 0 checks and then waits the margin, and pass 1 checks again after it, so a
            // leave or a lost avatar during the margin is caught. Example: a tracked joiner that
            // is ready at 4 s is released at about 5.5 s.
            for (int pass = 0; pass < 2; pass++)
            {
                if (!Net.IsHost || !Net.InRoom(owner)) yield break;
                // The owner is still in the room but the avatar is gone, so the wrapped coroutine
                // is dropped and a fresh share is queued instead.
                if (!Alive(avatar)) { Requeue(owner.ActorNumber); yield break; }
                if (pass == 0) yield return new WaitForSecondsRealtime(tracked ? Margin : RequeuedMargin);
            }

            Log.Debug(string.Format("releasing the SharedUpgradesPlus late-join share for {0} after {1:0.0}s",
                owner.NickName, Time.realtimeSinceStartup - start));
            // Runs just before release, so the shared maxima reflect the values at release time
            // rather than those at call time.
            RefreshTeamSnapshot(steamID, teamSnapshot, owner);
            // Run the wrapped coroutine with its nested waits intact.
            var frames = new Stack<IEnumerator>();
            frames.Push(original);
            // Manual trampoline: a yielded IEnumerator is pushed and stepped in place, as Unity
            // nests coroutines, while other yields go up to Unity's scheduler. A finished frame is
            // popped and its parent resumes.
            while (frames.Count > 0)
            {
                object current = null;
                bool moved;
                try
                {
                    // C# forbids yield return inside a try that has a catch, so the step happens
                    // here and its result is carried out in moved and current.
                    moved = frames.Peek().MoveNext();
                    if (moved) current = frames.Peek().Current;
                }
                catch (Exception e)
                {
                    // An exception at any depth ends the whole chain, including the parent frames.
                    Log.Warn("SharedUpgradesPlus late sync for " + owner.NickName + " failed: " + e.GetBaseException().Message);
                    yield break;
                }
                if (!moved) { frames.Pop(); continue; }

                var nested = current as IEnumerator;
                // CustomYieldInstruction implements IEnumerator, so it is excluded here and
                // yielded to Unity, which evaluates keepWaiting.
                if (nested != null && !(current is CustomYieldInstruction))
                    frames.Push(nested);
                else
                    yield return current;
            }
        }

        /// <summary>Replace the team maxima with a capture taken when this release
        /// commits, keeping the dictionary identity and changing only its contents.</summary>
        private static void RefreshTeamSnapshot(string steamID, Dictionary<string, int> teamSnapshot, Player owner)
        {
            if (teamSnapshot == null || string.IsNullOrEmpty(steamID)) return;
            try
            {
                Type type = AccessTools.TypeByName("SharedUpgradesPlus.Services.SnapshotService");
                MethodInfo snap = type == null ? null : AccessTools.Method(type, "SnapshotTeamMaxLevels", new[] { typeof(string) });
                Dictionary<string, int> fresh = snap == null ? null : snap.Invoke(null, new object[] { steamID }) as Dictionary<string, int>;
                // A missing method or a result that is not a dictionary leaves the old snapshot
                // untouched.
                if (fresh == null) return;
                // Clears and refills rather than reassigning, because the wrapped coroutine holds
                // this same dictionary reference.
                teamSnapshot.Clear();
                foreach (var item in fresh) teamSnapshot[item.Key] = item.Value;
                Log.Debug(string.Format("SharedUpgradesPlus team snapshot for {0} refreshed ({1} upgrades)", owner.NickName, fresh.Count));
            }
            catch (Exception e) { Log.Debug("SharedUpgradesPlus snapshot refresh failed: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// Unity's overloaded null check makes a destroyed avatar count as null here.
        /// </summary>
        private static bool Alive(PlayerAvatar avatar) { return avatar != null && avatar.photonView != null; }

        private static bool Ready(Player owner)
        {
            JoinEntry entry = JoinTracker.Get(owner);
            // A tracked joiner is ready once its phase has reached ModulesReady and its modules are
            // ready for the current level. Any other player falls back to the host's generator.
            if (entry != null) return Built(entry);
            LevelGenerator lg = LevelGenerator.Instance;
            return lg != null && lg.Generated;
        }

        private static bool Built(JoinEntry e)
        {
            // Comparing the level serial rejects a ModulesReady state left over from an earlier
            // level.
            return e.Phase >= JoinPhase.ModulesReady && e.ModulesReadyLevel == JoinTracker.LevelSerial;
        }

        private static void Requeue(int actor)
        {
            try
            {
                Type t = ServiceType;
                // Each lookup falls back to null, so a missing Instance, _queue or Joined member
                // ends the re-queue quietly without marking the actor.
                object instance = t == null ? null : AccessTools.Property(t, "Instance") == null
                    ? null : AccessTools.Property(t, "Instance").GetValue(null, null);
                object queue = instance == null ? null : AccessTools.Field(t, "_queue") == null
                    ? null : AccessTools.Field(t, "_queue").GetValue(instance);
                MethodInfo joined = queue == null ? null : AccessTools.Method(queue.GetType(), "Joined", new[] { typeof(int) });
                if (joined == null) return;
                joined.Invoke(queue, new object[] { actor });
                // Marked only after Joined returns without throwing.
                Requeued.Add(actor);
                Log.Debug(string.Format("SharedUpgradesPlus late sync for actor {0} re-queued for the next level", actor));
            }
            catch (Exception e) { Log.Debug("SharedUpgradesPlus re-queue failed: " + e.GetBaseException().Message); }
        }
    }
}
