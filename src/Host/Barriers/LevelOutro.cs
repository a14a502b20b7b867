/*
 * Host-side Harmony patches that stop the game's wait-for-everyone checks from stalling on late
 * joiners whom JoinTracker still lists as pending. Postfixes on the ready checks turn a false
 * result into true when the only room players missing from the check's list are pending. The
 * restart prefix marks pending outros as done, and the all-in-truck postfix ignores pending
 * avatars that are not aboard. Alive counts are relaxed by setting isDisabled on pending avatars
 * in a prefix, passing that list to the finalizer through Harmony's __state, and clearing the flag
 * there. SerializeSplit keeps view and actor pairs whose serialize data a prefix on Photon's batch
 * sender routes around those actors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Barriers
{
    // When the host restarts the scene, a pending joiner's outro counts as already played, so
    // the level change does not wait for it.
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.RestartScene))]
    internal static class RestartSceneOutro
    {
        /// <summary>
        /// Does nothing if another prefix has cancelled the original, on clients, or outside the
        /// window where restarting is set and restartingDone is not.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(RunManager __instance, bool __runOriginal)
        {
            // A failure is only logged; the stock RestartScene still runs afterwards.
            try
            {
                if (!__runOriginal || __instance == null || !Net.IsHost) return;
                if (!__instance.restarting || __instance.restartingDone) return;
                var g = GameDirector.instance;
                if (g == null || !JoinTracker.AnyPending) return;
                foreach (var a in g.PlayerList)
                {
                    // Avatars whose outro is already done are skipped, so each pending joiner is
                    // logged at most once per restart.
                    if (a == null || a.outroDone || !JoinTracker.IsPending(a)) continue;
                    a.outroDone = true;
                    Log.Info("level change: not waiting for the outro of pending joiner " +
                        a.photonView?.Owner?.NickName);
                }
            }
            catch (Exception e) { Log.Warn("outro relax failed: " + e.GetBaseException().Message); }
        }
    }

    // Pending avatars that still count as alive are marked disabled while the all-dead check
    // runs, so it does not wait on them.
    [HarmonyPatch(typeof(RunManager), "Update")]
    internal static class AllDeadIgnoresPending
    {
        /// <summary>
        /// The guards limit the flip to the host in the main game state of a started, non-arena run
        /// with pending joiners, no scene handoff, no session leave, no restart, and the all-dead
        /// check enabled.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(RunManager __instance, bool __runOriginal, out List<PlayerAvatar> __state)
        {
            // __state is an out parameter and must be set before any return; null tells the
            // finalizer there is nothing to restore.
            __state = null;
            try
            {
                if (!__runOriginal || __instance == null || !Net.IsHost || !JoinTracker.AnyPending) return;
                if (__instance.SceneHandoffActive ||
                    __instance.sessionLeaveState != RunManager.SessionLeaveState.None) return;
                if (__instance.restarting || __instance.allPlayersDeadCheckDisabled || !__instance.runStarted) return;
                var g = GameDirector.instance;
                if (g == null || g.PlayerList.Count == 0 || SemiFunc.RunIsArena() ||
                    g.currentState != GameDirector.gameState.Main) return;
                // Without lastAlive, AliveFlip returns a list only when no avatar that can play is
                // alive. For example, two playable avatars both disabled and one alive pending
                // avatar give present 2, real 0, so the pending avatar is flipped.
                var flipped = Pending.AliveFlip(g.PlayerList);
                if (flipped == null) return;
                __state = flipped;
                // The flags are set before the stock Update runs its check and are cleared again
                // by the finalizer after it.
                Pending.Disable(flipped);
                Pending.Note("All-dead check");
            }
            catch (Exception e)
            {
                Log.Warn("all-dead relax failed: " + e.GetBaseException().Message);
                // __state is assigned before Disable, so an exception partway through still clears
                // every flag that was set.
                Restore(__state);
                __state = null;
            }
        }

        // An exception in the original must not leave avatars flipped.
        [HarmonyFinalizer]
        static void Finalizer(List<PlayerAvatar> __state) => Restore(__state);

        /// <summary>
        /// Labels any restore warning with "all-dead".
        /// </summary>
        private static void Restore(List<PlayerAvatar> flipped) => Pending.Restore(flipped, "all-dead");
    }

    /// <summary>
    /// Decisions shared by the patches: who cannot play yet, which alive avatars to flip, how to
    /// flip them back, and a log throttle.
    /// </summary>
    internal static class Pending
    {
        // True when every room player missing from the ready list is a pending joiner.
        internal static bool OnlyPendingMissing(List<Photon.Realtime.Player> ready, bool skipLocal = false)
        {
            // Returning false leaves the stock result alone on clients, when nobody is pending, or
            // for a null list.
            if (ready == null || !Net.IsHost || !JoinTracker.AnyPending) return false;
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || room.PlayerCount == 0) return false;
            bool any = false;
            // Example: room of host, A and B, with the ready list holding host and A. If B is
            // pending, any becomes true and the result is true. If B is not pending, the result is
            // false. If all players are ready, any stays false, so the result is also false.
            foreach (var p in room.Players.Values)
            {
                // skipLocal leaves the local player out, so its own absence from the list does not
                // block the check.
                if (skipLocal && p.IsLocal) continue;
                if (ready.Contains(p)) continue;
                if (!JoinTracker.IsPending(p)) return false;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// A config switch read on each access; in this file only the two truck patches consult it.
        /// </summary>
        internal static bool OutcomeRelaxers => Cfg.IgnorePendingInArenaAndTruck.Value;

        /// <summary>
        /// Returns false with a null entry for a null avatar, an avatar without a view, on clients,
        /// and for owners JoinTracker has no entry for.
        /// </summary>
        internal static bool CannotPlay(PlayerAvatar a, out JoinEntry entry)
        {
            entry = null;
            if (a == null || a.photonView == null || !Net.IsHost) return false;
            entry = JoinTracker.Get(a.photonView.Owner);
            if (entry == null) return false;
            // Before the ModulesReady phase, or before the level animation has finished, the avatar
            // cannot play.
            if (entry.Phase < JoinPhase.ModulesReady || !a.levelAnimationCompleted) return true;
            // After ModulesReady and the level animation, the avatar still cannot play only while
            // OwnLoadDoneAt is negative and the entry is Excluded or LoadingLent.
            return entry.OwnLoadDoneAt < 0f && (entry.Excluded || entry.LoadingLent);
        }
        internal static bool CannotPlay(PlayerAvatar a) => CannotPlay(a, out _);

        // The alive avatars that cannot play, or null when this barrier must not be touched: not
        // the host, nobody pending, or nothing would change.
        internal static List<PlayerAvatar> AliveFlip(List<PlayerAvatar> avatars,
                                                     bool lastAlive = false, bool soloIfExcluded = false)
        {
            if (avatars == null || !Net.IsHost || !JoinTracker.AnyPending) return null;
            List<PlayerAvatar> flipped = null;
            int present = 0, real = 0;
            bool allCleared = true;
            foreach (var a in avatars)
            {
                // One null avatar makes the counts unreliable, so nothing is flipped.
                if (a == null) return null;
                if (CannotPlay(a, out var e))
                {
                    // Pending avatars already disabled need no flip and are not counted as
                    // present.
                    if (a.isDisabled) continue;
                    (flipped ??= new List<PlayerAvatar>()).Add(a);
                    // allCleared stays true only while every flipped avatar's entry is Excluded.
                    if (!e.Excluded) allCleared = false;
                    continue;
                }
                // present counts avatars that can play; real counts those among them that are not
                // disabled.
                present++;
                if (!a.isDisabled) real++;
            }
            // With nothing to flip, or nobody able to play, the barrier is left as it is.
            if (flipped == null || present == 0) return null;
            if (real == 0) return flipped;
            // The lastAlive case. Example: present 2 and real 1 returns the list. Present 1 and
            // real 1 returns it only when soloIfExcluded is set and every flipped entry is
            // Excluded.
            if (lastAlive && real == 1 && (present >= 2 || (soloIfExcluded && allCleared))) return flipped;
            return null;
        }

        // Every avatar that cannot play yet and still counts as alive.
        internal static List<PlayerAvatar> AlivePending(List<PlayerAvatar> avatars)
        {
            // Unlike AliveFlip, this ignores how many playable avatars remain and skips null
            // entries instead of aborting. It returns null when no alive avatar is pending.
            if (avatars == null || !Net.IsHost || !JoinTracker.AnyPending) return null;
            List<PlayerAvatar> pending = null;
            foreach (var a in avatars)
            {
                if (a == null || a.isDisabled || !CannotPlay(a)) continue;
                (pending ??= new List<PlayerAvatar>()).Add(a);
            }
            return pending;
        }

        internal static void Disable(List<PlayerAvatar> flip)
        {
            if (flip == null) return;
            foreach (var a in flip) a.isDisabled = true;
        }

        /// <summary>
        /// Each avatar is cleared in its own try, so one failure does not stop the rest. The lists
        /// only hold avatars that were not disabled, so clearing restores their earlier value.
        /// </summary>
        internal static void Restore(List<PlayerAvatar> flipped, string what)
        {
            if (flipped == null) return;
            foreach (var a in flipped)
            {
                try { if (a != null) a.isDisabled = false; }
                catch (Exception e) { Log.Warn(what + " restore failed: " + e.GetBaseException().Message); }
            }
        }

        /// <summary>
        /// Maps a barrier name to the LevelSerial it was last logged in.
        /// </summary>
        private static readonly Dictionary<string, int> _noted = new Dictionary<string, int>();
        internal static void Note(string barrier)
        {
            int serial = JoinTracker.LevelSerial;
            // Example: "Reload ready check" noted in level 3 is logged once; later calls in level
            // 3 return here, and level 4 logs it again.
            if (_noted.TryGetValue(barrier, out int done) && done == serial) return;
            _noted[barrier] = serial;
            Log.Info(barrier + ": not waiting for pending late joiners");
        }
    }

    // The reload agreement normally includes pending players and must drop them.
    [HarmonyPatch(typeof(ReloadScene), nameof(ReloadScene.AllPlayersReady))]
    internal static class ReloadAllPlayersReady
    {
        [HarmonyPostfix]
        static void Postfix(ReloadScene __instance, ref bool __result)
        {
            try
            {
                // Only a false result is ever changed; a true result stays true.
                if (__result || __instance == null) return;
                // Reload's PlayersReadyList is compared with the room's players.
                if (Pending.OnlyPendingMissing(__instance.PlayersReadyList))
                {
                    __result = true;
                    Pending.Note("Reload ready check");
                }
            }
            catch (Exception e) { Log.Warn("reload ready relax failed: " + e.GetBaseException().Message); }
        }
    }

    // The avatar instantiation check must not wait for pending players.
    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.PlayerAvatarsReady))]
    internal static class AvatarsReady
    {
        [HarmonyPostfix]
        static void Postfix(NetworkManager __instance, ref bool __result)
        {
            try
            {
                // Here the list compared is the instantiated avatar list.
                if (__result || __instance == null) return;
                if (Pending.OnlyPendingMissing(__instance.instantiatedPlayerAvatarsList))
                {
                    __result = true;
                    Pending.Note("Avatar spawn check");
                }
            }
            catch (Exception e) { Log.Warn("avatar spawn relax failed: " + e.GetBaseException().Message); }
        }
    }

    // The level-generation barrier.
    [HarmonyPatch(typeof(LevelGenerator), "PlayersReadyCheck")]
    internal static class LevelPlayersReady
    {
        [HarmonyPostfix]
        static void Postfix(List<Photon.Realtime.Player> _players, ref bool __result)
        {
            try
            {
                // The patched method's own _players argument is the list compared.
                if (__result) return;
                if (Pending.OnlyPendingMissing(_players))
                {
                    __result = true;
                    Pending.Note("Level generation ready check");
                }
            }
            catch (Exception e) { Log.Warn("level generation relax failed: " + e.GetBaseException().Message); }
        }
    }

    // The player spawn barrier of level generation, relaxed the same way as the level-generation
    // barrier while someone is pending.
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawnReadyCheck))]
    internal static class LevelPlayerSpawnReady
    {
        [HarmonyPostfix]
        static void Postfix(LevelGenerator __instance, ref bool __result)
        {
            try
            {
                // Only relaxed in multiplayer; SpawnedReadyPlayerList is the list compared.
                if (__result || __instance == null || !SemiFunc.IsMultiplayer()) return;
                if (Pending.OnlyPendingMissing(__instance.SpawnedReadyPlayerList))
                {
                    __result = true;
                    Pending.Note("Player spawn ready check");
                }
            }
            catch (Exception e) { Log.Warn("player spawn relax failed: " + e.GetBaseException().Message); }
        }
    }

    // The valuable spawner's setup barrier.
    [HarmonyPatch(typeof(ValuableDirector), nameof(ValuableDirector.SetupPlayersReady))]
    internal static class ValuableSetupReady
    {
        [HarmonyPostfix]
        static void Postfix(List<Photon.Realtime.Player> _readyPlayers, ref bool __result)
        {
            try
            {
                if (__result || !SemiFunc.IsMultiplayer()) return;
                // skipLocal keeps the local player's absence from _readyPlayers from blocking the
                // check.
                if (Pending.OnlyPendingMissing(_readyPlayers, skipLocal: true))
                {
                    __result = true;
                    Pending.Note("Valuable setup ready check");
                }
            }
            catch (Exception e) { Log.Warn("valuable setup relax failed: " + e.GetBaseException().Message); }
        }
    }

    // Views withheld from single actors: their serialize data goes to every other player only,
    // until released or until the time limit runs out, then the full state is sent again.
    internal static class SerializeSplit
    {
        /// <summary>
        /// Event codes passed to OpRaiseEvent for reliable and for unreliable view data.
        /// </summary>
        private const byte SerializeReliableEvent = 206;
        private const byte SerializeUnreliableEvent = 201;

        /// <summary>
        /// Cheap flag read by the prefix on every batch; it is set by Suppress and recomputed
        /// whenever entries are removed.
        /// </summary>
        private static volatile bool _any;
        /// <summary>
        /// _ok caches only a positive patch check. _failed, set by Fail, keeps Ok false for the
        /// rest of the session.
        /// </summary>
        private static bool _ok;
        private static bool _failed;

        // Whether this plugin's prefix is really installed on the batch sender.
        internal static bool Ok
        {
            get
            {
                if (_failed) return false;
                if (_ok) return true;
                try
                {
                    // Asks Harmony for the patch info on the batch sender and looks for a prefix
                    // declared by SerializeSplitPatch.
                    var target = SerializeSplitPatch.Target();
                    var info = target != null ? Harmony.GetPatchInfo(target) : null;
                    _ok = info != null && info.Prefixes.Any(p => p.PatchMethod != null &&
                                                               p.PatchMethod.DeclaringType == typeof(SerializeSplitPatch));
                }
                catch (Exception e)
                {
                    Log.Debug("serialize split patch check failed: " + e.GetBaseException().Message);
                    _ok = false;
                }
                return _ok;
            }
        }

        internal static bool Suppress(int viewId, int actor, float maxSeconds)
        {
            try
            {
                // Besides the patch check, the view must exist, belong to this client, be in group
                // 0 and be synchronized. The actor must be a remote player in the room.
                if (!Ok || !Net.IsHost || viewId == 0 || maxSeconds <= 0f) return false;
                var view = PhotonView.Find(viewId);
                if (view == null || !view.IsMine || view.Group != 0 ||
                    view.Synchronization == ViewSynchronization.Off) return false;
                var player = Net.PlayerByActor(actor);
                if (player == null || player.IsLocal) return false;
                // Suppressing the same pair again replaces its entry, so the time limit restarts
                // rather than adding up. Example: maxSeconds 5 at realtime 100 gives ExpiresAt
                // 105.
                Entries.RemoveAll(x => x.ViewId == viewId && x.Actor == actor);
                Entries.Add(new Entry { ViewId = viewId, Actor = actor, ExpiresAt = Time.realtimeSinceStartup + maxSeconds });
                _any = true;
                Log.Debug($"serialize split: view {viewId} withheld from {actor} for at most {maxSeconds:0.0}s");
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("serialize split failed to start: " + e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Forces a full send of the view even when no entry was removed. This lets the actor, who
        /// missed deltas, get the whole state.
        /// </summary>
        internal static void Release(int viewId, int actor)
        {
            try
            {
                int removed = Entries.RemoveAll(x => x.ViewId == viewId && x.Actor == actor);
                _any = Entries.Count > 0;
                ForceFull(viewId);
                if (removed > 0) Log.Debug($"serialize split: view {viewId} sent to {actor} again");
            }
            catch (Exception e) { Log.Warn("serialize split release failed: " + e.GetBaseException().Message); }
        }

        /// <summary>
        /// _any short-circuits the list search on the common path.
        /// </summary>
        internal static bool Active(int viewId, int actor) =>
            _any && Entries.Any(x => x.ViewId == viewId && x.Actor == actor);

        private static void ReleaseAll(string why)
        {
            if (Entries.Count == 0)
            {
                _any = false;
                return;
            }
            // Distinct ids, so each view is forced full once even when withheld from several
            // actors.
            var views = Entries.Select(x => x.ViewId).Distinct().ToList();
            Entries.Clear();
            _any = false;
            foreach (var id in views) ForceFull(id);
            Log.Info("serialize split: every withheld view released (" + why + ")");
        }

        // Drops the last sent state so the next serialize carries the full state again.
        private static void ForceFull(int viewId)
        {
            // View id 0 is never looked up.
            var view = viewId != 0 ? PhotonView.Find(viewId) : null;
            if (view != null) view.lastOnSerializeDataSent = null;
        }

        internal static void Split(PhotonNetwork.SerializeViewBatch batch)
        {
            // After losing host status or leaving the room, every entry is dropped and every view
            // is forced full.
            if (!Net.IsHost || !PhotonNetwork.InRoom)
            {
                ReleaseAll("not the host any more");
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (Entries.Exists(x => x.ExpiresAt <= now))
            {
                var expired = Entries.Where(x => x.ExpiresAt <= now).ToList();
                Entries.RemoveAll(x => x.ExpiresAt <= now);
                _any = Entries.Count > 0;
                foreach (var x in expired)
                {
                    ForceFull(x.ViewId);
                    Log.Info($"serialize split: view {x.ViewId} sent to {x.Actor} again (time limit)");
                }
                // When the last entry has expired, nothing is withheld, so the batch passes
                // through unchanged.
                if (!_any) return;
            }

            // Only group 0 batches are split, matching the group check in Suppress.
            if (batch == null || batch.Batch.Group != 0) return;
            var updates = batch.ObjectUpdates;
            // Two or fewer entries means the batch holds no view data.
            if (updates == null || updates.Count <= 2) return;

            // The first two slots are the timestamp and the level prefix; the rest are view data.
            for (int i = updates.Count - 1; i >= 2; i--)
            {
                // The loop runs backwards, so RemoveAt(i) below shifts only entries already
                // visited.
                if (!(updates[i] is List<object> data) || data.Count == 0) continue;
                // Each view's data starts with its view id, which is matched against the entries.
                if (!(data[0] is int viewId)) continue;

                List<int> withheld = null;
                foreach (var x in Entries)
                    if (x.ViewId == viewId) (withheld ??= new List<int>()).Add(x.Actor);
                if (withheld == null) continue;

                // Targets are all active remote players except the withheld actors.
                var targets = new List<int>();
                foreach (var p in PhotonNetwork.CurrentRoom.Players.Values)
                    if (p != null && !p.IsLocal && !p.IsInactive && !withheld.Contains(p.ActorNumber))
                        targets.Add(p.ActorNumber);

                // With no target left, the data is still removed from the batch, so no one
                // receives it this round.
                if (targets.Count > 0)
                {
                    // Same layout as a stock batch: timestamp, level prefix or null when it is 0,
                    // then this one view's data.
                    var payload = new List<object>(3)
                    {
                        PhotonNetwork.ServerTimestamp,
                        PhotonNetwork.currentLevelPrefix != 0 ? (object)PhotonNetwork.currentLevelPrefix : null,
                        data
                    };
                    var options = new Photon.Realtime.RaiseEventOptions { TargetActors = targets.ToArray(), InterestGroup = 0 };
                    // The separate send keeps the batch's reliability.
                    bool reliable = batch.Batch.Reliable;
                    bool sent = PhotonNetwork.NetworkingClient.OpRaiseEvent(
                        reliable ? SerializeReliableEvent : SerializeUnreliableEvent, payload, options,
                        reliable ? ExitGames.Client.Photon.SendOptions.SendReliable
                                 : ExitGames.Client.Photon.SendOptions.SendUnreliable);
                    // If the send fails, the data stays in the batch and the stock sender delivers
                    // it to everyone, including the withheld actors.
                    if (!sent) continue;
                }
                // Example: with view 12 withheld from B in a room of host, A and B, only A
                // receives it above, and it is removed here so the stock send skips it.
                updates.RemoveAt(i);
            }
        }

        /// <summary>
        /// Turns the split off for the session: Ok reads false from now on, and every withheld view
        /// is released.
        /// </summary>
        internal static void Fail(Exception ex)
        {
            _failed = true;
            // Errors during this release are swallowed so that the warning below is still logged.
            try { ReleaseAll("error"); } catch { }
            Log.Warn("serialize split failed and is off until restart (the fog tour is off too): " +
                     ex.GetBaseException().Message);
        }

        internal static bool Any => _any;

        /// <summary>
        /// One entry per view and actor pair; Suppress keeps pairs unique.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();

        private sealed class Entry
        {
            internal int ViewId;
            internal int Actor;
            internal float ExpiresAt;
        }
    }

    // Serialize batches pass through SerializeSplit while any view is withheld; the stock method
    // then sends what is left in the batch.
    [LatePatch]
    [HarmonyPatch]
    internal static class SerializeSplitPatch
    {
        /// <summary>
        /// Looks up the batch sender by name; null when Photon has no such method.
        /// </summary>
        internal static MethodBase Target() => AccessTools.Method(typeof(PhotonNetwork),
                                                                  "SendSerializeViewBatch");

        /// <summary>
        /// When the method is missing, Prepare returns false and Harmony skips this patch.
        /// </summary>
        static bool Prepare() => Target() != null;
        static MethodBase TargetMethod() => Target();

        [HarmonyPrefix]
        static bool Prefix(PhotonNetwork.SerializeViewBatch batch)
        {
            // Fast exit while nothing is withheld.
            if (!SerializeSplit.Any) return true;
            // Any exception turns the split off through Fail rather than breaking the send.
            try { SerializeSplit.Split(batch); }
            catch (Exception e) { SerializeSplit.Fail(e); }
            return true;   // the stock action sends what is left, or nothing if the batch is now empty
        }
    }

    // PlayersAllInTruck waits for every player's RoomVolumeCheck to report inTruck; pending players
    // who are not aboard are not waited for.
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayersAllInTruck))]
    internal static class AllInTruckIgnoresPending
    {
        [HarmonyPostfix]
        static void Postfix(ref bool __result)
        {
            try
            {
                // Besides host and pending checks, this needs the OutcomeRelaxers config switch to
                // be on.
                if (__result || !Net.IsHost || !JoinTracker.AnyPending || !Pending.OutcomeRelaxers) return;
                var g = GameDirector.instance;
                if (g == null) return;
                bool skipped = false;
                foreach (var a in g.PlayerList)
                {
                    // A null avatar leaves the stock false result.
                    if (a == null) return;
                    if (a.isDisabled) continue;
                    if (Pending.CannotPlay(a))
                    {
                        // A pending avatar outside the truck is skipped and marks the result for
                        // relaxing; one already aboard changes nothing.
                        if (a.RoomVolumeCheck == null || !a.RoomVolumeCheck.inTruck) skipped = true;
                        continue;
                    }
                    // Any playable, non-disabled avatar outside the truck keeps the result false.
                    if (a.RoomVolumeCheck == null || !a.RoomVolumeCheck.inTruck) return;
                }
                // Example: with every playable avatar aboard and one pending avatar outside,
                // skipped is true and the result becomes true. If nothing was skipped, the false
                // result came from something else and stays.
                if (!skipped) return;
                __result = true;
                Pending.Note("Truck all-in check");
            }
            catch (Exception e) { Log.Warn("truck all-in relax failed: " + e.GetBaseException().Message); }
        }
    }

    // The truck departure check must not count pending players' avatars as alive; they are marked
    // disabled while it runs.
    [HarmonyPatch(typeof(TruckScreenText), nameof(TruckScreenText.PlayerSelfDestruction))]
    internal static class SelfDestructIgnoresPending
    {
        [HarmonyPrefix]
        static void Prefix(TruckScreenText __instance, bool __runOriginal,
                           out List<PlayerAvatar> __state)
        {
            __state = null;
            try
            {
                // Only runs while selfDestructingPlayers is set on the screen.
                if (!__runOriginal || __instance == null || !__instance.selfDestructingPlayers) return;
                if (!Net.IsHost || !JoinTracker.AnyPending || !Pending.OutcomeRelaxers) return;
                var g = GameDirector.instance;
                if (g == null) return;
                // Every alive pending avatar is flipped, however many playable avatars remain.
                var flipped = Pending.AlivePending(g.PlayerList);
                if (flipped == null) return;
                __state = flipped;
                Pending.Disable(flipped);
                Pending.Note("Truck departure check");
            }
            catch (Exception e)
            {
                Log.Warn("truck departure relax failed: " + e.GetBaseException().Message);
                Pending.Restore(__state, "truck departure");
                __state = null;
            }
        }

        /// <summary>
        /// Clears the flags after PlayerSelfDestruction even if the stock method throws.
        /// </summary>
        [HarmonyFinalizer]
        static void Finalizer(List<PlayerAvatar> __state) => Pending.Restore(__state, "truck departure");
    }
}
