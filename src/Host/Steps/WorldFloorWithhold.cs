/*
 * On the host, holds back breakable floor state changes from joiners that are still loading, and
 * delivers them only if such a joiner gets excluded. The Harmony prefix on BreakableFloor.StateSet
 * fans StateSetRPC out per player, leaves out the joiners Holds picks, and passes their Break or
 * Fell views to Record. Record starts one Watch coroutine per actor; it polls until the joiner
 * reaches Generated, leaves or is excluded, and only exclusion triggers Flush. Contains and
 * Replayed let catch-up code check and strike off views, and NewLevel and Dropped clear the
 * bookkeeping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    // Floor break states held back from joiners that are still loading; sent to them if they time out.
    internal static class FloorWithhold
    {
        /// <summary>
        /// Held-back floor view IDs per (actor, LevelSerial) pair, so a set from an earlier level
        /// is never read on the current one.
        /// </summary>
        static readonly Dictionary<ValueTuple<int, int>, HashSet<int>> Withheld =
            new Dictionary<ValueTuple<int, int>, HashSet<int>>();
        /// <summary>
        /// Actors with a running Watch coroutine; this keeps Record from starting a second one.
        /// </summary>
        static readonly HashSet<int> Watching = new HashSet<int>();

        static FloorWithhold()
        {
            JoinTracker.NewLevel += delegate { Withheld.Clear(); Watching.Clear(); };
            JoinTracker.Dropped += delegate(JoinEntry e)
            {
                if (e == null)
                {
                    return;
                }
                // Removes only the current level's set; NewLevel clears everything else.
                Withheld.Remove(new ValueTuple<int, int>(e.Actor, JoinTracker.LevelSerial));
            };
        }

        internal static void Init()
        {
        }

        /// <summary>
        /// A joiner is held while their phase is before Generated and they are not
        /// excluded.
        /// </summary>
        internal static bool Holds(Player p)
        {
            JoinEntry e = JoinTracker.Get(p);
            return e != null && e.Phase < JoinPhase.Generated && !e.Excluded;
        }

        /// <summary>
        /// Unlike Holds, also requires the joiner to be in the room. The prefix uses this as a
        /// quick check before splitting a send.
        /// </summary>
        internal static bool AnyHeld()
        {
            foreach (JoinEntry e in JoinTracker.Entries)
            {
                if (e != null && e.Phase < JoinPhase.Generated && !e.Excluded
                    && Net.InRoom(e.Player))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the view to each actor's set for the current level, where duplicates collapse. A
        /// watcher starts only the first time an actor is added, and only if Plugin.Instance exists
        /// to run it.
        /// </summary>
        internal static void Record(List<int> actors, int view)
        {
            int level = JoinTracker.LevelSerial;
            for (int i = 0; i < actors.Count; i++)
            {
                HashSet<int> set;
                if (!Withheld.TryGetValue(new ValueTuple<int, int>(actors[i], level), out set))
                {
                    Withheld[new ValueTuple<int, int>(actors[i], level)] = set = new HashSet<int>();
                }
                set.Add(view);
                if (Watching.Add(actors[i]) && Plugin.Instance != null)
                {
                    Plugin.Instance.StartCoroutine(Watch(actors[i], level));
                }
            }
        }

        internal static bool Contains(JoinEntry e, int view)
        {
            HashSet<int> set;
            return e != null && Withheld.TryGetValue(new ValueTuple<int, int>(e.Actor, JoinTracker.LevelSerial), out set)
                && set.Contains(view);
        }

        /// <summary>
        /// Strikes a view off so a later Flush does not send it again.
        /// </summary>
        internal static void Replayed(JoinEntry e, int view)
        {
            HashSet<int> set;
            if (e != null && Withheld.TryGetValue(new ValueTuple<int, int>(e.Actor, JoinTracker.LevelSerial), out set))
            {
                set.Remove(view);
            }
        }

        /// <summary>
        /// Sends each held floor's state to the joiner, skipping views whose object is gone and
        /// floors no longer in Break or Fell. The set is emptied after the loop even if nothing was
        /// sent, so a second flush sends nothing.
        /// </summary>
        static void Flush(JoinEntry e, int level)
        {
            try
            {
                HashSet<int> set;
                if (!Withheld.TryGetValue(new ValueTuple<int, int>(e.Actor, level), out set) || set.Count == 0)
                {
                    return;
                }
                int sent = 0;
                foreach (int view in set)
                {
                    PhotonView pv = PhotonView.Find(view);
                    BreakableFloor f = pv == null ? null : pv.GetComponent<BreakableFloor>();
                    if (f == null)
                    {
                        continue;
                    }
                    if (f.stateCurrent == BreakableFloor.State.Break || f.stateCurrent == BreakableFloor.State.Fell)
                    {
                        // A floor that fell gets Break first, then Fell, the order the live sequence
                        // reaches them. Only a successful send of the floor's own state is counted.
                        if (f.stateCurrent == BreakableFloor.State.Fell) Net.Rpc(f, "StateSetRPC", e.Player, BreakableFloor.State.Break);
                        if (Net.Rpc(f, "StateSetRPC", e.Player, f.stateCurrent))
                        {
                            sent++;
                        }
                    }
                }
                set.Clear();
                if (sent > 0)
                {
                    Log.Info(e.Name + " timed out while loading; sent the " + sent
                        + " floor break(s) held back from them");
                }
            }
            catch (Exception ex)
            {
                Log.Debug("floor flush: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Polls every 0.5 s of real time. It stops without sending when hosting ends, the level
        /// changes, the player leaves, or the entry is gone or past Generated, because the
        /// catch-up covers that case. It flushes only once the entry is excluded.
        /// </summary>
        static IEnumerator Watch(int actor, int level)
        {
            try
            {
                while (true)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    if (!Net.IsHost || JoinTracker.LevelSerial != level || Net.PlayerByActor(actor) == null)
                    {
                        yield break;
                    }
                    JoinEntry e = JoinTracker.Get(actor);
                    if (e == null || e.Phase >= JoinPhase.Generated)
                    {
                        yield break;
                    }
                    if (e.Excluded)
                    {
                        Flush(e, level);
                        yield break;
                    }
                }
            }
            finally
            {
                // Removes the actor only if the level is unchanged. After a level change NewLevel
                // has already cleared Watching, and a watcher for the new level may have re-added
                // the same actor.
                if (JoinTracker.LevelSerial == level)
                {
                    Watching.Remove(actor);
                }
            }
        }
    }

    [HarmonyPatch(typeof(BreakableFloor), "StateSet")]
    internal static class FloorStateWithholdPatch
    {
        /// <summary>
        /// Returns false, skipping the original StateSet, only after the targeted fanout succeeds;
        /// every other path returns true so the original broadcast runs. If an earlier prefix
        /// already cancelled the original, it stays cancelled.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(BreakableFloor __instance, BreakableFloor.State _state, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return false;
            }
            List<int> holdsFor;
            int view;
            try
            {
                if (__instance == null || Cfg.FloorWithhold == null || !Cfg.FloorWithhold.Value
                    || !Net.IsHost || !GameManager.Multiplayer())
                {
                    return true;
                }
                // An unchanged state or no loading joiner keeps the normal path.
                if (_state == __instance.stateCurrent || !FloorWithhold.AnyHeld())
                {
                    return true;
                }
                PhotonView pv = __instance.GetComponent<PhotonView>();
                if (pv == null || pv.ViewID == 0)
                {
                    return true;
                }
                view = pv.ViewID;
                holdsFor = new List<int>();
                List<int> holds = holdsFor;
                // The predicate returns true for each joiner Holds picks and lists their actor
                // numbers.
                if (!Net.TargetedFanout(pv, "StateSetRPC", delegate(Player target)
                {
                    if (!FloorWithhold.Holds(target))
                    {
                        return false;
                    }
                    holds.Add(target.ActorNumber);
                    return true;
                }, _state))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("floor state split failed, using the original send: "
                    + ex.GetBaseException().Message);
                return true;
            }
            try
            {
                // Only Break and Fell are recorded for a later flush; other states held back from
                // loading joiners are not recorded.
                if (holdsFor.Count > 0
                    && (_state == BreakableFloor.State.Break || _state == BreakableFloor.State.Fell))
                {
                    FloorWithhold.Record(holdsFor, view);
                }
                if (holdsFor.Count > 0)
                {
                    Log.Debug(__instance.name + " " + _state + " held back from " + holdsFor.Count
                        + " loading joiner(s)");
                }
            }
            catch (Exception ex)
            {
                // Only logged, because returning true here would run the original broadcast after
                // the fanout already went out.
                Log.Debug("floor withhold record: " + ex.GetBaseException().Message);
            }
            return false;
        }
    }
}
