/*
 * On the host, sends a joiner short-lived copies of filler objects that were recorded as destroyed
 * at prop switches. Each copy goes out as raw event 202, using the recorded instantiation
 * hashtable with key 0 holding the prefab, key 1 the position and key 4 the view ids. A Ghost
 * entry in a shared static list tracks each copy. A copy is removed with event 204 when the joiner
 * reports its switch setup ready, when the cleanup step times out, when the host allocates one of
 * its view ids, or after six seconds. PropSwitchGhostStep sends the copies, and
 * PropSwitchGhostCleanupStep later clears what remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using LateJoin.Host;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    internal static class PropSwitchGhosts
    {
        /// <summary>
        /// Pause the send step takes after sending; it is also added to the cleanup deadline.
        /// </summary>
        internal const float GapSeconds = 0.5f;
        /// <summary>
        /// Expire removes ghosts this old. It runs at the start of Send and in both patches.
        /// </summary>
        private const float MaxLifeSeconds = 6f;
        /// <summary>
        /// Distances under 0.1 units count as the same spot when matching recorded events and live
        /// objects to volumes.
        /// </summary>
        private const float Tolerance = 0.1f;

        internal sealed class Ghost
        {
            internal int Actor, Level;
            internal int Id;
            /// <summary>
            /// Every view id the ghost's event claims, or just Id when the event has none; used to
            /// spot host reuse.
            /// </summary>
            internal int[] Ids;
            internal string Prefab;
            internal float SentAt;
        }

        private static readonly List<Ghost> Live = new List<Ghost>();

        /// <summary>
        /// A static constructor runs on first use of the class. These handlers clear the list
        /// without sending any destroy events.
        /// </summary>
        static PropSwitchGhosts()
        {
            JoinTracker.NewLevel += Live.Clear;
            JoinTracker.Dropped += e => Live.RemoveAll(g => g.Actor == e.Actor);
            JoinTracker.SignalsReset += e => Live.RemoveAll(g => g.Actor == e.Actor);
        }

        /// <summary>
        /// Requires the config entry to be on, and the joiner to be neither Modded nor flagged for
        /// live module receipt.
        /// </summary>
        internal static bool Enabled(JoinEntry e) =>
            Net.IsHost && Cfg.PropSwitchGhost != null && Cfg.PropSwitchGhost.Value &&
            e != null && !e.Modded && !e.SkipModuleReplay;

        internal static bool AnyFor(int actor) => Live.Exists(g => g.Actor == actor);

        /// <summary>
        /// Returns -1 when the actor has no ghosts. Ghosts sent at 10.2 and 10.9 give 10.9.
        /// </summary>
        internal static float LastSentAt(int actor)
        {
            float at = -1f;
            foreach (Ghost g in Live)
            {
                if (g.Actor == actor && g.SentAt > at)
                {
                    at = g.SentAt;
                }
            }
            return at;
        }

        internal static int Send(JoinEntry e)
        {
            // Expiring first removes stale ghosts from Live, so their ids no longer block IdsFree.
            Expire();
            ValuableDirector vd = ValuableDirector.instance;
            RoundDirector rd = RoundDirector.instance;
            if (vd == null || rd == null || !vd.setupComplete)
            {
                return 0;
            }
            List<(int ViewId, ExitGames.Client.Photon.Hashtable Event)> snap =
                LateJoin.Host.Cache.InstantiateRecorder.DestroyedSwitchFillers();
            if (snap.Count == 0)
            {
                return 0;
            }
            // Ids in ChildDestroyLog are treated as taken.
            HashSet<int> destroyed = new HashSet<int>();
            foreach (LateJoin.Host.Cache.ChildDestroyLog.Rec r in LateJoin.Host.Cache.ChildDestroyLog.Snapshot())
            {
                destroyed.Add(r.ViewId);
            }

            // Stops one recorded event from being sent for two volumes in the same call.
            HashSet<int> used = new HashSet<int>();
            int layers = (int)SemiFunc.LayerMaskGetPlayersAndPhysObjects();
            int count = 0;
            foreach (ValuablePropSwitch sw in UnityEngine.Object.FindObjectsByType<ValuablePropSwitch>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Inactive switches are found too, but skipped unless set up with an active
                // ValuableParent.
                if (sw == null || !sw.SetupComplete || sw.ValuableParent == null ||
                    !sw.ValuableParent.activeInHierarchy)
                {
                    continue;
                }
                ValuableVolume[] vols =
                    sw.ValuableParent.GetComponentsInChildren<ValuableVolume>(false);
                // A switch with a live valuable or cosmetic object at any of its volumes counts as
                // filled and gets no ghost.
                if (vols.Length == 0 || AnyLiveFiller(vols, vd, rd))
                {
                    continue;
                }
                foreach (ValuableVolume v in vols)
                {
                    int at = -1;
                    // Picks the first recorded event that is unused, sits within tolerance of this
                    // volume, and has all of its ids free.
                    for (int i = 0; i < snap.Count; i++)
                    {
                        (int vid, ExitGames.Client.Photon.Hashtable ev) = snap[i];
                        if (used.Contains(vid) || !(ev[(byte)1] is Vector3 pos) ||
                            Vector3.Distance(pos, v.transform.position) >= Tolerance)
                        {
                            continue;
                        }
                        if (!IdsFree(vid, ev, destroyed))
                        {
                            continue;
                        }
                        at = i;
                        break;
                    }
                    if (at < 0)
                    {
                        continue;
                    }
                    // If the volume's box overlaps players or physics objects, the whole switch is
                    // abandoned (break rather than continue).
                    if (v.OverlapBoxCheck(layers).Length > 0)
                    {
                        Log.Debug($"switch at {sw.transform.position}: spot taken, no ghost");
                        break;
                    }
                    (int viewId, ExitGames.Client.Photon.Hashtable ghost) = snap[at];
                    // Key 6 is restamped with the current server time before the event is reused.
                    ghost[(byte)6] = PhotonNetwork.ServerTimestamp;
                    // On a failed send, the call stops and returns the count so far; no Ghost is
                    // recorded for this one.
                    if (!Net.RawEvent(202, ghost, e.Player, Photon.Realtime.EventCaching.DoNotCache))
                    {
                        return count;
                    }
                    used.Add(viewId);
                    Live.Add(new Ghost
                    {
                        Actor = e.Actor, Level = JoinTracker.LevelSerial, Id = viewId,
                        Ids = AllIds(viewId, ghost), Prefab = ghost[(byte)0] as string,
                        SentAt = Time.realtimeSinceStartup,
                    });
                    count++;
                    Log.Debug($"ghost {ghost[(byte)0]} ({viewId}) for {e.Name} at {v.transform.position}");
                    // At most one ghost is sent per switch.
                    break;
                }
            }
            if (count > 0)
            {
                Log.Info($"{count} prop-switch ghost(s) for {e.Name}");
            }
            return count;
        }

        /// <summary>
        /// Walks backward so RemoveAt does not skip entries. The log counts only successful destroy
        /// sends.
        /// </summary>
        internal static void Despawn(int actor, string why)
        {
            int n = 0;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Ghost g = Live[i];
                if (g.Actor != actor)
                {
                    continue;
                }
                Live.RemoveAt(i);
                if (Kill(g))
                {
                    n++;
                }
            }
            if (n > 0)
            {
                Log.Debug($"removed {n} ghost(s) from actor {actor} ({why})");
            }
        }

        /// <summary>
        /// Any ghost holding the newly allocated id is removed and destroyed on its joiner, leaving
        /// the id to the host's new object.
        /// </summary>
        internal static void OnAllocated(int viewId)
        {
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Ghost g = Live[i];
                if (Array.IndexOf(g.Ids, viewId) < 0)
                {
                    continue;
                }
                Live.RemoveAt(i);
                Kill(g);
                Log.Info($"ghost {g.Prefab} ({g.Id}) removed early from actor {g.Actor}: " +
                           $"the host reused its view id {viewId}");
            }
        }

        /// <summary>
        /// A ghost sent at 10.0 expires at 16.0, since 6.0 is not less than MaxLifeSeconds.
        /// </summary>
        internal static void Expire()
        {
            float now = Time.realtimeSinceStartup;
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Ghost g = Live[i];
                if (now - g.SentAt < MaxLifeSeconds)
                {
                    continue;
                }
                Live.RemoveAt(i);
                Kill(g);
                Log.Debug($"ghost {g.Prefab} ({g.Id}) expired on actor {g.Actor}");
            }
        }

        /// <summary>
        /// The destroy is skipped if the level has changed or the actor is gone. Only the ghost's
        /// main Id goes in key 0.
        /// </summary>
        private static bool Kill(Ghost g)
        {
            if (g.Level != JoinTracker.LevelSerial)
            {
                return false;
            }
            Photon.Realtime.Player target = Net.PlayerByActor(g.Actor);
            return target != null && Net.RawEvent(204,
                new ExitGames.Client.Photon.Hashtable { { (byte)0, g.Id } }, target,
                Photon.Realtime.EventCaching.DoNotCache);
        }

        /// <summary>
        /// A volume counts as filled by a valuable of the same volume type spawned within
        /// tolerance, or by a cosmetic object whose debug display has that volume type and spawned
        /// within tolerance.
        /// </summary>
        private static bool AnyLiveFiller(ValuableVolume[] volumes, ValuableDirector vd, RoundDirector rd)
        {
            foreach (ValuableVolume v in volumes)
            {
                if (v == null)
                {
                    continue;
                }
                Vector3 pos = v.transform.position;
                foreach (ValuableObject vo in vd.valuableList)
                {
                    if (vo != null && vo.volumeType == v.VolumeType &&
                        Vector3.Distance(vo.spawnPosition, pos) < Tolerance)
                    {
                        return true;
                    }
                }
                foreach (CosmeticWorldObject cw in rd.cosmeticWorldObjects)
                {
                    if (cw != null && cw.valuableVolumeDebugDisplay != null &&
                        cw.valuableVolumeDebugDisplay.VolumeType == v.VolumeType &&
                        Vector3.Distance(cw.spawnPosition, pos) < Tolerance)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a copy of the event's id array, or just the given id when key 4 is missing or
        /// empty.
        /// </summary>
        private static int[] AllIds(int id, ExitGames.Client.Photon.Hashtable ev) =>
            ev[(byte)4] is int[] ids && ids.Length > 0 ? (int[])ids.Clone() : new[] { id };

        // An id is not free while it is still in use in the scene, logged as destroyed,
        // or held by another ghost.
        private static bool IdsFree(
            int id, ExitGames.Client.Photon.Hashtable ev, HashSet<int> destroyed)
        {
            // One taken id rejects the whole event; for example, ids {1001, 1002} with 1002 still
            // in the scene fail.
            foreach (int newId in AllIds(id, ev))
            {
                if (newId == 0 || PhotonView.Find(newId) != null ||
                    destroyed.Contains(newId) || Live.Exists(g => Array.IndexOf(g.Ids, newId) >= 0))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Sends ghosts once per level for a joiner, then pauses briefly if any went out.
    /// </summary>
    internal sealed class PropSwitchGhostStep : ICatchUpStep
    {
        public CatchUpStage Stage => CatchUpStage.InScene;
        public int Order => 445;
        public string Name => "Level.PropSwitchGhosts";

        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!PropSwitchGhosts.Enabled(e))
            {
                yield break;
            }
            int level = JoinTracker.LevelSerial;
            int sent = 0;
            yield return () =>
            {
                // Skipped once the volumes key for this level is spent; the ghosts key limits
                // sending to once per level.
                if (e.Spent($"volumes:{level}") || !e.Once($"ghosts:{level}"))
                {
                    return;
                }
                sent = PropSwitchGhosts.Send(e);
            };
            // Reads sent after the action above has run, which assumes the runner invokes each
            // action before advancing the enumerator.
            if (sent == 0)
            {
                yield break;
            }
            float until = Time.realtimeSinceStartup + PropSwitchGhosts.GapSeconds;
            while (Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
        }
    }

    /// <summary>
    /// Waits for the joiner's ghosts to be removed, then despawns any that remain.
    /// </summary>
    internal sealed class PropSwitchGhostCleanupStep : ICatchUpStep
    {
        private const float WaitSeconds = 5f;

        public CatchUpStage Stage => CatchUpStage.InScene;
        public int Order => 890;
        public string Name => "Level.PropSwitchGhostsDone";

        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost || !PropSwitchGhosts.AnyFor(e.Actor))
            {
                yield break;
            }
            // A last send at 20.0 gives a deadline of 25.5.
            float until = PropSwitchGhosts.LastSentAt(e.Actor) + PropSwitchGhosts.GapSeconds + WaitSeconds;
            while (PropSwitchGhosts.AnyFor(e.Actor) && Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
            yield return () =>
                PropSwitchGhosts.Despawn(e.Actor, "before the loading screen is released");
        }
    }

    /// <summary>
    /// When a remote joiner's switch-ready RPC runs on the host, its ghosts are removed and stale
    /// ones are expired. Exceptions are logged rather than thrown.
    /// </summary>
    [HarmonyPatch(typeof(ValuableDirector), "VolumesAndSwitchReadyRPC")]
    internal static class PropSwitchGhostReady
    {
        [HarmonyPostfix]
        private static void Postfix(PhotonMessageInfo _info)
        {
            try
            {
                if (!Net.IsHost || _info.Sender == null || _info.Sender.IsLocal)
                {
                    return;
                }
                PropSwitchGhosts.Despawn(_info.Sender.ActorNumber, "its switch setup is done");
                PropSwitchGhosts.Expire();
            }
            catch (Exception ex)
            {
                Log.Warn("ghost removal failed: " + ex.GetBaseException().Message);
            }
        }
    }

    [LatePatch]
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.AllocateViewID), new[] { typeof(int) })]
    internal static class PropSwitchGhostAllocateGuard
    {
        // Only scene-owned allocations (owner 0) with a nonzero result are checked against ghost
        // ids.
        [HarmonyPostfix]
        private static void Postfix(int ownerId, int __result)
        {
            try
            {
                if (ownerId != 0 || __result == 0 || !Net.IsHost)
                {
                    return;
                }
                PropSwitchGhosts.OnAllocated(__result);
                PropSwitchGhosts.Expire();
            }
            catch (Exception ex)
            {
                Log.Warn("ghost id guard failed: " + ex.GetBaseException().Message);
            }
        }
    }
}
