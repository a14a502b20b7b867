/*
 * Times each joiner's progress through a level load on the host, with one cycle per level change.
 * OnChangeLevel, or OnNewLevel when no cycle exists, opens a cycle and seeds every other room
 * member. Mark stamps the first arrival of each step, and OnPlayerEntered and OnPlayerLeft add or
 * close entries. Tick, fed the current time, records when the host's level is built and prints
 * throttled status lines. It writes one summary when nobody is left waiting; otherwise the next
 * level change forces the summary. All times come from Time.realtimeSinceStartup.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Core;

// How long a joiner needs to get in, measured at every step around a level change.
// Everything is host-local, nothing goes on the wire.
internal static class LoadTracker
{
    /// <summary>
    /// Step values index At and StepNames, so the enum order, the five names and Steps must match.
    /// </summary>
    internal enum Step { Reload = 0, Scene = 1, Modules = 2, Spawned = 3, Playing = 4 }
    private static readonly string[] StepNames = { "reload", "scene", "modules", "spawned", "playing" };
    private const int Steps = 5;
    /// <summary>
    /// Seconds since the level change: status lines start after 20, repeat at most every 10 and
    /// stop after 300.
    /// </summary>
    private const float StatusAfter = 20f, StatusEvery = 10f, StatusFor = 300f;

    private sealed class PlayerLoad
    {
        internal int Actor;
        internal string Name;
        /// <summary>
        /// Start of this player's wait: the cycle start, or the moment of entry for someone who
        /// came in during the wait.
        /// </summary>
        internal float From;
        /// <summary>
        /// -1 marks a step not reached; otherwise it holds the realtime of that step's first
        /// report.
        /// </summary>
        internal readonly float[] At = { -1f, -1f, -1f, -1f, -1f };
        internal bool Entered;      // came in during the wait
        internal float LeftAt = -1f;

        internal int Reached
        {
            // The highest step reached, not a count: steps can be skipped, so a player with only
            // Modules stamped has Reached 2; -1 when nothing has arrived.
            get { for (var i = Steps - 1; i >= 0; i--) if (At[i] >= 0f) return i; return -1; }
        }
        internal bool Playing => At[(int)Step.Playing] >= 0f;
        /// <summary>
        /// Falls back to From when nothing has been reported.
        /// </summary>
        internal float LastAt => Reached < 0 ? From : At[Reached];
    }

    private sealed class Cycle
    {
        internal int Serial;
        internal float StartedAt;
        internal string Level = "?";
        internal float HostBuiltAt = -1f;
        /// <summary>
        /// Time of the last status line, -1 before the first.
        /// </summary>
        internal float StatusAt = -1f;
        /// <summary>
        /// Set by Summarize so a cycle reports at most one summary.
        /// </summary>
        internal bool Summarized;
        internal readonly Dictionary<int, PlayerLoad> Players = new Dictionary<int, PlayerLoad>();
    }

    private static Cycle _cur;
    private static int _serial;

    /// <summary>
    /// Unlike TallyRoomCache.Prepare, an unbound (null) setting counts as off here.
    /// </summary>
    private static bool On => Net.IsHost && Cfg.JoinDiagnostics != null && Cfg.JoinDiagnostics.Value;

    // RunManager.ChangeLevel: everyone still here begins their own load.
    internal static void OnChangeLevel()
    {
        try
        {
            if (!On) return;
            // The previous cycle gets its summary before it is replaced; Summarize returns at once
            // if it already has one.
            if (_cur != null) Summarize(_cur, "next level change");
            var now = Time.realtimeSinceStartup;
            // Every other player already in the room starts waiting from this moment; the host
            // itself is never tracked.
            _cur = new Cycle { Serial = ++_serial, StartedAt = now };
            var room = PhotonNetwork.CurrentRoom;
            if (room != null)
                foreach (var p in room.Players.Values)
                    if (p != null && !p.IsLocal)
                        _cur.Players[p.ActorNumber] = new PlayerLoad { Actor = p.ActorNumber, Name = p.NickName, From = now };
        }
        catch (System.Exception e) { Log.Debug("load tracker: level change failed: " + e.GetBaseException().Message); }
    }

    // LevelGenerator.Awake, which is where the host's build starts.
    // Also names the level for the reports.
    internal static void OnNewLevel()
    {
        try
        {
            if (!On) return;
            var rm = RunManager.instance;
            // The menu clears the cycle without writing a summary.
            if (SemiFunc.MenuLevel()) { _cur = null; return; }    // cycles that end at the menu are not worth a report
            if (_cur == null) OnChangeLevel();                    // loads not driven by RunManager.ChangeLevel
            if (_cur != null && rm != null && rm.levelCurrent != null)
                _cur.Level = rm.levelCurrent.name;
        }
        catch { }
    }

    internal static void OnPlayerEntered(Player p)
    {
        try
        {
            if (!On || _cur == null || p == null || p.IsLocal) return;
            // A new entry for the same actor replaces any earlier one, and the wait counts from
            // entry rather than from the cycle start.
            _cur.Players[p.ActorNumber] = new PlayerLoad { Actor = p.ActorNumber, Name = p.NickName, From = Time.realtimeSinceStartup, Entered = true };
        }
        catch { }
    }

    // A player who leaves before playing is reported; one who was already playing is dropped.
    internal static void OnPlayerLeft(Player p)
    {
        try
        {
            // Does not check On, so a leave is still reported while any cycle exists.
            if (_cur == null || p == null || !_cur.Players.TryGetValue(p.ActorNumber, out var pl)) return;
            if (pl.Playing)
                { _cur.Players.Remove(p.ActorNumber); return; }
            var now = Time.realtimeSinceStartup;
            // The entry stays with LeftAt set, so Tick stops waiting for it and the summary shows
            // it as LEFT.
            pl.LeftAt = now;
            var line = $"load tracker: {pl.Name} left during the load of {_cur.Level} {now - pl.From:0.0}s in, last step: {StepText(pl, now)}";
            Log.Info(line);
            JoinDiagnostics.WriteFile(line);
        }
        catch { }
    }

    internal static void OnRoomChanged() => _cur = null;   // a load cannot span rooms

    // A step from this player arrived; the first one per step counts.
    internal static void Mark(Player sender, Step step)
    {
        try
        {
            if (!On || _cur == null || sender == null || sender.IsLocal) return;
            // A sender with no entry yet gets one timed from the cycle start.
            if (!_cur.Players.TryGetValue(sender.ActorNumber, out var pl))
                _cur.Players[sender.ActorNumber] = pl = new PlayerLoad { Actor = sender.ActorNumber, Name = sender.NickName, From = _cur.StartedAt };
            var i = (int)step;
            // A repeated report of a step keeps the first time.
            if (pl.At[i] < 0f) pl.At[i] = Time.realtimeSinceStartup;
        }
        catch { }
    }

    // Host frame work: the build moment, and the periodic status line
    // for whoever has not finished yet.
    internal static void Tick(float now)
    {
        var c = _cur;
        if (c == null || !On) return;
        try
        {
            var lg = LevelGenerator.Instance;
            // Set on the first tick that sees the generator done while the run is not restarting,
            // and never moved afterwards.
            if (c.HostBuiltAt < 0f && lg != null && lg.Generated && RunManager.instance != null && !RunManager.instance.restarting)
                c.HostBuiltAt = now;
            if (c.Summarized) return;
            // Waiting means not playing, not left and still an active room member, so someone no
            // longer in the room does not hold up the summary.
            var waiting = c.Players.Values.Where(p => !p.Playing && p.LeftAt < 0f && Net.PlayerByActor(p.Actor) != null).ToList();
            // Summarizes only once the host has built and at least one player is tracked; an empty
            // cycle never summarizes from here.
            if (waiting.Count == 0 && c.Players.Count > 0 && c.HostBuiltAt >= 0f)
            {
                Summarize(c, "everyone is playing");
                return;
            }
            if (waiting.Count == 0) return;
            var since = now - c.StartedAt;
            // Example: a level change at t=100 gives the first line at t=120 or later, the next no
            // earlier than 10 seconds after that, and none after t=400.
            if (since < StatusAfter || since > StatusFor) return;
            if (c.StatusAt >= 0f && now - c.StatusAt < StatusEvery) return;
            c.StatusAt = now;
            var playing = c.Players.Values.Count(p => p.Playing);
            var sb = new System.Text.StringBuilder();
            sb.Append($"load status: {c.Level} (load #{c.Serial}), {since:0}s since the level change, host {(c.HostBuiltAt >= 0f ? $"built at {c.HostBuiltAt - c.StartedAt:0.0}s" : "still building")}; ");
            sb.Append($"{playing} playing, {waiting.Count} not yet: ");
            // Least advanced players come first: the sort is by Reached ascending, so those with
            // nothing reported (-1) lead.
            sb.Append(string.Join("; ", waiting.OrderBy(p => p.Reached).Select(p =>
                p.Name + (p.Entered ? " (joined late)" : "") + " " + StepText(p, now) + ", " + JoinDiagnostics.RateText(p.Actor))));
            var line = sb.ToString();
            Log.Info(line);
            JoinDiagnostics.WriteFile(line);
        }
        catch (System.Exception e) { Log.Debug("load tracker tick failed: " + e.GetBaseException().Message); }
    }

    // "at modules (since 75s)", or "nothing reported yet";
    // followed by the next step they wait on.
    private static string StepText(PlayerLoad p, float now)
    {
        var r = p.Reached;
        // Example: Reached 2 stamped at 50 with now 125 gives "at modules (since 75s), next
        // spawned"; a playing player gets "next -".
        var at = r < 0 ? "nothing reported yet" : $"at {StepNames[r]} (since {now - p.At[r]:0}s)";
        var next = r + 1 < Steps ? StepNames[r + 1] : "-";
        return at + ", next " + next;
    }

    private static void Summarize(Cycle c, string why)
    {
        if (c.Summarized) return;
        // Marked before the empty check, so a cycle with no players is also closed, without a
        // report.
        c.Summarized = true;
        if (c.Players.Count == 0) return;
        var now = Time.realtimeSinceStartup;
        var sb = new System.Text.StringBuilder();
        sb.Append($"load summary: {c.Level} (load #{c.Serial}, {why}), host built at {(c.HostBuiltAt >= 0f ? (c.HostBuiltAt - c.StartedAt).ToString("0.0") + "s" : "never")}; ");
        // Playing players sort by time to play, fastest first; everyone else goes last via
        // float.MaxValue.
        var lines = c.Players.Values.OrderBy(p => p.Playing ? p.At[(int)Step.Playing] - p.From : float.MaxValue).Select(p =>
        {
            var parts = new List<string>();
            // Each stamped step is shown relative to the player's own From; example: From 10,
            // scene at 14.2 and playing at 40.5 give "Name 30.5s [scene 4.2, playing 30.5]".
            for (var i = 0; i < Steps; i++)
                if (p.At[i] >= 0f)
                    parts.Add($"{StepNames[i]} {p.At[i] - p.From:0.0}");
            var tail = p.Playing ? $"{p.At[(int)Step.Playing] - p.From:0.0}s" : p.LeftAt >= 0f ? $"LEFT at {p.LeftAt - p.From:0.0}s" : $"NOT PLAYING after {now - p.From:0}s";
            return p.Name + (p.Entered ? " (joined late)" : "") + " " + tail + " [" + (parts.Count == 0 ? "no messages" : string.Join(", ", parts)) + "]";
        });
        sb.Append(string.Join("; ", lines));
        var line = sb.ToString();
        Log.Info(line);
        JoinDiagnostics.WriteFile(line);
    }
}
