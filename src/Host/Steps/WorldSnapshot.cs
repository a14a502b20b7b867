using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    // Shared services for the catch-up steps: finding live objects, containing a failing action
    // builder, and host-side clocks of the events that are replayed to a joiner.
    internal static class WorldSync
    {
        /// <summary>
        /// Every live <typeparamref name="T"/>; empty if the lookup fails.
        /// </summary>
        internal static T[] All<T>() where T : UnityEngine.Object
        {
            // No sort order is requested, so callers must not rely on the order of the result. A
            // failed lookup gives an empty array, so a step builds nothing rather than throwing.
            try { return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None); }
            catch (Exception ex) { Core.Log.Debug($"find {typeof(T).Name} failed: {ex.Message}"); return Array.Empty<T>(); }
        }

        /// <summary>
        /// Build one action, containing a failure to <b>that action only</b>.
        /// </summary>
        internal static Action Try(string what, Func<Action> build)
        {
            // A builder that throws yields null for this action alone, and the caller's other
            // actions still build.
            try { return build(); }
            catch (Exception ex)
            {
                // GetBaseException logs the innermost cause rather than a wrapping exception.
                Core.Log.Debug($"catch-up {what}: {ex.GetBaseException().Message}");
                return null;
            }
        }

        /// <summary>
        /// Whether the joiner already saw an event at time <paramref name="t"/> live.
        /// Delegates to <see cref="Core.JoinTracker.SeenLive"/>.
        /// </summary>
        internal static bool SeenLive(Core.JoinEntry e, float t) => Core.JoinTracker.SeenLive(e, t);

        /// <summary>
        /// Same check, using the time the host noted for this object and event kind.
        /// </summary>
        internal static bool SeenLive(Core.JoinEntry e, UnityEngine.Object o, string kind)
            => SeenLive(e, WorldClock.At(o, kind));
    }

    /// <summary>
    /// Host-side clock of per-object events (discoveries, broken floors), keyed by the object's
    /// instance ID and the event kind. Cleared on every new level.
    /// </summary>
    internal static class WorldClock
    {
        /// <summary>
        /// A repeated event on the same object and kind overwrites the time, so the latest one
        /// counts.
        /// </summary>
        private static readonly Dictionary<(int id, string kind), float> Times = new Dictionary<(int, string), float>();

        /// <summary>
        /// The subscription is made when the class is first used. From then on each new level
        /// empties the clock.
        /// </summary>
        static WorldClock() => Core.JoinTracker.NewLevel += () => Times.Clear();

        /// <summary>Host only: note when this event happened to this object.</summary>
        internal static void Mark(UnityEngine.Object o, string kind)
        {
            // Only the host records, so on a client At always returns -1.
            if (!Core.Net.IsHost || o == null) return;
            // Unscaled real time, unaffected by the game's time scale.
            Times[(o.GetInstanceID(), kind)] = Time.realtimeSinceStartup;
        }

        internal static float At(UnityEngine.Object o, string kind)
        {
            // -1 means never noted. Real stamps are never negative, so callers can test for less
            // than zero.
            if (o == null || !Times.TryGetValue((o.GetInstanceID(), kind), out float t)) return -1f;
            return t;
        }
    }

    /// <summary>
    /// ValuableObject.DiscoverRPC → the per-object clock.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.DiscoverRPC))]
    internal static class WorldValuableDiscoverClockPatch
    {
        /// <summary>
        /// HarmonyWrapSafe catches an exception from this postfix, so the game's RPC is not
        /// interrupted by it.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyWrapSafe]
        private static void Postfix(ValuableObject __instance) => WorldClock.Mark(__instance, "discover");
    }

    [HarmonyLib.HarmonyPatch(typeof(ValuableDiscoverCustom), nameof(ValuableDiscoverCustom.DiscoverRPC))]
    internal static class WorldValuableDiscoverCustomClockPatch
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyWrapSafe]
        private static void Postfix(ValuableDiscoverCustom __instance) => WorldClock.Mark(__instance, "discover");
    }

    [HarmonyLib.HarmonyPatch(typeof(BreakableFloor), nameof(BreakableFloor.StateSetRPC))]
    internal static class WorldBreakableFloorClockPatch
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyWrapSafe]
        private static void Postfix(BreakableFloor __instance, BreakableFloor.State _state)
        {
            // Only the Break state counts; other floor states leave the clock untouched.
            if (_state == BreakableFloor.State.Break) WorldClock.Mark(__instance, "break");
        }
    }

    /// <summary>
    /// Host-side clocks for extraction points, keyed by the point the RPC ran on, plus when each
    /// joiner reached the generated phase and when every extraction finished.
    /// </summary>
    internal static class WorldExtractionClock
    {
        /// <summary>
        /// Time of the latest StateSetRPC, whatever the state.
        /// </summary>
        private static readonly Dictionary<ExtractionPoint, float> LastState = new Dictionary<ExtractionPoint, float>();
        /// <summary>
        /// First time the point reached Complete. Later Complete calls do not move it.
        /// </summary>
        private static readonly Dictionary<ExtractionPoint, float> Completed = new Dictionary<ExtractionPoint, float>();
        /// <summary>
        /// Latest time the point was set Active.
        /// </summary>
        private static readonly Dictionary<ExtractionPoint, float> LastActive = new Dictionary<ExtractionPoint, float>();
        /// <summary>
        /// Latest time the director activated the point.
        /// </summary>
        private static readonly Dictionary<ExtractionPoint, float> Activated = new Dictionary<ExtractionPoint, float>();
        // When each joiner reached the generated phase, per actor.
        private static readonly Dictionary<int, float> Generated = new Dictionary<int, float>();

        /// <summary>
        /// When every extraction finished (ExtractionCompletedAllRPC); -1 until then.
        /// Reset together with the other clocks on every new level.
        /// </summary>
        internal static float AllCompletedAt = -1f;

        static WorldExtractionClock()
        {
            Core.JoinTracker.NewLevel += Clear;
            // A later Generated phase for the same actor overwrites the earlier time.
            Core.JoinTracker.PhaseReached += e =>
            {
                if (e != null && e.Phase == Core.JoinPhase.Generated) Generated[e.Actor] = e.PhaseAt;
            };
        }

        /// <summary>Touching the class runs the static constructor, which subscribes.</summary>
        internal static void Init() { }

        /// <summary>
        /// Runs on every new level, and AllCompletedAt goes back to -1 with the rest.
        /// </summary>
        private static void Clear()
        {
            LastState.Clear();
            Completed.Clear();
            LastActive.Clear();
            Activated.Clear();
            Generated.Clear();
            AllCompletedAt = -1f;
        }

        /// <summary>
        /// -1 for a null point or one never noted, matching the -1 convention of the other clocks.
        /// </summary>
        internal static float Get(Dictionary<ExtractionPoint, float> d, ExtractionPoint p)
            => p != null && d.TryGetValue(p, out float t) ? t : -1f;

        internal static float LastStateAt(ExtractionPoint p) => Get(LastState, p);
        internal static float CompletedAt(ExtractionPoint p) => Get(Completed, p);
        internal static float LastActiveAt(ExtractionPoint p) => Get(LastActive, p);
        internal static float ActivatedAt(ExtractionPoint p) => Get(Activated, p);

        /// <summary>When this joiner reached the generated phase; -1 if unknown.</summary>
        internal static float GeneratedAt(Core.JoinEntry e)
            => e != null && Generated.TryGetValue(e.Actor, out float t) ? t : -1f;

        /// <summary>A StateSetRPC the host handled at this point.</summary>
        internal static void OnState(ExtractionPoint p, ExtractionPoint.State s)
        {
            float now = Time.realtimeSinceStartup;
            LastState[p] = now;
            if (s == ExtractionPoint.State.Complete && !Completed.ContainsKey(p)) Completed[p] = now;
            if (s == ExtractionPoint.State.Active) LastActive[p] = now;
        }

        /// <summary>ExtractionPointActivateRPC on a director — the point it activated.</summary>
        internal static void OnActivated(ExtractionPoint p)
        {
            if (p != null) Activated[p] = Time.realtimeSinceStartup;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ExtractionPoint), nameof(ExtractionPoint.StateSetRPC))]
    internal static class WorldExtractionStateClockPatch
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyWrapSafe]
        private static void Postfix(ExtractionPoint __instance, ExtractionPoint.State state)
        {
            // Host only. As a postfix it records after the RPC body has run.
            if (Core.Net.IsHost && __instance != null) WorldExtractionClock.OnState(__instance, state);
        }
    }

    /// <summary>ExtractionPointActivateRPC → that point's activation time.</summary>
    [HarmonyLib.HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.ExtractionPointActivateRPC))]
    internal static class WorldExtractionActivateClockPatch
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyWrapSafe]
        private static void Postfix(RoundDirector __instance)
        {
            // Postfix, so extractionPointCurrent is read after the RPC body has run.
            if (Core.Net.IsHost && __instance != null) WorldExtractionClock.OnActivated(__instance.extractionPointCurrent);
        }
    }

    /// <summary>ExtractionCompletedAllRPC → the "everyone is home" clock, noted once per level.</summary>
    // Host only: the catch-up path is host→joiner.
    [HarmonyLib.HarmonyPatch(typeof(RoundDirector), nameof(RoundDirector.ExtractionCompletedAllRPC))]
    internal static class WorldExtractionAllDoneClockPatch
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyWrapSafe]
        private static void Postfix()
        {
            // Only the first call after a reset is noted; the time then stays fixed for the rest
            // of the level.
            if (Core.Net.IsHost && WorldExtractionClock.AllCompletedAt < 0f)
                WorldExtractionClock.AllCompletedAt = Time.realtimeSinceStartup;
        }
    }

    /// <summary>
    /// Walkie pairs linked by walkie boxes this level, deduplicated by the two walkie view IDs.
    /// </summary>
    internal static class WorldWalkieLinks
    {
        /// <summary>
        /// A and B are the two walkie view IDs, and Mat is the material index passed to the RPC.
        /// </summary>
        internal struct Link { internal ItemWalkieBox Box; internal int A; internal int B; internal int Mat; }

        internal static readonly List<Link> Links = new List<Link>();

        static WorldWalkieLinks() => Core.JoinTracker.NewLevel += () => Links.Clear();
    }

    // After the original: record the box and both walkie view IDs it linked.
    [HarmonyLib.HarmonyPatch(typeof(ItemWalkieBox), nameof(ItemWalkieBox.LinkWalkiesRPC))]
    internal static class WorldWalkieLinkRecorderPatch
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyWrapSafe]
        private static void Postfix(ItemWalkieBox __instance, int walkie1ViewID, int walkie2ViewID, int matIndex)
        {
            if (!Core.Net.IsHost || __instance == null) return;
            // Before adding the new link, drops links whose box was destroyed and any earlier link
            // with the same first or the same second walkie.
            WorldWalkieLinks.Links.RemoveAll(l =>
                l.Box == null || l.A == walkie1ViewID || l.B == walkie2ViewID);
            WorldWalkieLinks.Links.Add(new WorldWalkieLinks.Link
                { Box = __instance, A = walkie1ViewID, B = walkie2ViewID, Mat = matIndex });
        }
    }
}
