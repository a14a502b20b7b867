using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using LateJoin.Host.Barriers;
using LateJoin.Host.Gate;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Core;

/// <summary>
/// Diagnostics: what a joining player actually sends, and how fast. Records per-player volume
/// and event codes, the game's own loading flags, room cache contents and property size, and
/// host scene state at each event. Nothing is changed in the loading path; it only records.
/// Gated on JoinDiagnostics.
/// </summary>
internal static class JoinDiagnostics
{
    private sealed class Record
    {
        internal int Actor;
        internal string Name;
        internal string UserId;
        internal float EnteredAt;             // room time of the enter event
        internal bool Lobby;
        internal string Scene;
        internal int CountAtEntry;
        internal int Events;
        internal int FirstCode = -1;
        internal float FirstAt = -1f;
        internal float LastAt = -1f;
        internal readonly Queue<byte> Last = new(6);
        internal bool WarnedSilent;
        internal bool Survived;
        internal float SpawnedAt = -1f;
        internal readonly float[] PhaseAt = { -1f, -1f, -1f, -1f, -1f };
        internal string Kick;
        internal float StatusAt = -1f;                 // last loading-status line for this player
        internal int EventsAtStatus;
        internal float Rate = -1f;                     // latest events/s, sampled every ~5s
        internal float RateAt = -1f;
        internal int EventsAtRate;
    }

    private static readonly Dictionary<int, Record> Records = new();
    private static readonly Dictionary<byte, int> PersistentByCode = new();   // the stuck end of the cache
    private static readonly Queue<string> Outcomes = new(11);                 // recent joiners: the user of a dropped join, or null
    private static int _cacheLevel, _cachePersistent, _cacheUnkeyed, _cacheGlobal, _cacheRemoves;
    private static float _roomSince = -1f;
    private static int _streak;                     // joiners in a row that left with 0 events
    private static int _roomDrops;                  // joiners who left within the survival window
    private static int _roomEnters;
    private static int _dropsAtNotice;
    private static string _pendingNotice;
    private static float _menuReadySince = -1f;
    private static bool _subscribed;
    private static long _roomEvents;                // every decoded event in this room
    private static long _roomEventsAtSample;
    private static float _roomSampleAt = -1f;
    private static float _roomRate = -1f;
    private static string _fileChecked;

    private const float SilentWarnSeconds = 3f;       // normal joins report within a second
    private const float QuickLeaveSeconds = 15f;      // leaving before this counts as a dropped join
    private const int StreakForNotice = 3;
    private const float SilentSeconds = 5f;           // connection lost if nothing for this long
    private const int DropsForNotice = 3;             // dropped joins among recent joiners before asking
    private const int DropWindow = 10;
    private const int LastCodes = 5;
    private const int KeepFileDays = 7;
    private const float StatusAfter = 15f;              // loading status lines from this long after entering
    private const float StatusEvery = 10f;
    private const float CrawlRate = 2f;                 // below this they are barely loading
    private const float RateWindow = 5f;
    private const float StalledAfter = 10f;             // min in-room age before the gate may release the barrier for them

    private static bool On => Cfg.JoinDiagnostics != null && Cfg.JoinDiagnostics.Value;

    /// <summary>
    /// Hook the host's room traffic. Safe to call repeatedly; only the first call subscribes.
    /// </summary>
    internal static void Subscribe()
    {
        if (_subscribed) return;
        try
        {
            var client = PhotonNetwork.NetworkingClient;
            // Returns without marking subscribed, so a later call can retry.
            if (client == null) return;
            client.EventReceived += OnEvent;
            JoinTracker.PhaseReached += OnPhase;
            JoinTracker.NewLevel += OnNewLevel;
            _subscribed = true;
        }
        catch (Exception e)
        {
            Log.Warn("join diagnostics: event hook failed: " + e.GetBaseException().Message);
        }
    }

    /// <summary>True if this run must not host: the server avoid list matches, or a previous
    /// session here recorded dropped joins against that server's address range.</summary>
    internal static bool ServerAvoided(string address, out string why)
    {
        why = null;
        try
        {
            var host = ServerHistory.Host(address);
            // An address with no host part is never avoided.
            if (string.IsNullOrEmpty(host)) return false;
            var list = Cfg.AvoidServers?.Value;
            if (!string.IsNullOrWhiteSpace(list))
                foreach (var raw in list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // "10.0.0.*" and "10.0.0." both become "10.0.0". The match then needs an exact
                    // host or a following dot, so "10.0.0" does not match "10.0.01".
                    var prefix = raw.Trim().TrimEnd('.', '*').TrimEnd('.');
                    if (prefix.Length == 0) continue;
                    if (host == prefix || host.StartsWith(prefix + ".", StringComparison.Ordinal))
                    {
                        why = "listed in AvoidServers";
                        return true;
                    }
                }
            // The remembered history is only consulted while the record file is enabled as well.
            if (Cfg.AvoidBadServers != null && Cfg.AvoidBadServers.Value && Cfg.JoinRecordFile != null
                && Cfg.JoinRecordFile.Value && ServerHistory.Bad(address, out var drops, out var enters))
            {
                why = $"{drops} of {enters} joining players lost their connection on {ServerHistory.Key(address)}.x before";
                return true;
            }
        }
        catch (Exception e)
        {
            Log.Debug("server avoid check failed: " + e.GetBaseException().Message);
        }
        return false;
    }

    internal static void OnRoomChanged()
    {
        Records.Clear();
        PersistentByCode.Clear();
        _cacheLevel = _cachePersistent = _cacheUnkeyed = _cacheGlobal = _cacheRemoves = 0;
        // Logged before the counters below are cleared.
        if (_roomDrops > 0)
            Log.Info($"join record room summary: {_roomEnters} enters, {_roomDrops} lost the connection while joining");
        // Saves the previous room's counts before the new room's key is taken.
        ServerHistory.Flush();
        _streak = 0;
        Outcomes.Clear();
        _dropsAtNotice = _roomEnters = _roomDrops = 0;
        _pendingNotice = null;
        // Outside a room the age stays -1, so RoomAgeMinutes reports 0.
        _roomSince = PhotonNetwork.InRoom ? Time.realtimeSinceStartup : -1f;
        if (PhotonNetwork.InRoom && On)
        {
            Note("room server: " + ServerInfo());
            ServerHistory.EnterRoom();
        }
    }

    private static void OnEvent(EventData ev)
    {
        try
        {
            if (ev == null) return;
            var code = ev.Code;
            // These two codes are skipped before the room counter too, so the room traffic rate
            // excludes joins and leaves.
            if (code == 255 || code == 254) return;   // join and leave; the tracker already sees these
            // Counted before the record lookup, so the room rate covers all traffic even while no
            // joiner is being tracked.
            _roomEvents++;
            if (Records.Count == 0) return;
            var sender = ev.Sender;
            if (sender <= 0 || !Records.TryGetValue(sender, out var r)) return;
            var now = Time.realtimeSinceStartup;
            // Post-increment: only a sender's first event sets the first code and its time,
            // measured from their entry.
            if (r.Events++ == 0)
            {
                r.FirstCode = code;
                r.FirstAt = now - r.EnteredAt;
            }
            r.LastAt = now - r.EnteredAt;
            r.Last.Enqueue(code);
            while (r.Last.Count > LastCodes) r.Last.Dequeue();
        }
        catch
        {
            // Never let the diagnostic sink break the game's own event handling.
        }
    }

    internal static void OnPlayerEntered(Player p, bool lobby)
    {
        try
        {
            if (!On || !Net.IsHost || p == null || p.IsLocal) return;
            _roomEnters++;
            ServerHistory.Enter();
            // A room joined before diagnostics were on starts its age at the first recorded enter.
            if (_roomSince < 0f) _roomSince = Time.realtimeSinceStartup;
            var room = PhotonNetwork.CurrentRoom;
            var r = new Record
            {
                Actor = p.ActorNumber, Name = p.NickName, UserId = p.UserId,
                EnteredAt = Time.realtimeSinceStartup, Lobby = lobby,
                Scene = Scene(), CountAtEntry = room != null ? room.PlayerCount : 0,
            };
            Records[r.Actor] = r;
            var line = $"enter: {r.Name} ({r.Actor}, {r.UserId}) in the {r.Scene}, room {r.CountAtEntry}/{room?.MaxPlayers}, "
                       + $"room age {RoomAgeMinutes():0}min, gate {GateController.Describe()}, cache {Tally()}, properties {PropertiesSize()}";
            Log.Info("join record " + line);
            WriteFile(line);
        }
        catch (Exception e)
        {
            Log.Warn("join diagnostics: enter record failed: " + e.GetBaseException().Message);
        }
    }

    internal static void OnSceneSpawned(Player sender)
    {
        // Only the first spawn counts.
        if (sender != null && Records.TryGetValue(sender.ActorNumber, out var r) && r.SpawnedAt < 0f)
            r.SpawnedAt = Time.realtimeSinceStartup - r.EnteredAt;
    }

    /// <summary>A message that should also reach the join record file, not only the log.</summary>
    internal static void Note(string line)
    {
        if (string.IsNullOrEmpty(line)) return;
        Log.Info(line);
        // Always logged; the file also needs JoinRecordFile, which WriteFile checks.
        if (Cfg.JoinDiagnostics != null && Cfg.JoinDiagnostics.Value) WriteFile("note: " + line);
    }

    /// <summary>
    /// A decision the host made about a joining player, kept next to their record so a leave
    /// can be ascribed to it.
    /// </summary>
    internal static void NoteKick(Player p, string why)
    {
        if (p != null && Records.TryGetValue(p.ActorNumber, out var r)) r.Kick = why;
    }

    /// <summary>
    /// Somebody being kicked or banned through the game's own menu (event 124 is a ban, the
    /// other a kick); the first element of the content names the actor.
    /// </summary>
    internal static void NoteKickEvent(byte code, object content)
    {
        if (!Net.IsHost || content is not object[] arr || arr.Length == 0 || arr[0] is not int actor) return;
        // A reason recorded through NoteKick is kept over the menu event.
        if (Records.TryGetValue(actor, out var r) && r.Kick == null)
            r.Kick = code == 124 ? "banned (game menu)" : "kicked (game menu)";
    }

    private static void OnPhase(JoinEntry e)
    {
        try
        {
            if (e == null || !Records.TryGetValue(e.Actor, out var r)) return;
            var i = (int)e.Phase;
            // Phases outside the five slots are ignored; times are relative to entry.
            if (i >= 0 && i < r.PhaseAt.Length) r.PhaseAt[i] = e.PhaseAt - r.EnteredAt;
            if (e.Phase == JoinPhase.Joined)
            {
                _streak = 0;   // a good join ends the run of dead joiners
                WriteFile($"joined: {r.Name} ({r.Actor}) after {Time.realtimeSinceStartup - r.EnteredAt:0.0}s, {Phases(r)}, {r.Events} events");
            }
        }
        catch
        {
            // Diagnostics must never throw into the hook gate.
        }
    }

    /// <summary>
    /// A new level starts, so the per-level cache tally starts over.
    /// </summary>
    private static void OnNewLevel()
    {
        // Only the level count resets; persistent and other counts last until the room changes.
        if (Net.IsHost) _cacheLevel = 0;
    }

    /// <summary>
    /// Every room-cache operation the host performs. Removals and global cache writes are counted
    /// apart; other content is tallied by whether its Hashtable key 9 marks it persistent.
    /// </summary>
    internal static void OnCacheOp(byte code, object content, EventCaching caching)
    {
        if (!Net.IsHost) return;
        if (caching == EventCaching.RemoveFromRoomCache) { _cacheRemoves++; return; }
        if (caching == EventCaching.AddToRoomCacheGlobal) { _cacheGlobal++; return; }
        // Key 9 set to true counts as persistent and false as per level. A missing key or a
        // non-bool value counts as unkeyed.
        var keep = content is Hashtable table && table.ContainsKey((byte)9)
                   ? table[(byte)9]
                   : null;
        if (keep is bool persistent)
        {
            if (persistent)
            {
                _cachePersistent++;
                // Per-code counts feed the top three shown by Tally.
                PersistentByCode[code] = PersistentByCode.TryGetValue(code, out var n) ? n + 1 : 1;
            }
            else _cacheLevel++;
        }
        else _cacheUnkeyed++;
    }

    /// <summary>
    /// Samples each joiner's event rate. 3s after entering, a player who has sent nothing is
    /// logged once at Warning, since normal joins report within a second.
    /// </summary>
    internal static void Tick()
    {
        if (!On) return;
        try
        {
            var now = Time.realtimeSinceStartup;
            foreach (var r in Records.Values)
            {
                var inRoom = now - r.EnteredAt;
                // The first tick only takes a baseline; Rate stays -1 until a full 5s window has
                // passed. For example, 40 events over 5s gives 8/s.
                if (r.RateAt < 0f)
                {
                    r.RateAt = now;
                    r.EventsAtRate = r.Events;
                }
                else if (now - r.RateAt >= RateWindow)
                {
                    r.Rate = (r.Events - r.EventsAtRate) / (now - r.RateAt);
                    r.RateAt = now;
                    r.EventsAtRate = r.Events;
                }
                // Warned once per record.
                if (!r.WarnedSilent && r.Events == 0 && inRoom > SilentWarnSeconds)
                {
                    r.WarnedSilent = true;
                    Log.Warn($"{r.Name} ({r.Actor}) has sent nothing {inRoom:0.0}s after entering the room (normal joins report within a second); " +
                             $"host in the {Scene()}, room {PhotonNetwork.CurrentRoom?.PlayerCount}, cache {Tally()}");
                }
                // Marked once per joiner, adding one survivor outcome to the drop window.
                if (!r.Survived && inRoom > QuickLeaveSeconds)
                {
                    r.Survived = true;
                    _streak = 0;   // surviving the window ends the run of dead joiners
                    Outcome(null);
                }
            }
            ShowPendingNotice(now);
            SampleRoomRate(now);
            LoadingStatus(now);
            LoadTracker.Tick(now);
        }
        catch (Exception e)
        {
            Log.Debug("join diagnostics tick failed: " + e.GetBaseException().Message);
        }
    }

    /// <summary>
    /// True when a player whose scene is up has been in the room long enough and her event flow
    /// has stopped, or runs far below what a healthy join produces. Lobby menus are exempt: many
    /// players wait there for long stretches.
    /// </summary>
    internal static bool Stalled(int actor, out string why)
    {
        why = null;
        // Lobby joiners and joiners whose scene never came up are never reported stalled.
        if (!On || !Records.TryGetValue(actor, out var r) || r.Lobby || r.SpawnedAt < 0f) return false;
        var inRoom = Time.realtimeSinceStartup - r.EnteredAt;
        if (inRoom < StalledAfter) return false;
        // With no events yet, silence runs from entry.
        var silent = r.Events == 0 ? inRoom : inRoom - r.LastAt;
        if (silent >= SilentSeconds)
        {
            why = $"frozen, nothing for {silent:0}s";
            return true;
        }
        // A Rate of -1 means no sample yet, which is not treated as crawling.
        if (r.Rate >= 0f && r.Rate < CrawlRate)
        {
            why = $"crawling, {r.Rate:0.0} events/s";
            return true;
        }
        return false;
    }

    /// <summary>One-line loading state for a player's record entry (log lines that name any actor).</summary>
    internal static string RateText(int actor)
    {
        if (!Records.TryGetValue(actor, out var r)) return "rate ?";
        var inRoom = Time.realtimeSinceStartup - r.EnteredAt;
        var silent = r.Events == 0 ? inRoom : inRoom - r.LastAt;
        if (silent >= SilentSeconds) return $"FROZEN or cut off ({silent:0}s silent)";
        if (r.Rate < 0f) return "rate ?";
        return r.Rate >= CrawlRate ? $"running ({r.Rate:0}/s)" : $"CRAWLING ({r.Rate:0.0}/s)";
    }

    private static void SampleRoomRate(float now)
    {
        if (_roomSampleAt < 0f)
        {
            _roomSampleAt = now;
            _roomEventsAtSample = _roomEvents;
            return;
        }
        var span = now - _roomSampleAt;
        if (span < RateWindow) return;
        _roomRate = (_roomEvents - _roomEventsAtSample) / span;
        _roomSampleAt = now;
        _roomEventsAtSample = _roomEvents;
    }

    /// <summary>
    /// While a joiner is still loading, say what the host sees of them: how fast their events
    /// arrive, the room's traffic at the host, and what the host is still waiting for.
    /// </summary>
    private static void LoadingStatus(float now)
    {
        if (!Net.IsHost) return;
        // Iterates a copy of the entries.
        foreach (var e in JoinTracker.Entries.ToList())
        {
            if (e == null || e.Phase >= JoinPhase.Generated) continue;
            if (!Records.TryGetValue(e.Actor, out var r) || r.Lobby) continue;   // lobby menus: many wait here for a while
            var inRoom = now - r.EnteredAt;
            if (inRoom < StatusAfter) continue;
            // At most one status line per joiner every 10s.
            if (r.StatusAt >= 0f && now - r.StatusAt < StatusEvery) continue;
            // The first line averages over the whole stay; later ones only since the previous
            // line. For example, 45 events by the 15s line gives 3.0/s.
            var span = r.StatusAt >= 0f ? now - r.StatusAt : inRoom;
            var delivered = r.Events - (r.StatusAt >= 0f ? r.EventsAtStatus : 0);
            r.StatusAt = now;
            r.EventsAtStatus = r.Events;
            // Spans of 0.1s or less report 0 rather than divide by a near-zero time.
            var rate = span > 0.1f ? delivered / span : 0f;
            var silent = r.Events == 0 ? inRoom : inRoom - r.LastAt;
            var hint = silent >= SilentSeconds ? $"FROZEN or cut off: nothing from them for {silent:0}s"
                : rate < CrawlRate ? "CRAWLING: their game is running only a few frames a second"
                : "their game is running";
            var line = $"loading status: {r.Name} ({r.Actor}) {inRoom:0}s in: {JoinTracker.Describe(e)}; "
                       + $"they sent {rate:0.0}/s ({r.Events} total, last {silent:0.0}s ago) -> {hint}; "
                       + $"room traffic {(_roomRate < 0f ? "?" : _roomRate.ToString("0"))}/s at the host; "
                       + Waiting(e);
            Log.Info(line);
            WriteFile(line);
        }
    }

    private static string Waiting(JoinEntry e)
    {
        try
        {
            if (e.Phase < JoinPhase.InScene) return "scene not up yet";
            if (e.ModulesReadyLevel != JoinTracker.LevelSerial) return "still building the level";
            var run = GameDirector.instance;
            var generator = LevelGenerator.Instance;
            var level = generator != null ? generator.Level : null;
            if (run == null || level == null || !SemiFunc.RunIsLevel(level) && !SemiFunc.IsLevelShop(level) && !SemiFunc.IsLevelArena(level))
                return "no loading flags needed here";
            var waiting = new List<string>();
            var total = 0;
            foreach (var a in run.PlayerList)
            {
                var v = a != null ? a.photonView : null;
                // The joiner's own avatar is not something they wait for.
                if (v == null || v.Owner == null || v.Owner.ActorNumber == e.Actor) continue;
                total++;
                var who = v.Owner.NickName;
                if (v.Owner.IsLocal && HostHold.Holding(e))
                {
                    waiting.Add(who + " (host, held on purpose)");
                    continue;
                }
                // Keyed by level serial and avatar view, so every new level needs each flag again.
                if (!e.Spent($"loading-done:{JoinTracker.LevelSerial}:{v.ViewID}"))
                {
                    var other = JoinTracker.Get(v.Owner);
                    waiting.Add(other != null ? $"{who} (also loading: {other.Phase})"
                        : who + (a.levelAnimationCompleted ? " (not sent)" : " (not sent, host copy not done either)"));
                }
            }
            return waiting.Count == 0 ? $"every loading-done flag sent ({total} avatars){(e.WatchdogRounds > 0 ? $", watchdog re-sent {e.WatchdogRounds}x" : "")}"
                : "may still wait for: " + string.Join(", ", waiting);
        }
        catch (Exception ex)
        {
            return "flags unavailable: " + ex.GetBaseException().Message;
        }
    }

    private static string LoadingVerdict(Record r, JoinEntry e, float inRoom, float silent)
    {
        if (r.SpawnedAt < 0f) return r.Events == 0 ? "never talked to the room (connection)" : "scene never came up";
        if (silent >= SilentSeconds) return $"frozen or cut off ({silent:0}s silent)";
        // Averaged over the whole stay, unlike the 5s sampled Rate.
        var rate = inRoom > 0.1f ? r.Events / inRoom : 0f;
        if (e.ModulesReadyLevel != JoinTracker.LevelSerial)
            return rate < CrawlRate ? $"crawled while building the level ({rate:0.0} events/s)" : "left while building the level";
        if (HostHold.Holding(e)) return "left behind the held loading screen";
        return "left after their level was built";
    }

    /// <summary>Closes a record; returns whether the join pass should be run right away.</summary>
    internal static bool OnPlayerLeft(Player p, JoinEntry e)
    {
        try
        {
            if (!On || !Net.IsHost || p == null || !Records.TryGetValue(p.ActorNumber, out var r)) return false;
            // Removed first, so late events from this actor are no longer counted.
            Records.Remove(p.ActorNumber);
            var inRoom = Time.realtimeSinceStartup - r.EnteredAt;
            var silent = r.Events == 0 ? inRoom : inRoom - r.LastAt;
            // Lost means not kicked and nothing heard for at least 5s at the moment of leaving.
            var dropped = r.Kick == null && silent >= SilentSeconds;
            var room = PhotonNetwork.CurrentRoom;
            var s = new System.Text.StringBuilder();
            s.Append($"leave: {r.Name} ({r.Actor}, {r.UserId}) after {inRoom:0.0}s");
            if (dropped) s.Append($" [connection lost, silent for {silent:0.0}s]");
            s.Append($"{(p.IsInactive ? " (inactive)" : "")}, entered in the {r.Scene}{(r.Lobby ? " (lobby menu)" : "")} as {r.CountAtEntry} in the room; ");
            if (r.Events == 0) s.Append("0 events");
            else s.Append($"{r.Events} events (first {r.FirstCode} at {r.FirstAt:0.00}s, last at {r.LastAt:0.0}s: {string.Join(",", r.Last)})");
            s.Append(r.SpawnedAt >= 0f ? $", scene up at {r.SpawnedAt:0.0}s" : ", scene never up");
            var phases = Phases(r);
            if (phases.Length > 0) s.Append(", " + phases);
            if (e != null) s.Append("; still pending: " + JoinTracker.Describe(e) + "; verdict: " + LoadingVerdict(r, e, inRoom, silent));
            if (r.Kick != null) s.Append("; kicked: " + r.Kick);
            s.Append($"; host in the {Scene()}, gate {GateController.Describe()}, room {room?.PlayerCount}/{room?.MaxPlayers}, room age {RoomAgeMinutes():0}min, cache {Tally()}");
            var line = s.ToString();
            // Quick leaves that never sent anything are raised to Warning.
            if (r.Events == 0 && inRoom < QuickLeaveSeconds) Log.Warn("join record " + line);
            else Log.Info("join record " + line);
            WriteFile(line);
            CountStreak(r, inRoom);
            CountDrop(r, dropped, inRoom);
            // A still-pending join entry is the signal to rerun the join pass.
            return e != null;
        }
        catch (Exception ex)
        {
            Log.Warn("join diagnostics: leave record failed: " + ex.GetBaseException().Message);
            return false;
        }
    }

    /// <summary>
    /// Counts joiners in a row who left within 15s having sent nothing (kicks excluded). Every
    /// third one in a row warns that the room may be broken for new joiners and, if enabled,
    /// queues a notice suggesting to recreate the lobby.
    /// </summary>
    private static void CountStreak(Record r, float inRoom)
    {
        // Any leave that sent events, stayed 15s or was kicked breaks the run.
        if (r.Events != 0 || inRoom >= QuickLeaveSeconds || r.Kick != null) { _streak = 0; return; }
        _streak++;
        // Warns at 3, 6, 9 and so on in a row, not on every dead joiner after the third.
        if (_streak < StreakForNotice || _streak % StreakForNotice != 0) return;
        Log.Warn($"{_streak} joiners in a row left within {QuickLeaveSeconds:0}s without sending anything (room age {RoomAgeMinutes():0}min, cache {Tally()}). " +
                 "This room may be broken for new joiners; recreating the lobby (back to the main menu, host again) has fixed it so far.");
        if (Cfg.DropStreakNotice.Value) _pendingNotice = "New players keep dropping right after joining. Recreating the lobby usually fixes it.";
    }

    private static void Outcome(string droppedUser)
    {
        Outcomes.Enqueue(droppedUser);
        while (Outcomes.Count > DropWindow) Outcomes.Dequeue();
    }

    /// <summary>
    /// A joiner whose connection died within the survival window. Keeps its own window of recent
    /// outcomes; three drops among the last ten, from at least two different players, warn and
    /// name the room's server.
    /// </summary>
    private static void CountDrop(Record r, bool lost, float inRoom)
    {
        // Only unkicked leaves silent for at least 5s count. A survivor already added a null
        // outcome, so it is never counted twice.
        if (!lost || r.Survived || inRoom >= QuickLeaveSeconds) return;
        _roomDrops++;
        // Only zero-event drops count against the server. Drops after some traffic still count for
        // this room's notice.
        if (r.Events == 0) ServerHistory.Drop();   // joined but never loaded: the connection's fault, not theirs
        Outcome(r.UserId ?? r.Name ?? "?");
        // Null entries are joiners who survived the window.
        int bad = Outcomes.Count(x => x != null), distinct = Outcomes.Where(x => x != null).Distinct().Count();
        // Needs three drops among the last ten outcomes, from two different users, and three new
        // drops since the last warning. For example, a single player dropping three times never
        // warns.
        if (bad < DropsForNotice || distinct < 2 || _roomDrops - _dropsAtNotice < DropsForNotice) return;
        _dropsAtNotice = _roomDrops;
        Log.Warn($"{bad} of the last {Outcomes.Count} joiners lost their connection while joining ({distinct} different players; room age {RoomAgeMinutes():0}min, " +
                 $"server {ServerInfo()}). Their link to this room's Photon server dies before their game has joined; the host cannot fix that. " +
                 "Recreating the lobby gets a new server and has fixed it so far; another region also helps.");
        if (Cfg.DropStreakNotice.Value)
            _pendingNotice = "New players keep losing their connection while joining this lobby. Recreating the lobby usually fixes it.";
    }

    /// <summary>
    /// Region, server address, transport protocol and the host's ping.
    /// </summary>
    private static string ServerInfo()
    {
        try
        {
            var client = PhotonNetwork.NetworkingClient;
            var protocol = client != null && client.LoadBalancingPeer != null ? client.LoadBalancingPeer.UsedProtocol.ToString() : "?";
            return $"{PhotonNetwork.CloudRegion} {PhotonNetwork.ServerAddress} {protocol}, host ping {PhotonNetwork.GetPing()}ms";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>Shows a pending joining-trouble notice once, when somebody is around to see it: the menu, or a run scene.</summary>
    private static void ShowPendingNotice(float now)
    {
        if (_pendingNotice == null) return;
        if (SemiFunc.RunIsLobbyMenu())
        {
            // Wait a few seconds after the menu page and level are ready before popping up.
            var menu = MenuManager.instance;
            var gen = LevelGenerator.Instance;
            // Any frame where the menu or level is not ready restarts the 3s wait.
            if (menu == null || !menu.currentMenuPage || gen == null || !gen.Generated) { _menuReadySince = -1f; return; }
            if (_menuReadySince < 0f) { _menuReadySince = now; return; }
            if (now - _menuReadySince < 3f) return;
            _menuReadySince = -1f;
            try { menu.PagePopUp("Joining trouble", Color.yellow, _pendingNotice, "OK", false); }
            catch (Exception e) { Log.Debug("join diagnostics: menu notice failed: " + e.GetBaseException().Message); }
            // Cleared even if the popup threw, so a notice shows at most once.
            _pendingNotice = null;
            return;
        }
        // In the menu level or without mission UI, the notice stays queued.
        if (MissionUI.instance == null || SemiFunc.MenuLevel()) return;
        var run = GameDirector.instance;
        if (run == null || run.currentState != GameDirector.gameState.Main) return;   // wait out the loading screen
        if (LoadingUI.instance != null && !LoadingUI.instance.levelAnimationCompleted) return;
        try { SemiFunc.UIFocusText(_pendingNotice, Color.white, Color.yellow, 8f); }
        catch (Exception e) { Log.Debug("join diagnostics: notice failed: " + e.GetBaseException().Message); }
        _pendingNotice = null;
    }

    private static string Phases(Record r)
    {
        var parts = new List<string>();
        // Phases before InScene are never printed.
        for (var i = (int)JoinPhase.InScene; i < r.PhaseAt.Length; i++)
            if (r.PhaseAt[i] >= 0f) parts.Add($"{(JoinPhase)i} at {r.PhaseAt[i]:0.0}s");
        return string.Join(", ", parts);
    }

    private static float RoomAgeMinutes() =>
        _roomSince < 0f ? 0f : (Time.realtimeSinceStartup - _roomSince) / 60f;

    private static string Scene()
    {
        try
        {
            var run = RunManager.instance;
            if (run == null) return "?";
            if (run.restarting) return "level change";
            if (SemiFunc.RunIsLobbyMenu()) return "lobby menu";
            if (SemiFunc.RunIsLobby()) return "truck";
            if (SemiFunc.RunIsShop()) return "shop";
            if (SemiFunc.RunIsArena()) return "arena";
            var info = GameDirector.instance;
            var level = run.levelCurrent != null ? run.levelCurrent.name : "?";
            return info != null ? $"{level} ({info.currentState})" : level;
        }
        catch
        {
            return "?";
        }
    }

    private static string Tally()
    {
        var persistent = PersistentByCode.Count == 0 ? ""
            : " [" + string.Join(",", PersistentByCode.OrderByDescending(kv => kv.Value).Take(3).Select(kv => $"{kv.Key}x{kv.Value}")) + "]";
        return $"level {_cacheLevel}, persistent {_cachePersistent}{persistent}, unkeyed {_cacheUnkeyed}, global {_cacheGlobal}, removes {_cacheRemoves}";
    }

    /// <summary>
    /// Estimated size of the room's and the players' custom properties, from the client's view.
    /// </summary>
    private static string PropertiesSize()
    {
        try
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) return "?";
            var roomBytes = Size(room.CustomProperties);
            var playerBytes = 0;
            foreach (var p in room.Players.Values) playerBytes += Size(p?.CustomProperties);
            return $"room ~{roomBytes}B, players ~{playerBytes}B";
        }
        catch (Exception e)
        {
            return "? (" + e.GetBaseException().Message + ")";
        }
    }

    /// <summary>
    /// Null or empty tables count 0.
    /// </summary>
    private static int Size(Hashtable h) => h is { Count: > 0 } ? Estimate(h, 0) : 0;

    /// <summary>
    /// Rough serialized size (strings by UTF-8 length, byte arrays raw, 8 per number); the real
    /// wire format adds type tags and event headers on top, so treat it as a floor.
    /// </summary>
    private static int Estimate(object o, int depth)
    {
        // Null, and anything nested deeper than 8, counts as 1 byte, which also bounds recursion
        // through self-referencing content.
        if (o == null || depth > 8) return 1;
        switch (o)
        {
            case string s: return 3 + System.Text.Encoding.UTF8.GetByteCount(s);
            // Must precede the collection case, since a byte array is also a collection.
            case byte[] b: return 5 + b.Length;
            // Must precede the collection case, since a dictionary is also a collection. For
            // example, {"a": 1} gives 3 + 4 + 9 = 16.
            case System.Collections.IDictionary d:
                var n = 3;
                foreach (System.Collections.DictionaryEntry kv in d) n += Estimate(kv.Key, depth + 1) + Estimate(kv.Value, depth + 1);
                return n;
            case System.Collections.ICollection c:
                var m = 5;
                foreach (var x in c) m += Estimate(x, depth + 1);
                return m;
            default: return 9;
        }
    }

    /// <summary>
    /// Remembers, per Photon server subnet (IP minus last octet), how many players entered and
    /// how many lost the connection while joining. The next host entering the same subnet is
    /// warned: recreating the lobby usually gets a new server assignment.
    /// </summary>
    internal static class ServerHistory
    {
        private const int MinDrops = 5;          // not enough history before that
        private const float MinRate = 0.10f;     // and they must mean something
        private const int KeepDays = 30;
        private const int SaveEveryEnters = 10;  // also saved on drops and room ends

        private sealed class Stat
        {
            internal int Enters;
            internal int Drops;
            internal string Last;
        }

        private static Dictionary<string, Stat> _stats;
        private static string _key;
        private static int _unsaved;

        private static string FilePath => Path.Combine(Paths.BepInExRootPath, "JustLateJoin", "servers.txt");

        private static string Key() => Key(PhotonNetwork.ServerAddress);

        // Strips a scheme and a single port from a server address.
        internal static string Host(string address)
        {
            if (string.IsNullOrEmpty(address)) return null;
            var s = address;
            var scheme = s.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) s = s.Substring(scheme + 3);
            var colon = s.LastIndexOf(':');
            if (colon > 0 && s.IndexOf(':') == colon) s = s.Substring(0, colon);
            return s;
        }

        internal static string Key(string address)
        {
            var host = Host(address);
            if (string.IsNullOrEmpty(host)) return null;
            var octets = host.Split('.');
            if (octets.Length != 4 || !octets.All(x => int.TryParse(x, out _))) return host;
            return string.Join(".", octets, 0, 3);
        }

        internal static bool Bad(string address, out int drops, out int enters)
        {
            drops = enters = 0;
            var key = Key(address);
            if (key == null) return false;
            Load();
            if (!_stats.TryGetValue(key, out var s)) return false;
            drops = s.Drops;
            enters = s.Enters;
            // At least five drops, and at least a tenth of the enters: 5 of 50 is bad, 5 of 60 is
            // not.
            return s.Drops >= MinDrops && s.Drops >= MinRate * s.Enters;
        }

        private static void Load()
        {
            if (_stats != null) return;
            _stats = new Dictionary<string, Stat>();
            try
            {
                if (!File.Exists(FilePath)) return;
                var cutoff = DateTime.UtcNow.AddDays(-KeepDays).ToString("yyyyMMdd");
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Line format is "key enters drops yyyyMMdd". The ordinal compare works
                    // because that date form sorts by time. Entries older than 30 days are not
                    // loaded, so the next flush leaves them out of the file.
                    if (f.Length >= 4 && !f[0].StartsWith("#") && int.TryParse(f[1], out var e) && int.TryParse(f[2], out var d) && string.CompareOrdinal(f[3], cutoff) >= 0)
                        _stats[f[0]] = new Stat { Enters = e, Drops = d, Last = f[3] };
                }
            }
            catch (Exception e)
            {
                Log.Debug("server history load failed: " + e.GetBaseException().Message);
            }
        }

        internal static void Flush()
        {
            if (_stats == null || _unsaved == 0) return;
            // Reset before writing, so a failed write is not retried until the next change.
            _unsaved = 0;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var lines = new List<string> { "# JustLateJoin: per Photon game-server subnet: players who entered your lobbies, and how many lost the connection while joining. server enters drops lastSeenUtc" };
                lines.AddRange(_stats.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key} {kv.Value.Enters} {kv.Value.Drops} {kv.Value.Last}"));
                // Rewrites the whole file from the in-memory table. Lines that failed to parse on
                // load are lost.
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e)
            {
                Log.Debug("server history save failed: " + e.GetBaseException().Message);
            }
        }

        private static Stat Current()
        {
            // Only the master client counts. Touching a subnet stamps it with today's UTC date.
            if (_key == null || !PhotonNetwork.IsMasterClient) return null;
            Load();
            if (!_stats.TryGetValue(_key, out var s)) _stats[_key] = s = new Stat();
            s.Last = DateTime.UtcNow.ToString("yyyyMMdd");
            return s;
        }

        /// <summary>Called once per room session: remembers the subnet and warns if it has a bad history.</summary>
        internal static void EnterRoom()
        {
            try
            {
                _key = Key();
                // Clearing the key makes Enter and Drop count nothing for this room.
                if (_key == null || !PhotonNetwork.IsMasterClient || Cfg.JoinRecordFile == null || !Cfg.JoinRecordFile.Value) { _key = null; return; }
                Load();
                if (!_stats.TryGetValue(_key, out var s) || s.Drops < MinDrops || s.Drops < MinRate * s.Enters) return;
                Log.Warn($"this lobby is on Photon server {_key}.x, where {s.Drops} of {s.Enters} joining players lost their connection in your earlier lobbies. " +
                         "Recreating the lobby usually gets another server.");
                if (Cfg.DropStreakNotice.Value)
                    _pendingNotice = $"This lobby's server has dropped {s.Drops} of {s.Enters} joining players before. Recreating the lobby usually gets a better one.";
            }
            catch (Exception e)
            {
                Log.Debug("server history check failed: " + e.GetBaseException().Message);
            }
        }

        internal static void Enter()
        {
            var s = Current();
            if (s == null) return;
            s.Enters++;
            // Enters are saved in batches of ten. Drops are saved at once, and the rest on room
            // change.
            if (++_unsaved >= SaveEveryEnters) Flush();
        }

        internal static void Drop()
        {
            var s = Current();
            if (s == null) return;
            s.Drops++;
            _unsaved++;
            Flush();
        }
    }

    internal static void WriteFile(string line)
    {
        if (Cfg.JoinRecordFile == null || !Cfg.JoinRecordFile.Value) return;
        try
        {
            var dir = Path.Combine(Paths.BepInExRootPath, "JustLateJoin");
            var day = DateTime.UtcNow.ToString("yyyyMMdd");
            // The directory is created and old files pruned once per UTC day per session.
            if (_fileChecked != day)
            {
                _fileChecked = day;
                Directory.CreateDirectory(dir);
                Prune(dir);
            }
            var room = PhotonNetwork.CurrentRoom?.Name ?? "-";
            File.AppendAllText(Path.Combine(dir, "joins-" + day + ".log"),
                $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} room={room} {line}{Environment.NewLine}");
        }
        catch (Exception e)
        {
            Log.Debug("join record file failed: " + e.GetBaseException().Message);
        }
    }

    private static void Prune(string dir)
    {
        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-KeepFileDays);
            foreach (var f in Directory.GetFiles(dir, "joins-*.log"))
                if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f);
        }
        catch (Exception e)
        {
            Log.Debug("join record prune failed: " + e.GetBaseException().Message);
        }
    }
}
