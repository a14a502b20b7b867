using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using LateJoin.Host.Barriers;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Core {

    /// <summary>Follows every joiner through their level catch-up while the host runs.</summary>
    internal sealed class JoinTracker : MonoBehaviour, IInRoomCallbacks, IMatchmakingCallbacks {

        internal static JoinTracker Instance { get; private set; }
        internal static event Action<JoinEntry> PhaseReached;
        internal static event Action<JoinEntry> Dropped;

        /// <summary>Bumped on every new level scene: modules reports
        /// tagged with an older value belong to the level that is gone.</summary>
        internal static int LevelSerial { get; private set; }

        /// <summary>A client rebuilt its level again: the reports recorded for the old attempt
        /// belong to the scene that is gone.</summary>
        internal static event Action<JoinEntry> SignalsReset;

        /// <summary>Fires when the round moves to a new level (after the pending entries
        /// are reset).</summary>
        internal static event Action NewLevel;

        private readonly Dictionary<int, JoinEntry> _entries = new Dictionary<int, JoinEntry>();

        // When each joiner entered the current level scene on the host.
        private readonly Dictionary<int, float> _lateArrivals = new Dictionary<int, float>();

        // Joiners who entered the current level without being carried over from an earlier one.
        private readonly HashSet<int> _menuArrivals = new HashSet<int>();

        // Per joiner that reported its modules in this level: when it entered, and when the
        // report was observed.
        private readonly Dictionary<int, (float firstAt, float seenAt)> _modulesReadyAt =
            new Dictionary<int, (float, float)>();
        private LevelGenerator _seenLevelGen;
        private float _levelStartAt = -1f;
        private bool _callbacksRegistered;

        // How long a joiner may build before they count as stalled.
        private const float StalledBuildSeconds = 45f;
        private const float StalledKickSeconds = 60f;

        // A loading joiner blocking the whole party gets a grace between these bounds, measured
        // from when the others started waiting.
        private const float BlockerFloorSeconds = 40f;
        private const float BlockerCeilingSeconds = 45f;
        private const float BlockerMinSeconds = 1.5f;

        // Loading watchdog: re-sends the loading-done messages when a joiner's loading seems stuck.
        private const float WatchdogAfterOwnDone = 6f;
        private const float WatchdogWithoutOwnDone = 20f;
        private const float WatchdogGap = 10f;
        private const int WatchdogMaxRounds = 2;
        private const float HeldGraceSeconds = 5f;

        // How long a joiner may hold everyone at the level start before their loading is marked done.
        private const float HeldStartGraceSeconds = 6f;

        internal static IEnumerable<JoinEntry> Entries {
            get { return Instance != null ? Instance._entries.Values : Enumerable.Empty<JoinEntry>(); }
        }

        /// <summary>
        /// Only the host tracks joiners; on clients this is always false.
        /// </summary>
        internal static bool AnyPending { get { return Instance != null && Instance._entries.Count > 0 && Net.IsHost; } }

        internal static JoinEntry Get(int actor) {
            JoinEntry e;
            return Instance != null && Instance._entries.TryGetValue(actor, out e) ? e : null;
        }
        internal static JoinEntry Get(Player p) { return p != null ? Get(p.ActorNumber) : null; }

        internal static bool IsPending(Player p) { return Net.IsHost && Get(p) != null; }
        internal static bool IsPending(PlayerAvatar a) {
            return a != null && a.photonView != null && IsPending(a.photonView.Owner);
        }

        // ---- game start semantics -------------------------------------------------------
        // How many joiners are loading a level right now (host excluded). The excluded ones
        // that already reported their modules in this level do not count.
        internal static int LoadingJoinerCount {
            get {
                // Excluded joiners who reported in this level no longer hold the count.
                return Entries.Count(e => e.Phase < JoinPhase.ModulesReady
                    && !(e.Excluded && e.ModulesReadyLevel == LevelSerial));
            }
        }

        // True (with a description in who) while a joiner who has not reported their modules
        // holds up the level setup.
        internal static bool AnyBlockingUnbuilt(out string who) {
            who = null;
            float now = Time.realtimeSinceStartup;
            foreach (JoinEntry e in Entries) {
                // A joiner with no modules report in this level and not yet past ModulesReady.
                if (e.ModulesReadyLevel != LevelSerial && e.Phase < JoinPhase.ModulesReady) {
                    string r = null;
                    if (e.CarriedOverLevel || e.EnteredBeforeGenerated) {
                        r = "everyone waits for their level setup";
                    } else if (e.Excluded) {
                        r = "timed out";
                    } else if (now - e.EnteredAt > StalledBuildSeconds) {
                        r = string.Format("still building after {0:0}s", now - e.EnteredAt);
                    } else {
                        // stuck part-way through: only what the records actually show counts
                        string detail;
                        if (JoinDiagnostics.Stalled(e.Actor, out detail)) r = detail;
                    }
                    if (r != null) { who = e.Name + ": " + r; return true; }
                }
            }
            return false;
        }

        // True for a joiner who entered the current level without being carried over.
        internal static bool ArrivedFromMenu(int actor) {
            return Instance != null && Instance._menuArrivals.Contains(actor);
        }

        // When the joiner entered the current level scene on the host, if they did in this level.
        internal static bool LateArrivalTime(int actor, out float t) {
            t = 0f;
            return Instance != null && Instance._lateArrivals.TryGetValue(actor, out t);
        }

        // The instant the host's level became available for the joiner e refers to: their
        // entry time, or for a carried-over or transition entry the moment they entered the
        // current level scene.
        internal static float LiveSince(JoinEntry e) {
            // float.MaxValue means the level never became live for them, so SeenLive is false for
            // every time.
            if (e == null) return float.MaxValue;
            if (!e.EnteredDuringTransition && !e.CarriedOverLevel) return e.EnteredAt;
            float r;
            // Carried-over or transition entries become live only once they entered this level's
            // scene on the host.
            return LateArrivalTime(e.Actor, out r) ? r : float.MaxValue;
        }

        // True if t is a real time at or after the moment the level became live for e.
        internal static bool SeenLive(JoinEntry e, float t) { return t >= 0f && t >= LiveSince(e); }

        // True while a real level is running and being played on.
        internal static bool HostPlaying(GameDirector gd) {
            return gd != null && (gd.currentState == GameDirector.gameState.Main
                                  || gd.currentState == GameDirector.gameState.Shop);
        }

        // True while the host has a steady generated level running.
        internal static bool HostSteady() {
            LevelGenerator lg = LevelGenerator.Instance;
            GameDirector gd = GameDirector.instance;
            RunManager rm = RunManager.instance;
            return lg != null && lg.Generated && HostPlaying(gd) && rm != null && !rm.restarting;
        }

        // True while the host's level is built and usable, including while the loading
        // screen is still up.
        internal static bool HostGenerated() {
            LevelGenerator lg = LevelGenerator.Instance;
            GameDirector gd = GameDirector.instance;
            RunManager rm = RunManager.instance;
            return lg != null && lg.Generated && gd != null && rm != null && !rm.restarting
                   && (gd.currentState == GameDirector.gameState.Start || HostPlaying(gd));
        }

        private void Awake() { Instance = this; }

        internal void RegisterCallbacks() {
            // Guards against registering the same target twice.
            if (_callbacksRegistered) return;
            PhotonNetwork.AddCallbackTarget(this);
            _callbacksRegistered = true;
        }

        private void OnDestroy() {
            if (_callbacksRegistered) PhotonNetwork.RemoveCallbackTarget(this);
        }

        // ---- signals (invoked from patches) ------------------------------------------
        internal void OnSceneSpawned(Player sender) {
            JoinEntry e = Get(sender);
            if (e == null) return;
            // Reaching the scene twice in one level means the client rebuilt it.
            if (e.SceneLevel == LevelSerial) {
                // A client that reached the scene again is working on a new attempt: its
                // earlier signals belong to the previous one.
                Log.Info(e.Name + " reached a newer scene; their earlier signals in this level came from the previous one");
                // Attempt is bumped and the per-level marks are cleared so a report from the
                // earlier attempt cannot advance the new one.
                e.Attempt++;
                e.ModulesReadyLevel = -1;
                e.GeneratedSeenLevel = -1;
                e.JoinedSeen = false;
                e.OwnLoadDoneAt = -1f;
                e.LoadingLent = false;
                try { SignalsReset?.Invoke(e); } catch (Exception ex) { Log.Error("SignalsReset handler threw: " + ex); }
            }
            e.SceneLevel = LevelSerial;
            // Catch-up starts only against a generated host level; a catch-up started earlier
            // would measure against a level that does not exist yet.
            if (!HostGenerated()) {
                // They reached the level scene before the host generated it: the catch-up
                // waits for the host.
                e.AwaitingHostGenerated = true;
                e.HostGeneratedSeenAt = -1f;
                Log.Info(e.Name + " reached the scene while the host is not ready; catch-up waits for the host");
                return;
            }
            EnterInScene(e);
        }

        internal void OnModulesReady(Player sender) {
            JoinEntry e = Get(sender);
            // Reports are accepted only after the joiner reached this level's scene.
            if (e == null || e.SceneLevel != LevelSerial) return;
            e.ModulesReadyLevel = LevelSerial;
            // Only the first report per level is kept; firstAt is the joiner's entry time, seenAt
            // the moment the report arrived.
            if (!_modulesReadyAt.ContainsKey(e.Actor))
                _modulesReadyAt[e.Actor] = (e.EnteredAt, Time.realtimeSinceStartup);
            if (e.AwaitingHostGenerated || e.Phase < JoinPhase.InScene) {
                // EnterInScene replays the report once the host is generated.
                e.SkipModuleReplay = true;
                return;
            }
            Advance(e, JoinPhase.ModulesReady);
        }

        internal void OnGenerated(Player sender) {
            JoinEntry e = Get(sender);
            if (e == null || e.SceneLevel != LevelSerial) return;
            if (e.AwaitingHostGenerated || e.Phase < JoinPhase.InScene) {
                // Same rule as modules: hold the mark until the host's level exists.
                e.GeneratedSeenLevel = LevelSerial;
                return;
            }
            Advance(e, JoinPhase.Generated);
        }

        internal void OnOwnLoadingDone(Player sender) {
            JoinEntry e = Get(sender);
            if (e == null || e.SceneLevel != LevelSerial) return;
            // The first completion time per attempt is kept; repeats do not push the watchdog
            // clock forward.
            if (e.OwnLoadDoneAt < 0f) e.OwnLoadDoneAt = Time.realtimeSinceStartup;
            // The level is physically built on their machine: that is the Generated fact.
            OnGenerated(sender);
        }

        internal void OnJoined(Player sender) {
            JoinEntry e = Get(sender);
            if (e == null || e.SceneLevel != LevelSerial) return;
            if (e.AwaitingHostGenerated || e.Phase < JoinPhase.InScene) {
                // Their avatar finished before the host's level was ready for it: the fact
                // is on record, and Joined must not be advanced ahead of it.
                e.GeneratedSeenLevel = LevelSerial;
                e.JoinedSeen = true;
                return;
            }
            Advance(e, JoinPhase.Generated);
            Advance(e, JoinPhase.Joined);
            // Removed directly rather than through Drop, so Dropped does not fire for a joiner who
            // finished.
            _entries.Remove(e.Actor);
            Log.Info(string.Format("{0} finished joining ({1:0.0}s)", e.Name, Time.realtimeSinceStartup - e.EnteredAt));
        }

        // ---- entry lifecycle ----------------------------------------------------------

        // Called when the host's level is genuinely ready for this joiner.
        private void EnterInScene(JoinEntry e) {
            e.AwaitingHostGenerated = false;
            e.LevelSerial = LevelSerial;
            // Phase is set directly rather than through Advance, which never moves backwards; no
            // PhaseReached fires for Entered, and the Advance below stamps a fresh PhaseAt.
            e.Phase = JoinPhase.Entered;  // fresh clock; EnteredAt stays the true arrival
            e.Excluded = false;
            e.HeldSeenAt = -1f;
            e.GeneratedAt = -1f;
            e.WatchdogRounds = 0;
            e.WatchdogAt = -1f;
            e.WatchdogHeldAt = -1f;
            // The first arrival in this level is kept; it is cleared when a new level starts.
            if (!_lateArrivals.ContainsKey(e.Actor))
                _lateArrivals[e.Actor] = Time.realtimeSinceStartup;
            if (!e.CarriedOverLevel) _menuArrivals.Add(e.Actor);
            Advance(e, JoinPhase.InScene);
            // Replay whatever arrived before the scene.
            if (e.ModulesReadyLevel == LevelSerial) Advance(e, JoinPhase.ModulesReady);
            if (e.GeneratedSeenLevel == LevelSerial) Advance(e, JoinPhase.Generated);
            // The flag is cleared before the call; with Phase now InScene or later, OnJoined
            // advances and removes the entry instead of deferring again.
            if (e.JoinedSeen) {
                // The avatar is ready: run the confirmation that the host deferred, then drop
                // the entry (OnJoined advances Joined and removes it).
                e.JoinedSeen = false;
                OnJoined(e.Player);
            }
        }

        private void Advance(JoinEntry e, JoinPhase to) {
            // Phases only move forward, so a repeated or late report is a no-op and PhaseReached
            // fires at most once per phase per attempt.
            if (e.Phase >= to) return;
            e.Phase = to;
            e.PhaseAt = Time.realtimeSinceStartup;
            if (to == JoinPhase.Generated) e.GeneratedAt = e.PhaseAt;
            Log.Info(string.Format("{0}: {1}", e.Name, to));
            try { PhaseReached?.Invoke(e); } catch (Exception ex) { Log.Error(string.Format("PhaseReached {0} handler threw: {1}", to, ex)); }
        }

        private void Drop(JoinEntry e, string why, bool quiet = false) {
            // Returns early for an entry already gone, so Dropped fires at most once per entry.
            if (!_entries.Remove(e.Actor)) return;
            if (!quiet) Log.Info(e.Name + " dropped: " + why + " (" + Describe(e) + ")");
            try { Dropped?.Invoke(e); } catch (Exception ex) { Log.Error("Dropped handler threw: " + ex); }
        }

        // The host's own view of a pending joiner. Any exception here is swallowed: it must
        // never be able to break a drop.
        internal static string Describe(JoinEntry e) {
            if (e == null) return "";
            try {
                float now = Time.realtimeSinceStartup;
                List<string> pending = Entries.Where(o => o != e)
                    .Select(o => string.Format("{0}:{1}{2}", o.Name, o.Phase, o.Excluded ? "/excluded" : "")).ToList();
                return string.Format("phase {0} for {1:0.0}s, {2:0.0}s since entry", e.Phase, e.SincePhase, now - e.EnteredAt)
                    + ", modules " + (e.ModulesReadyLevel == LevelSerial ? "reported" : "not reported")
                    + (e.AwaitingHostGenerated ? ", waiting for the host" : "")
                    + (e.Excluded ? ", excluded" : "")
                    + (e.CarriedOverLevel ? ", carried over" : "")
                    + (e.EnteredDuringTransition ? ", entered during a transition" : "")
                    + (HostHold.Holding(e) ? ", loading screen held" : "")
                    + (e.OwnLoadDoneAt >= 0f ? string.Format(", own loading done {0:0.0}s ago", now - e.OwnLoadDoneAt) : "")
                    + (e.BlockingSince >= 0f ? string.Format(", blocking for {0:0.0}s", now - e.BlockingSince) : "")
                    + (e.Attempt > 0 ? string.Format(", attempt {0}", e.Attempt) : "")
                    + ", other pending: " + (pending.Count == 0 ? "none" : string.Join(",", pending));
            } catch (Exception x) {
                return "state unavailable: " + x.GetBaseException().Message;
            }
        }

        // ---- unity plumbing -----------------------------------------------------------

        // A new LevelGenerator instance marks a new level scene.
        internal void CheckNewLevel() {
            LevelGenerator lg = LevelGenerator.Instance;
            if (lg != null && lg != _seenLevelGen) {
                _seenLevelGen = lg;
                OnNewLevelScene();
            }
        }

        private void Update() {
            CheckNewLevel();
            HostHold.Tick();
            // Entries are cleared without Dropped events when this client is not the host.
            if (!Net.IsHost) {
                // A client that is no longer host drops the host-side machinery entirely.
                if (_entries.Count > 0) _entries.Clear();
                return;
            }

            JoinDiagnostics.Tick();
            LateJoin.Host.Gate.VoiceServerWatch.Tick();

            // Leaving to the lobby drops everyone; during a restart only players who actually left
            // are dropped.
            if (SemiFunc.RunIsLobbyMenu()) {
                RunManager rmm = RunManager.instance;
                bool returning = rmm != null && !rmm.restarting;
                // Snapshot, because Drop removes from the dictionary during the loop.
                foreach (JoinEntry e in Entries.ToList()) {
                    if (returning) Drop(e, "host is in the lobby menu");
                    else if (!Net.InRoom(e.Player)) Drop(e, "left the room");
                }
                return;
            }

            float now = Time.realtimeSinceStartup;
            bool hostGenerated = HostGenerated();
            // Snapshot, because Drop and EnterInScene (through OnJoined) remove entries during the
            // loop.
            foreach (JoinEntry e in Entries.ToList()) {
                if (!Net.InRoom(e.Player)) { Drop(e, "left the room"); continue; }

                if (e.AwaitingHostGenerated && hostGenerated) {
                    if (e.HostGeneratedSeenAt < 0f) e.HostGeneratedSeenAt = now;
                    // With a modules report already on record, or for a carried-over entry,
                    // catch-up starts at once; otherwise it waits 3s after the host was first seen
                    // generated.
                    if (e.SkipModuleReplay || now - e.HostGeneratedSeenAt > 3f)
                        EnterInScene(e);
                }
                EarlyStartRelease(e, now);
                CheckBlocking(e, now);
                // InScene gets twice the Generated timeout. Example: with GeneratedTimeout at 30s,
                // InScene times out after 60s.
                float timeout = e.Phase == JoinPhase.Entered ? Cfg.InSceneTimeout.Value
                    : e.Phase == JoinPhase.InScene ? 2f * Cfg.GeneratedTimeout.Value
                    : e.Phase == JoinPhase.ModulesReady ? Cfg.GeneratedTimeout.Value
                    : Cfg.JoinedTimeout.Value;

                // Excluded joiners are retried every frame after their timeout; the shared
                // per-level key keeps this to one removal.
                if (e.Excluded) {
                    // The stuck, kept joiner: keep trying to give up on them.
                    if (e.SincePhase > timeout) {
                        e.ExcludedLevel = LevelSerial;
                        ReleaseHeldStart(e);
                        KickUnbuilt(e);
                    }
                    continue;
                }

                // While waiting for the host's level, no timeout is applied to the joiner.
                if (e.AwaitingHostGenerated && !hostGenerated) continue;

                if (e.SincePhase > timeout) {
                    e.Excluded = true;
                    e.ExcludedLevel = LevelSerial;
                    Log.Warn(string.Format("{0} stuck in {1} for {2:0}s; no longer waiting for them", e.Name, e.Phase, e.SincePhase));
                    // With Kick configured, any stuck joiner is removed; otherwise only one who
                    // never built the level is.
                    if (Cfg.OnTimeout.Value == TimeoutAction.Kick) Net.Kick(e.Player, string.Format("stuck in {0}", e.Phase));
                    else KickUnbuilt(e);
                } else {
                    LoadingWatchdog(e, now);
                }
            }
        }

        // A joiner blocks the whole party while the host has a level being built or entered,
        // they have not reported their modules, other players are waiting for them, and every
        // other player missing from the host's ready list has reported in.
        private bool IsBlocking(JoinEntry e, out float waitersSince, out int waiters, out bool loading) {
            waitersSince = -1f;
            waiters = 0;
            loading = e.CarriedOverLevel || e.EnteredBeforeGenerated;
            if (e.ModulesReadyLevel == LevelSerial) return false; // they did report in
            // A loading joiner who is in this level's scene and not excluded is still legitimately
            // building.
            if (loading && !e.Excluded && e.SceneLevel == LevelSerial) return false;
            LevelGenerator lg = LevelGenerator.Instance;
            RunManager rm = RunManager.instance;
            Room room = PhotonNetwork.CurrentRoom;
            if (lg == null || rm == null || room == null || rm.restarting) return false;
            // Only while a level is actually being built and entered.
            if (!lg.Generated && lg.State <= LevelGenerator.States.Check) return false;

            List<Player> ready = lg.ModulesReadyPlayerList;
            if (ready == null || ready.Contains(e.Player)) return false; // not blocking

            if (loading) {
                // The others wait from the level's start.
                waitersSince = _levelStartAt >= 0f ? _levelStartAt : e.EnteredAt;
                foreach (Player p in room.Players.Values) {
                    // Counts non-host players other than this joiner who already reported and so
                    // wait on them.
                    if (p != null && !p.IsMasterClient && p != e.Player && ready.Contains(p)) waiters++;
                }
                if (waiters == 0) return false; // nobody is still waiting on them; not blocking
            } else {
                // A joiner not yet excluded only counts once they have been stalled for a while.
                if (!e.Excluded) {
                    string detail;
                    // An unexcluded joiner counts only after 60s in the level and a stall
                    // confirmed by the diagnostics records.
                    if (!(Time.realtimeSinceStartup - e.EnteredAt > StalledKickSeconds
                          && JoinDiagnostics.Stalled(e.Actor, out detail))) return false;
                }
                // Everyone who reported their modules since this joiner entered waits on them.
                foreach (KeyValuePair<int, (float firstAt, float seenAt)> kv in _modulesReadyAt) {
                    // Only reports observed at or after this joiner's entry count. waitersSince
                    // takes the earliest firstAt, which is the reporter's entry time, not the time
                    // of their report.
                    if (kv.Key == e.Actor || kv.Value.seenAt < e.EnteredAt) continue;
                    if (Net.PlayerByActor(kv.Key) == null) continue;
                    waiters++;
                    if (waitersSince < 0f || kv.Value.firstAt < waitersSince) waitersSince = kv.Value.firstAt;
                }
                if (waiters == 0) return false; // nobody is still waiting on them; not blocking
            }

            // Every other player missing from the ready list must be a pending joiner that
            // has reported in; otherwise someone else holds the setup too.
            foreach (Player p in room.Players.Values) {
                if (p == null || p == e.Player || ready.Contains(p)) continue;
                JoinEntry o = Get(p);
                if (o == null || o.ModulesReadyLevel != LevelSerial) return false;
            }
            return true;
        }

        // Kicks a blocking joiner once their grace, measured from the moment the host first
        // sees them blocking, has run out.
        private void CheckBlocking(JoinEntry e, float now) {
            float waitersSince; int waiters; bool loading;
            // Any frame that is not blocking resets the clock, so the grace starts over.
            if (!Cfg.KickBlockingJoiner.Value || !IsBlocking(e, out waitersSince, out waiters, out loading)) {
                e.BlockingSince = -1f;
                return;
            }
            // Told about the wait when it is first seen, before the grace.
            if (e.BlockingSince < 0f) {
                e.BlockingSince = now;
                Log.Warn(string.Format("{0} has not reported their level modules; {1} other player(s) wait for them to set up the level", e.Name, waiters));
                return;
            }
            // Worked example with a 20s BlockingGrace: blocking first seen at 130 and others
            // waiting since 80 gives 150, then capped to 80+45=125, then raised to at least
            // 130+1.5=131.5. A loading blocker is therefore held to the 40–45s window after the
            // wait began, but never kicked less than 1.5s after first being seen.
            float grace = e.BlockingSince + Cfg.BlockingGrace;
            if (loading) {
                grace = Mathf.Min(Mathf.Max(grace, waitersSince + BlockerFloorSeconds),
                                  waitersSince + BlockerCeilingSeconds);
                grace = Mathf.Max(grace, e.BlockingSince + BlockerMinSeconds);
            }
            if (now < grace) return;
            // The "held:" key for this level is shared with KickUnbuilt, OnChangeLevel and
            // ReleaseHeldStart, so these paths together act at most once per joiner per level.
            if (!e.Once("held:" + LevelSerial)) return;
            Net.Kick(e.Player, string.Format("never reported their level modules; held {0} other player(s)' level setup for {1:0}s", waiters, now - e.BlockingSince));
        }

        // A timed-out joiner who never built the level keeps the game closed: remove them,
        // once per level.
        private static void KickUnbuilt(JoinEntry e) {
            // Applies only to a joiner with no modules report in this level who is past waiting
            // for the host.
            if (!Cfg.KickBlockingJoiner.Value || e.ModulesReadyLevel == LevelSerial || e.Phase >= JoinPhase.ModulesReady || e.AwaitingHostGenerated) return;
            if (!e.Once("held:" + LevelSerial)) return;
            Net.Kick(e.Player, string.Format("timed out in {0} without building the level (it keeps the game closed)", e.Phase));
        }

        // Fires when the level changes: joiners excluded in the current level without having
        // built it are removed rather than carried into the next one.
        internal void OnChangeLevel() {
            if (!Net.IsHost) return;
            if (!Cfg.KickBlockingJoiner.Value) return;
            foreach (JoinEntry e in Entries.ToList()) {
                // Runs before the level changes, so LevelSerial still names the level being left.
                if (e.Excluded && e.ExcludedLevel == LevelSerial
                    && e.ModulesReadyLevel != LevelSerial && e.Phase < JoinPhase.ModulesReady
                    && e.Once("held:" + LevelSerial))
                    Net.Kick(e.Player, "timed out without building the level; carrying them over would stall everyone's next level");
            }
        }

        // Re-sends every other in-game player's loading-done message to a joiner whose loading
        // seems stuck, unless the host's loading screen holds them back.
        private static void LoadingWatchdog(JoinEntry e, float now) {
            if (!Cfg.LoadingWatchdog.Value || e.Phase < JoinPhase.InScene || e.LevelSerial != LevelSerial
                || e.WatchdogRounds >= WatchdogMaxRounds) return;
            // At most 2 rounds, at least 10s apart. Example: own loading done at 100 gives a first
            // round after 106 and a second no earlier than 116.
            if (e.WatchdogAt >= 0f && now - e.WatchdogAt < WatchdogGap) return;
            // While the host's loading screen holds them, no re-send happens; after the hold ends
            // there is a further 6s pause.
            if (HostHold.Holding(e)) { e.WatchdogHeldAt = now; return; }
            if (e.WatchdogHeldAt >= 0f && now - e.WatchdogHeldAt < 6f) return;
            // Triggers 6s after their own loading finished or, without that, 20s after their level
            // was generated; with neither recorded nothing is sent.
            if (!(e.OwnLoadDoneAt >= 0f ? now - e.OwnLoadDoneAt > WatchdogAfterOwnDone
                                        : e.GeneratedAt >= 0f && now - e.GeneratedAt > WatchdogWithoutOwnDone)) return;
            GameDirector gd = GameDirector.instance;
            LevelGenerator lg = LevelGenerator.Instance;
            RunManager rm = RunManager.instance;
            if (gd == null || lg == null || rm == null || rm.restarting || !HostPlaying(gd)) return;
            // Only a real level, shop or arena is ever re-sent.
            Level thisLevel = lg.Level;
            if (thisLevel == null || !(SemiFunc.RunIsLevel(thisLevel) || SemiFunc.IsLevelShop(thisLevel) || SemiFunc.IsLevelArena(thisLevel))) return;
            e.WatchdogRounds++;
            e.WatchdogAt = now;
            int resent = 0;
            foreach (PlayerAvatar a in gd.PlayerList.ToList()) {
                try {
                    // Only players in the game.
                    if (a == null || !a.levelAnimationCompleted) continue;
                    PhotonView view = a.photonView;
                    if (view == null || view.ViewID == 0 || view.Owner == null || view.Owner.ActorNumber == e.Actor) continue;
                    // The host's own avatar is sent directly; other players' avatars are sent in
                    // their owner's name only when lending is allowed and the owner is not a
                    // pending joiner.
                    if (view.Owner.IsLocal) {
                        if (Net.Rpc(view, nameof(PlayerAvatar.LoadingLevelAnimationCompletedRPC), e.Player)) resent++;
                        continue;
                    }
                    if (!Net.LendSafe(view) || IsPending(view.Owner)) continue;
                    if (Net.RpcAsOwner(view, nameof(PlayerAvatar.LoadingLevelAnimationCompletedRPC), e.Player)) resent++;
                } catch (Exception x) { Log.Warn("loading watchdog send failed: " + x.GetBaseException().Message); }
            }
            string how = e.OwnLoadDoneAt >= 0f
                ? string.Format("{0:0}s after their own loading animation", now - e.OwnLoadDoneAt)
                : string.Format("{0:0}s after their level was built", now - e.GeneratedAt);
            Log.Info(string.Format("{0} still loading {1}; re-sent {2} loading-done messages (round {3})", e.Name, how, resent, e.WatchdogRounds));
        }

        // The joiner's own avatar while the host's loading screen still stands for a generated
        // level and their loading animation has not completed. Null outside that shape.
        private static PlayerAvatar HeldStartBy(JoinEntry e) {
            GameDirector gd = GameDirector.instance;
            LoadingUI ui = LoadingUI.instance;
            LevelGenerator lg = LevelGenerator.Instance;
            RunManager rm = RunManager.instance;
            if (gd == null || ui == null || lg == null || rm == null || !lg.Generated || rm.restarting) return null;
            // Only while the host is at the level start and its own loading screen is still
            // running.
            if (gd.currentState != GameDirector.gameState.Start || ui.levelAnimationCompleted) return null;
            Level lv = lg.Level;
            if (lv == null || !(SemiFunc.RunIsLevel(lv) || SemiFunc.IsCurrentLevel(lv, rm.levelTutorial) || SemiFunc.IsLevelShop(lv) || SemiFunc.IsLevelArena(lv))) return null;
            PlayerAvatar a = gd.PlayerList.FirstOrDefault(x => x != null && x.photonView != null && x.photonView.Owner == e.Player);
            if (a == null || a.levelAnimationCompleted) return null;
            return a;
        }

        /// <summary>
        /// True when the host's avatar has finished loading and every avatar still loading is this
        /// joiner or another pending joiner; avatars without an owner are ignored.
        /// </summary>
        private static bool OnlyPendingHoldStart(JoinEntry e) {
            PlayerAvatar me = PlayerAvatar.instance;
            GameDirector gd = GameDirector.instance;
            if (me == null || !me.levelAnimationCompleted || gd == null) return false;
            foreach (PlayerAvatar a in gd.PlayerList) {
                if (a == null || a.levelAnimationCompleted) continue;
                Player owner = a.photonView != null ? a.photonView.Owner : null;
                if (owner == null || owner == e.Player || IsPending(owner)) continue;
                return false;
            }
            return true;
        }

        // When only pending joiners keep everyone at the level start, marks this joiner's
        // loading as done once the grace has passed, once per level.
        private static void EarlyStartRelease(JoinEntry e, float now) {
            PlayerAvatar held = Cfg.EarlyStartRelease.Value && !e.AwaitingHostGenerated ? HeldStartBy(e) : null;
            // The grace must run without interruption: any frame where the shape does not hold
            // restarts it.
            if (held == null || !OnlyPendingHoldStart(e)) { e.HeldStartAt = -1f; return; }
            if (e.HeldStartAt < 0f) { e.HeldStartAt = now; return; }
            if (now - e.HeldStartAt < HeldStartGraceSeconds) return;
            // The "lend:" key is shared with ReleaseHeldStart, so loading is marked done at most
            // once per joiner per level.
            if (!e.Once("lend:" + LevelSerial)) return;
            int relayed = LendLoadingDone(e, held);
            Log.Warn(string.Format("{0}'s loading kept everyone at the level start for {1:0}s; marked their loading as done (host and {2} players)", e.Name, now - e.HeldStartAt, relayed));
        }

        // Marks the joiner's avatar as done loading on the host and sends the loading-done
        // message in the avatar's name to every other player; returns how many sends went out.
        private static int LendLoadingDone(JoinEntry e, PlayerAvatar a) {
            // Set on the host first so the host's own loading screen stops waiting for this
            // avatar.
            a.levelAnimationCompleted = true;
            e.LoadingLent = true;
            PhotonView view = a.photonView;
            int n = 0;
            foreach (Player p in PhotonNetwork.PlayerListOthers) {
                if (p.ActorNumber == e.Actor) continue;
                JoinEntry o = Get(p);
                // && binds tighter than ||, so players with no entry always get the message, while
                // a pending joiner gets it only once they are InScene or later, and then only once
                // per level and avatar view under the "loading-done:" key.
                if (o == null || o.Phase >= JoinPhase.InScene && o.Once("loading-done:" + LevelSerial + ":" + view.ViewID)) {
                    if (Net.RpcAsOwner(view, nameof(PlayerAvatar.LoadingLevelAnimationCompletedRPC), p)) n++;
                }
            }
            return n;
        }

        // A timed-out joiner who holds everyone at the level start: after a short grace for one
        // still in the first phase, they are removed if they never reported their modules, or
        // their loading is marked done otherwise.
        private void ReleaseHeldStart(JoinEntry e) {
            PlayerAvatar held = HeldStartBy(e);
            if (held == null) return;
            if (e.AwaitingHostGenerated) return;
            // A joiner still before InScene gets 5s from first being seen holding the start; later
            // phases are acted on at once.
            if (e.Phase < JoinPhase.InScene) {
                float graceNow = Time.realtimeSinceStartup;
                if (e.HeldSeenAt < 0f) { e.HeldSeenAt = graceNow; return; }
                if (graceNow - e.HeldSeenAt < HeldGraceSeconds) return;
            }
            // Without a modules report they are removed; with one, their loading is marked done
            // instead.
            if (e.ModulesReadyLevel != LevelSerial) {
                if (!e.Once("held:" + LevelSerial)) return;
                Log.Warn(e.Name + " holds everyone's loading screen and never reported their modules; removing them");
                Net.Kick(e.Player, "holding the level start");
                return;
            }
            if (!e.Once("lend:" + LevelSerial)) return;
            int relayed = LendLoadingDone(e, held);
            Log.Warn(string.Format("{0} timed out while holding the level start; marked their loading as done (host and {1} players)", e.Name, relayed));
        }

        // A new level scene: every pending entry is carried over and restarts its catch-up
        // against the new level.
        private void OnNewLevelScene() {
            // Bumped first: every mark tagged with the old serial becomes stale for the new level.
            LevelSerial++;
            _lateArrivals.Clear();
            _menuArrivals.Clear();
            _modulesReadyAt.Clear();
            _levelStartAt = Time.realtimeSinceStartup;
            foreach (JoinEntry e in _entries.Values) {
                e.CarriedOverLevel = true;
                // Only entries that had reached Generated lose their exclusion; excluded ones that
                // never built stay excluded into the new level.
                bool wasReady = e.Phase >= JoinPhase.Generated;
                e.Phase = JoinPhase.Entered;
                e.PhaseAt = Time.realtimeSinceStartup;
                // The new level is treated as already reported for catch-up purposes, so entry
                // does not wait the 3s.
                e.SkipModuleReplay = true;
                e.AwaitingHostGenerated = false;
                e.JoinedSeen = false;
                e.HeldSeenAt = -1f;
                e.HostFlagAtEntry = false;
                e.GeneratedAt = -1f;
                e.OwnLoadDoneAt = -1f;
                e.LoadingLent = false;
                e.BlockingSince = -1f;
                e.HeldStartAt = -1f;
                e.WatchdogRounds = 0;
                e.WatchdogAt = -1f;
                e.WatchdogHeldAt = -1f;
                if (wasReady) e.Excluded = false;
            }
            try { NewLevel?.Invoke(); } catch (Exception e) { Log.Error("NewLevel handler threw: " + e); }
        }

        // ---- Photon callbacks ---------------------------------------------------------
        public void OnPlayerEnteredRoom(Player newPlayer) {
            if (!Net.IsHost || newPlayer == null || newPlayer.IsLocal) return;
            // A join arriving while the host sits in the main menu is normal, not late.
            RunManager rm = RunManager.instance;
            // A restart reported from the menu level still counts as a late join.
            bool inMenu = SemiFunc.MenuLevel() && (rm == null || !rm.restarting);
            LoadTracker.OnPlayerEntered(newPlayer);
            JoinDiagnostics.OnPlayerEntered(newPlayer, inMenu);
            LateJoin.Host.Gate.VoiceServerWatch.OnPlayerEntered(newPlayer);
            // The other trackers learn of every joiner; only late joiners get an entry.
            if (inMenu) return;
            LevelGenerator lg = LevelGenerator.Instance;
            PlayerAvatar me = PlayerAvatar.instance;
            JoinEntry entry = new JoinEntry(newPlayer) {
                EnteredDuringTransition = !HostSteady(),
                EnteredBeforeGenerated = lg != null && !lg.Generated,
                // Whether our own avatar had already finished its loading animation when they arrived.
                HostFlagAtEntry = me != null && me.photonView != null && me.photonView.IsMine && me.levelAnimationCompleted,
            };
            _entries[entry.Actor] = entry;
            Room room = PhotonNetwork.CurrentRoom;
            Log.Info(string.Format("{0} ({1}) is joining late{2}, room {3}/{4}", entry.Name, entry.Actor,
                entry.EnteredDuringTransition ? " (during a transition)" : "", room?.PlayerCount, room?.MaxPlayers));
            int cap = Cfg.MaxLoadingJoiners.Value;
            // A cap of 0 or less disables closing; the count already includes this new joiner.
            if (cap > 0 && LoadingJoinerCount >= cap) LateJoin.Host.Gate.GateController.CloseNow("a joiner is loading");
        }

        public void OnPlayerLeftRoom(Player otherPlayer) {
            JoinEntry e = Get(otherPlayer);
            LoadTracker.OnPlayerLeft(otherPlayer);
            bool quiet = JoinDiagnostics.OnPlayerLeft(otherPlayer, e);
            LateJoin.Host.Gate.VoiceServerWatch.OnPlayerLeft(otherPlayer);
            // Drop is quiet when the diagnostics ask for it; the per-level records are cleared
            // even for players without an entry.
            if (e != null) Drop(e, "left the room", quiet);
            if (otherPlayer != null) { _lateArrivals.Remove(otherPlayer.ActorNumber); _menuArrivals.Remove(otherPlayer.ActorNumber); _modulesReadyAt.Remove(otherPlayer.ActorNumber); }
        }

        public void OnMasterClientSwitched(Player newMasterClient) {
            // Snapshot, because Drop removes from the dictionary.
            foreach (JoinEntry e in Entries.ToList()) Drop(e, "master switched");
        }

        public void OnLeftRoom() {
            _entries.Clear();
            _lateArrivals.Clear();
            _menuArrivals.Clear();
            _modulesReadyAt.Clear();
            ModChannel.ModdedActors.Clear();
            LoadTracker.OnRoomChanged();
            JoinDiagnostics.OnRoomChanged();
            LateJoin.Host.Gate.VoiceServerWatch.OnRoomChanged();
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinedRoom() {
            ModChannel.Announce();
            _entries.Clear();
            _lateArrivals.Clear();
            _menuArrivals.Clear();
            _modulesReadyAt.Clear();
            ModChannel.ModdedActors.Clear();
            LoadTracker.OnRoomChanged();
            JoinDiagnostics.OnRoomChanged();
            LateJoin.Host.Gate.VoiceServerWatch.OnRoomChanged();
        }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
    }
}
