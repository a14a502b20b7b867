/*
 * Replays the extraction-point state of the current level to one joining player, on the host only.
 * Build first sends every fetched haul goal. It then takes the Replay path when not in the shop,
 * the replay setting is on and ExtractionWithhold is patched, and the Plain path otherwise; both
 * re-send completed points and hand over the current point, sharing a Ctx that records what was
 * sent. Points stay withheld for the joiner until released, and the finally block releases any
 * still held and returns every HostHold token, even when enumeration stops early. A null entry is
 * a wait: the enumerator is polled again later without an action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using LateJoin.Core;
using LateJoin.Host.Barriers;
using UnityEngine;

namespace LateJoin.Host.Steps;

internal sealed class WorldExtractionStep : ICatchUpStep
{
    private const string StateRpc = "StateSetRPC";
    // Gap between the preroll phase and the next one for a point.
    private const float PrerollGap = 0.5f;
    /// <summary>
    /// Settle time passed to HostHold.Done after a preroll was sent, in place of zero.
    /// </summary>
    private const float PrerollSettle = 3.5f;
    // Upper bounds for waiting on a point the host is already running.
    private const float InFlightCap = 15f;
    private const float InFlightCapHalloween = 30f;

    /// <summary>
    /// Registers the "extraction floors" hold interest that UsedPoints later acquires; its
    /// predicate holds only while replay is enabled and PrerollMayRun is true.
    /// </summary>
    public WorldExtractionStep()
    {
        WorldExtractionClock.Init();
        ExtractionWithhold.Init();
        HostHold.Interest("extraction floors", e =>
            Cfg.ExtractionReplay.Value && PrerollMayRun());
    }

    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 220;
    public string Name => "World.Extraction";

    /// <summary>
    /// Wait cap for one point: one second less than the hold time left when the host is holding for
    /// the joiner, otherwise 3 seconds, then clamped to 3..cap. With 10s left it gives 9; with 2s
    /// left, 1 clamps up to 3; with 40s left and cap 15 it gives 15.
    /// </summary>
    private static float Budget(JoinEntry e, float cap) =>
        Mathf.Clamp(HostHold.Holding(e) ? HostHold.Remaining(e) - 1f : 3f, 3f, cap);

    // Preroll only on a non-shop, non-event floor that has a used or running point.
    private static bool PrerollMayRun()
    {
        if (!Net.IsHost || SemiFunc.RunIsShop() || SemiFunc.GameEventIsHalloween() || !ExtractionWithhold.Patched)
            return false;
        var rd = RoundDirector.instance;
        if (rd == null) return false;
        foreach (var g in rd.extractionPointList)
        {
            var cur = g != null ? g.GetComponent<ExtractionPoint>() : null;
            if (cur == null) continue;
            // A Complete, TaxReturn or Extracting point is enough; the first one found ends the
            // scan.
            switch (cur.currentState)
            {
                case ExtractionPoint.State.Complete:
                case ExtractionPoint.State.TaxReturn:
                case ExtractionPoint.State.Extracting:
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True outside the shop when the point is Active or Success and its last activation was either
    /// unseen by the joiner or earlier than paintedAfter. It is also true in any state when the
    /// joiner has not seen the point's latest state change.
    /// </summary>
    private static bool NeedsActive(JoinEntry e, ExtractionPoint cur, bool shop, float paintedAfter)
    {
        var s = cur.currentState;
        var activeAt = WorldExtractionClock.LastActiveAt(cur);
        var activeSeen = ExtractionWithhold.Seen(e, cur, activeAt) && activeAt >= paintedAfter;
        return (!shop && !activeSeen && (s == ExtractionPoint.State.Active || s == ExtractionPoint.State.Success)) ||
               !ExtractionWithhold.Seen(e, cur, WorldExtractionClock.LastStateAt(cur));
    }

    /// <summary>
    /// Counts the point as still running; Complete counts only in the shop, and Idle and TaxReturn
    /// never count.
    /// </summary>
    private static bool InProgress(ExtractionPoint.State s, bool shop) => s switch
    {
        ExtractionPoint.State.Active => true,
        ExtractionPoint.State.Success => true,
        ExtractionPoint.State.Warning => true,
        ExtractionPoint.State.Surplus => true,
        ExtractionPoint.State.Extracting => true,
        ExtractionPoint.State.Shop => true,
        ExtractionPoint.State.Complete => shop,
        _ => false
    };

    /// <summary>
    /// States in which the host is mid-extraction; WaitInFlight polls until the point leaves them.
    /// </summary>
    private static bool InFlight(ExtractionPoint.State s) => s switch
    {
        ExtractionPoint.State.Extracting => true,
        ExtractionPoint.State.TaxReturn => true,
        ExtractionPoint.State.Surplus => true,
        _ => false
    };

    /// <summary>
    /// Yields null entries until the real-time clock reaches realtime; a time already past yields
    /// nothing.
    /// </summary>
    private static IEnumerable<Action> WaitUntil(float realtime)
    {
        while (Time.realtimeSinceStartup < realtime) yield return null;
    }

    // Bounded wait for the current point while the host is still running it.
    private static IEnumerable<Action> WaitInFlight(JoinEntry e, RoundDirector rd, bool halloween)
    {
        var cur = rd.extractionPointCurrent;
        // No wait when there is no current point, none is active, the joiner already has it
        // released, or it is not in flight.
        if (cur == null || !rd.extractionPointActive || ExtractionWithhold.Released(e, cur) || !InFlight(cur.currentState))
            yield break;
        // The cap is 30s during the Halloween event and 15s otherwise. The loop also ends early
        // once the point leaves the in-flight states or is destroyed.
        var until = Time.realtimeSinceStartup + Budget(e, halloween ? InFlightCapHalloween : InFlightCap);
        while (cur != null && InFlight(cur.currentState) && Time.realtimeSinceStartup < until)
            yield return null;
    }

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        var rd = RoundDirector.instance;
        if (rd == null) yield break;

        var shop = SemiFunc.RunIsShop();
        var before = Time.realtimeSinceStartup;
        // State RPCs wait until at least one second after Build starts.
        var stateSetAfter = before + 1f;
        var gen = WorldExtractionClock.GeneratedAt(e);
        // Activations before paintedAfter are not trusted as seen. paintedAfter is 1.2s after the
        // joiner's generated time, or 0.2s after Build started when none is recorded (gen < 0).
        // For example, gen 100 gives 101.2.
        var paintedAfter = (gen >= 0f ? gen : before - 1f) + 1.2f;

        var points = new List<ExtractionPoint>();
        // Copies the list, so changes to extractionPointList during the waits do not affect this
        // enumeration.
        foreach (var g in rd.extractionPointList.ToList())
        {
            var p = g != null ? g.GetComponent<ExtractionPoint>() : null;
            if (p != null) points.Add(p);
        }

        var ctx = new Ctx();
        // Starts withholding for this joiner; the finally block pairs it with ReleaseAll and End.
        ExtractionWithhold.Begin(e);
        try
        {
            foreach (var p in points)
            {
                if (p == null || !p.haulGoalFetched) continue;
                // The lambda reads p.haulGoal when the action runs, not when it is yielded.
                yield return () => Net.Rpc(p, "HaulGoalSetRPC", e.Player, p.haulGoal);
            }

            var build = !shop && Cfg.ExtractionReplay.Value && ExtractionWithhold.Patched
                ? Replay(e, rd, points, ctx, stateSetAfter, paintedAfter)
                : Plain(e, rd, points, ctx, shop, stateSetAfter, paintedAfter);
            foreach (var a in build) yield return a;

            // Unlock is sent only when neither path handed over a current point and no point is
            // active.
            if (!ctx.ActiveSent && !rd.extractionPointActive)
                yield return () => Net.Rpc(rd, "ExtractionPointsUnlockRPC", e.Player);

            // Sent only when all points are completed and the joiner did not see the moment stored
            // in AllCompletedAt live.
            if (rd.allExtractionPointsCompleted && !WorldSync.SeenLive(e, WorldExtractionClock.AllCompletedAt))
                yield return () => Net.Rpc(rd, "ExtractionCompletedAllRPC", e.Player);
        }
        finally
        {
            ExtractionWithhold.ReleaseAll(e, points);
            ExtractionWithhold.End(e);
            // Returns every acquired token with zero settle; UsedPoints also calls Done itself
            // after its sends.
            foreach (var t in ctx.Tokens) HostHold.Done(t, 0f);
        }
    }

    private static IEnumerable<Action> Plain(JoinEntry e, RoundDirector rd, List<ExtractionPoint> points,
        Ctx ctx, bool shop, float stateSetAfter, float paintedAfter)
    {
        if (!shop)
            foreach (var p in points)
            {
                if (p == null || p.currentState != ExtractionPoint.State.Complete) continue;
                // Skips completions the joiner already saw or already received through this
                // withholding.
                if (ExtractionWithhold.Seen(e, p, WorldExtractionClock.CompletedAt(p)) ||
                    ExtractionWithhold.CompleteSent(e, p)) continue;
                // Only the first wait blocks; once stateSetAfter has passed, later points go
                // straight through.
                foreach (var x in WaitUntil(stateSetAfter)) yield return x;
                if (p == null) continue;
                // Set during enumeration, before the send action runs. It triggers the 0.3s pause
                // and a fresh activate RPC in ActivateCurrent.
                ctx.ReplayedDone = true;
                yield return () =>
                {
                    ExtractionWithhold.SendComplete(e, p);
                    ExtractionWithhold.Release(e, p);
                };
            }

        if (ctx.ReplayedDone)
            foreach (var x in WaitUntil(Time.realtimeSinceStartup + 0.3f)) yield return x;

        var cur = rd.extractionPointCurrent;
        if (!shop && rd.extractionPointActive && cur != null &&
            InProgress(cur.currentState, shop) && NeedsActive(e, cur, shop, paintedAfter))
            foreach (var x in WaitUntil(stateSetAfter)) yield return x;
        // Re-read, because the current point can change during the wait.
        cur = rd.extractionPointCurrent;
        if (rd.extractionPointActive && cur != null && InProgress(cur.currentState, shop))
        {
            ctx.ActiveSent = true;
            foreach (var x in ActivateCurrent(e, rd, cur, ctx, shop, stateSetAfter, paintedAfter)) yield return x;
        }
    }

    private static IEnumerable<Action> ActivateCurrent(JoinEntry e, RoundDirector rd, ExtractionPoint cur, Ctx ctx,
        bool shop, float stateSetAfter, float paintedAfter)
    {
        var curView = cur.GetComponent<PhotonView>();
        // The activate RPC is repeated after a replayed completion, or when the joiner did not see
        // the activation live; a point without a PhotonView skips it.
        if (curView != null && (ctx.ReplayedDone || !WorldSync.SeenLive(e, WorldExtractionClock.ActivatedAt(cur))))
            yield return () => Net.Rpc(rd, "ExtractionPointActivateRPC", e.Player, curView.ViewID);
        if (!shop && NeedsActive(e, cur, shop, paintedAfter))
            foreach (var x in WaitUntil(stateSetAfter)) yield return x;
        if (cur == null) yield break;
        // Evaluated after the wait and before the action is yielded.
        var active = NeedsActive(e, cur, shop, paintedAfter);
        yield return () =>
        {
            if (active) Net.Rpc(cur, StateRpc, e.Player, ExtractionPoint.State.Active);
            // Surplus is sent here only when nonzero, whereas Finish always sends it.
            if (rd.extractionPointSurplus != 0)
                Net.Rpc(cur, "ExtractionPointSurplusRPC", e.Player, rd.extractionPointSurplus);
            ExtractionWithhold.Release(e, cur);
        };
    }

    private static IEnumerable<Action> Replay(JoinEntry e, RoundDirector rd, List<ExtractionPoint> points, Ctx ctx,
        float stateSetAfter, float paintedAfter)
    {
        var halloween = SemiFunc.GameEventIsHalloween();
        // Release points that are idle or whose completion the joiner already has.
        yield return () =>
        {
            foreach (var x in points)
            {
                if (x == null) continue;
                if (x.currentState == ExtractionPoint.State.Idle ||
                    (x.currentState == ExtractionPoint.State.Complete &&
                     (ExtractionWithhold.Seen(e, x, WorldExtractionClock.CompletedAt(x)) ||
                      ExtractionWithhold.CompleteSent(e, x))))
                    ExtractionWithhold.Release(e, x);
            }
        };
        // The in-flight wait and UsedPoints run both before and after the hand-off; the second
        // pass picks up points that became Complete meanwhile and are still withheld.
        foreach (var x in WaitInFlight(e, rd, halloween)) yield return x;
        foreach (var x in UsedPoints(e, points, ctx, halloween, stateSetAfter, paintedAfter)) yield return x;
        if (ctx.ReplayedDone)
            foreach (var x in WaitUntil(Time.realtimeSinceStartup + 0.3f)) yield return x;
        var cur = rd.extractionPointCurrent;
        if (rd.extractionPointActive && cur != null && InProgress(cur.currentState, false))
        {
            ctx.ActiveSent = true;
            // During the Halloween event, this waits for both thresholds and then does a plain
            // activation, with no bounded hand-off.
            if (halloween)
            {
                foreach (var x in WaitUntil(Mathf.Max(stateSetAfter, paintedAfter))) yield return x;
                if (cur != null)
                    foreach (var x in ActivateCurrent(e, rd, cur, ctx, false, stateSetAfter, paintedAfter)) yield return x;
            }
            else if (!ExtractionWithhold.Released(e, cur))
            {
                // A current point that is still withheld goes through the bounded hand-off; an
                // already released one is only activated.
                foreach (var x in InProgressPoint(e, rd, cur, ctx, stateSetAfter, paintedAfter)) yield return x;
            }
            else
            {
                foreach (var x in ActivateCurrent(e, rd, cur, ctx, false, stateSetAfter, paintedAfter)) yield return x;
            }
        }
        foreach (var x in WaitInFlight(e, rd, halloween)) yield return x;
        foreach (var x in UsedPoints(e, points, ctx, halloween, stateSetAfter, paintedAfter)) yield return x;
    }

    private static IEnumerable<Action> UsedPoints(JoinEntry e, List<ExtractionPoint> points, Ctx ctx,
        bool halloween, float stateSetAfter, float paintedAfter)
    {
        // Complete, still withheld, not yet sent and not seen by the joiner.
        var used = points.Where(p => p != null && p.currentState == ExtractionPoint.State.Complete &&
            !ExtractionWithhold.Released(e, p) && !ExtractionWithhold.CompleteSent(e, p) &&
            !ExtractionWithhold.Seen(e, p, WorldExtractionClock.CompletedAt(p))).ToList();
        if (used.Count == 0) yield break;
        foreach (var x in WaitUntil(Mathf.Max(stateSetAfter, paintedAfter))) yield return x;
        // No hold is taken during the Halloween event. The token goes into ctx.Tokens so the
        // finally block returns it if enumeration stops early.
        var token = halloween ? null : HostHold.Acquire(e, "extraction floors");
        if (token != null) ctx.Tokens.Add(token);
        while (token != null && HostHold.ProofPending(e)) yield return null;
        // A preroll runs only when a token was acquired and HostHold reports the joiner proven
        // after the pending check.
        bool preroll = token != null && HostHold.Proven(e);
        if (preroll)
        {
            // The preroll sends Active to each used point, then leaves PrerollGap before the
            // Complete sends.
            yield return () =>
            {
                foreach (var p in used)
                    if (p != null) Net.Rpc(p, StateRpc, e.Player, ExtractionPoint.State.Active);
            };
            foreach (var x in WaitUntil(Time.realtimeSinceStartup + PrerollGap)) yield return x;
        }
        yield return () =>
        {
            foreach (var p in used)
            {
                if (p == null) continue;
                // ReplayedDone is set only when SendComplete reports true.
                if (ExtractionWithhold.SendComplete(e, p)) ctx.ReplayedDone = true;
                ExtractionWithhold.Release(e, p);
            }
        };
        // Releases the hold with PrerollSettle after a preroll and with zero otherwise.
        HostHold.Done(token, preroll ? PrerollSettle : 0f);
    }

    // Bounded hand-off for a point the host is already running.
    private static IEnumerable<Action> InProgressPoint(JoinEntry e, RoundDirector rd, ExtractionPoint cur, Ctx ctx,
        float stateSetAfter, float paintedAfter)
    {
        // Waits past both thresholds, then sends the activation and Active state in one action and
        // pauses PrerollGap before polling.
        foreach (var x in WaitUntil(Mathf.Max(stateSetAfter, paintedAfter))) yield return x;
        if (cur == null) yield break;
        var curView = cur.GetComponent<PhotonView>();
        var activate = curView != null && (ctx.ReplayedDone || !WorldSync.SeenLive(e, WorldExtractionClock.ActivatedAt(cur)));
        yield return () =>
        {
            if (activate) Net.Rpc(rd, "ExtractionPointActivateRPC", e.Player, curView.ViewID);
            Net.Rpc(cur, StateRpc, e.Player, ExtractionPoint.State.Active);
        };
        foreach (var x in WaitUntil(Time.realtimeSinceStartup + PrerollGap)) yield return x;
        // The polling deadline uses the 15s cap; this path is not reached during the Halloween
        // event.
        var until = Time.realtimeSinceStartup + Budget(e, InFlightCap);
        while (cur != null)
        {
            var s = cur.currentState;
            var overtime = cur.taxReturn;
            var pastPrerollFloor = cur.stateTimer >= 1f;
            // Each pass reads the state fresh. A non-null step is yielded and ends the loop; a
            // null step waits a frame.
            Action step = null;
            switch (s)
            {
                case ExtractionPoint.State.Complete:
                    step = () =>
                    {
                        if (ExtractionWithhold.SendComplete(e, cur)) ctx.ReplayedDone = true;
                        Finish(e, rd, cur);
                    };
                    break;
                case ExtractionPoint.State.Extracting:
                    // Extracting waits until tubeHit. Without taxReturn it then finishes; with
                    // taxReturn it waits until stateTimer reaches 1, sends Shop, then finishes.
                    if (!cur.tubeHit) break;
                    if (!overtime) { step = () => Finish(e, rd, cur); break; }
                    if (pastPrerollFloor) step = () =>
                    {
                        Net.Rpc(cur, StateRpc, e.Player, ExtractionPoint.State.Shop);
                        Finish(e, rd, cur);
                    };
                    break;
                // Active and Success finish unless taxReturn is set, in which case polling
                // continues.
                case ExtractionPoint.State.Active:
                case ExtractionPoint.State.Success:
                    if (overtime) break;
                    step = () => Finish(e, rd, cur);
                    break;
                case ExtractionPoint.State.Warning:
                case ExtractionPoint.State.Shop:
                    if (!overtime) { step = () => Finish(e, rd, cur); break; }
                    if (pastPrerollFloor) step = () =>
                    {
                        Net.Rpc(cur, StateRpc, e.Player, ExtractionPoint.State.Shop);
                        Finish(e, rd, cur);
                    };
                    break;
                // Idle finishes at once; TaxReturn and Surplus have no case, so they keep polling
                // until the state changes or the deadline passes.
                case ExtractionPoint.State.Idle:
                    step = () => Finish(e, rd, cur);
                    break;
            }
            if (step != null) { yield return step; break; }
            // At the deadline the point is still released through Finish, and the state it stayed
            // in is logged.
            if (Time.realtimeSinceStartup >= until)
            {
                Log.Info($"extraction: {cur.name} stayed in {s} for {e.Name}; released without its tax flag");
                yield return () => Finish(e, rd, cur);
                break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Sends the surplus even when it is zero, then releases; Release runs even when rd or cur is
    /// null.
    /// </summary>
    private static void Finish(JoinEntry e, RoundDirector rd, ExtractionPoint cur)
    {
        if (rd != null && cur != null) Net.Rpc(cur, "ExtractionPointSurplusRPC", e.Player, rd.extractionPointSurplus);
        ExtractionWithhold.Release(e, cur);
    }

    /// <summary>
    /// Per-Build state shared by the helpers. ReplayedDone forces the pause and re-activation,
    /// ActiveSent suppresses the unlock RPC, and Tokens holds the hold tokens for the finally
    /// block.
    /// </summary>
    private sealed class Ctx
    {
        internal bool ReplayedDone, ActiveSent;
        internal readonly List<object> Tokens = new List<object>();
    }
}
