using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Barriers
{
    // Holds a joiner's loading screen on the host while catch-up work for them runs, then releases
    // it by sending the host avatar's LoadingLevelAnimationCompletedRPC to that joiner. A hold is
    // only taken when some registered interest has catch-up work for the joiner.
    internal static class HostHold
    {
        /// <summary>
        /// Sent through the host avatar's view to the joiner alone; receiving it ends their loading
        /// screen.
        /// </summary>
        private const string Rpc = "LoadingLevelAnimationCompletedRPC";

        // Settle time after work, and time kept after a death was sent.
        internal const float MinWorkSeconds = 3f;
        /// <summary>
        /// A release waits until at least this long after a death was last sent to the joiner.
        /// </summary>
        private const float AfterDeathSeconds = 1f;
        // Upper bound for the configured maximum hold.
        private const float MaxHoldSeconds = 11f;
        // Length of the loading animation.
        private const float LoadingAnimationSeconds = 4.2f;

        /// <summary>
        /// Interests are keyed by name, and registering the same name again replaces its predicate.
        /// Null or empty input is ignored.
        /// </summary>
        internal static void Interest(string what, Func<JoinEntry, bool> mayAcquire)
        {
            if (string.IsNullOrEmpty(what) || mayAcquire == null) return;
            Interests[what] = mayAcquire;
        }

        // Starts a hold for a current entry while the host is playing a level, shop or arena and the
        // host's own loading animation is done. Returns true if a hold is (already) in place.
        internal static bool TryTake(JoinEntry e)
        {
            try {
                if (e == null || !Net.IsHost || Cfg.HoldLoadingScreen == null ||
                    !Cfg.HoldLoadingScreen.Value) return false;
                // An existing hold is reported first, so repeated calls never take a second one.
                if (Holding(e)) return true;
                // The entry must date from the current level and must not be excluded.
                if (!e.HostFlagAtEntry || e.LevelSerial != JoinTracker.LevelSerial || e.Excluded) return false;
                GameDirector gd = GameDirector.instance;
                LevelGenerator lg = LevelGenerator.Instance;
                RunManager run = RunManager.instance;
                if (gd == null || lg == null || run == null || run.restarting) return false;
                if (!JoinTracker.HostPlaying(gd)) return false;
                Level level = lg.Level;
                if (level == null || (!SemiFunc.RunIsLevel(level) && !SemiFunc.IsLevelShop(level) &&
                                         !SemiFunc.IsLevelArena(level))) return false;
                PlayerAvatar host = PlayerAvatar.instance;
                PhotonView hv = host != null ? host.photonView : null;
                // The release is later sent through this view. It must therefore have an assigned
                // ID, be owned by the host, and the host's own loading animation must be done.
                if (hv == null || hv.ViewID == 0 || !hv.IsMine ||
                    !host.levelAnimationCompleted) return false;
                Hold h = new Hold { Entry = e, Level = JoinTracker.LevelSerial, Attempt = e.Attempt,
                    Host = host, ViewId = hv.ViewID, TakenAt = Time.realtimeSinceStartup };
                // A spent key blocks a new hold on the same level and host view for this entry.
                if (e.Spent(h.Key)) return false;       // this hold was already used for this entry
                List<string> asks = new List<string>();
                // Iterates a copy of the interests. A predicate that throws is logged and counts
                // as no.
                foreach (var kvp in Interests.ToList())
                    try { if (kvp.Value(e)) asks.Add(kvp.Key); }
                    catch (Exception ex) { Log.Warn($"loading hold interest {kvp.Key} failed: {ex.GetBaseException().Message}"); }
                if (asks.Count == 0) return false;       // nothing to catch up: don't hold for nothing
                // One hold per actor. A new hold replaces any stale one under the same actor.
                Holds[e.Actor] = h;
                Log.Info($"holding {e.Name}'s loading screen for possible catch-up ({string.Join(", ", asks)})");
                return true;
            } catch (Exception ex) {
                Log.Warn($"loading hold failed to start: {ex.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>A catch-up action that must finish before the joiner can go; returns its token.</summary>
        internal static object Acquire(JoinEntry e, string what)
        {
            try {
                // No hold gives a null token, which Done ignores.
                if (!Holding(e)) return null;
                Hold h = Holds[e.Actor];
                // Each token counts as one unfinished piece of work until Done is called.
                h.Outstanding++;
                h.Work.Add(what ?? "?");
                Log.Debug($"loading hold for {e.Name}: {what} started");
                return new Token { Hold = h, What = what ?? "?" };
            } catch (Exception ex) {
                Log.Warn($"loading hold acquire failed: {ex.GetBaseException().Message}");
                return null;
            }
        }

        /// <summary>Marks a token's work as finished (once) and extends the hold's settle time.</summary>
        internal static void Done(object token, float settle)
        {
            // A token finishes once; a second Done on it changes nothing.
            if (!(token is Token t) || t.Finished) return;
            t.Finished = true;
            Hold h = t.Hold;
            if (h == null) return;
            h.Outstanding = Math.Max(0, h.Outstanding - 1);
            // Settle only moves later, and a negative settle counts as zero. At time 100 with
            // settle 3, SettleUntil becomes at least 103.
            h.SettleUntil = Mathf.Max(h.SettleUntil, Time.realtimeSinceStartup + Mathf.Max(0f, settle));
            Log.Debug($"loading hold for {h.Entry?.Name}: {t.What} done (settle {settle:0.0}s)");
        }

        /// <summary>Still THIS hold (same entry, level, attempt).</summary>
        internal static bool Holding(JoinEntry e)
        {
            // A leftover hold from another level or attempt of the same actor does not count.
            return e != null && Holds.TryGetValue(e.Actor, out Hold h) && h.Entry == e &&
                   h.Level == JoinTracker.LevelSerial && h.Attempt == e.Attempt;
        }

        /// <summary>
        /// True once the joiner reported its own load done while held.
        /// </summary>
        internal static bool Proven(JoinEntry e) => Holding(e) && e.OwnLoadDoneAt >= 0f;

        /// <summary>Holding, the joiner's own load isn't done, and generation is unknown or the
        /// deadline is more than the settle time away.</summary>
        internal static bool ProofPending(JoinEntry e)
            => Holding(e) && e.OwnLoadDoneAt < 0f &&
               (e.GeneratedAt < 0f || Time.realtimeSinceStartup < Deadline(e) - MinWorkSeconds);
        /// <summary>
        /// Returns float.MaxValue while the generation time is unknown, since no deadline exists
        /// yet.
        /// </summary>
        internal static float Remaining(JoinEntry e)
            => !Holding(e) ? 0f
                : e.GeneratedAt < 0f ? float.MaxValue
                    : Mathf.Max(0f, Deadline(e) - Time.realtimeSinceStartup);

        private static float Deadline(JoinEntry e)
        {
            float start = e.GeneratedAt;
            // Once the joiner's own load is done, count from the start of its loading animation
            // if that came earlier.
            if (e.OwnLoadDoneAt >= 0f) start = Mathf.Min(start, e.OwnLoadDoneAt - LoadingAnimationSeconds);
            // Example: GeneratedAt 50, configured maximum 15 clamped to 11, and a round trip of
            // 0.3s give 60.7. If OwnLoadDoneAt is 52, start becomes 47.8 and the deadline 58.5.
            return start + Mathf.Max(0f, Mathf.Clamp(Cfg.HoldMaxSeconds.Value, 0f, MaxHoldSeconds) - RoundTripSeconds(e));
        }

        /// <summary>
        /// Estimated host-to-joiner round trip in seconds from the host's ping and the joiner's
        /// reported ping (the host's when unknown), capped at 3s; 0.3s if it can't be read.
        /// </summary>
        private static float RoundTripSeconds(JoinEntry e)
        {
            try {
                int hostPing = PhotonNetwork.GetPing();
                PlayerAvatar a = SemiFunc.PlayerAvatarGetFromPhotonPlayer(e.Player);
                int remotePing = a != null && a.playerPing > 0 ? a.playerPing : hostPing;
                // Example: host 80 ms plus joiner 120 ms gives 0.2s. An unread joiner ping counts
                // as the host's.
                float rawMs = Mathf.Clamp(hostPing + remotePing, 0, 3000);
                return rawMs / 1000f;
            } catch { return 0.3f; }
        }

        internal static void StageEnded(JoinEntry e)
        {
            if (Holding(e)) Holds[e.Actor].StageEnded = true;
        }

        /// <summary>Main thread: release on done-and-settled, or on any defensive end condition.</summary>
        internal static void Tick()
        {
            if (Holds.Count == 0) return;
            // Off the host nothing can be released, so holds are dropped without sending.
            if (!Net.IsHost) { Holds.Clear(); return; }
            float now = Time.realtimeSinceStartup;
            // Loops over a copy, since Release and Forget remove from Holds inside the loop.
            foreach (Hold h in Holds.Values.ToList())
                try { Check(h, now); }
                catch (Exception ex) {
                    Log.Warn($"loading hold for {h.Entry?.Name} failed: {ex.GetBaseException().Message}");
                    // An error releases rather than drops, so the joiner still gets the completion
                    // RPC.
                    Release(h, "error"); }
        }

        private static void Check(Hold h, float now)
        {
            JoinEntry e = h.Entry;
            // These three cases drop the hold without sending: its level is gone, the joiner left,
            // or the view to send through is gone.
            if (h.Level != JoinTracker.LevelSerial) { Forget(h, "level changed"); return; }
            if (e == null || !Net.InRoom(e.Player)) { Forget(h, "left the room"); return; }
            if (h.Host == null || h.Host.photonView == null) { Forget(h, "host avatar gone"); return; }
            string miss = null;
            GameDirector gd = GameDirector.instance;
            RunManager run = RunManager.instance;
            // Checked in order; the first reason that applies is the one logged.
            if (!Cfg.HoldLoadingScreen.Value) miss = "hold turned off";
            else if (e.Excluded) miss = "joiner timed out";
            else if (e.Attempt != h.Attempt) miss = "joiner reached a newer scene";
            else if (!ReferenceEquals(JoinTracker.Get(e.Actor), e)) miss = "joiner finished joining";
            else if (!JoinTracker.HostPlaying(gd) || run == null || run.restarting) miss = "host left the level";
            else if (e.GeneratedAt >= 0f && now >= Deadline(e))
                miss = h.Outstanding > 0 ? $"deadline ({h.Outstanding} unfinished)" : "deadline";
            else if (h.StageEnded && h.Outstanding == 0 && now >= h.SettleUntil && !DeathJustSent(e, now))
                miss = h.Work.Count == 0 ? "nothing to do" : "catch-up done";
            if (miss != null) Release(h, miss);
        }

        private static bool DeathJustSent(JoinEntry e, float now)
        {
            float t;
            return Steps.PlayerLinks.LastDeathSent(e.Actor, out t) && now < t + AfterDeathSeconds;
        }

        private static void Release(Hold h, string why)
        {
            // Removed before the send checks, so a skipped or failed send is never retried on
            // later ticks.
            Holds.Remove(h.Entry.Actor);
            JoinEntry e = h.Entry;
            PhotonView v = h.Host != null ? h.Host.photonView : null;
            // Only release through the same host view the hold was taken with, and only once per hold.
            if (v == null || v.ViewID != h.ViewId) return;
            // Once marks the key used, which makes a later TryTake with the same key refuse.
            if (!e.Once(h.Key)) return;
            bool sent = Net.Rpc(v, Rpc, e.Player);
            Log.Info($"released {e.Name}'s loading screen after {Time.realtimeSinceStartup - h.TakenAt:0.0}s: {why}"
                     + (sent ? "" : " (send failed)"));
        }

        /// <summary>Drops the hold without sending anything.</summary>
        private static void Forget(Hold h, string why)
        {
            Holds.Remove(h.Entry.Actor);
            Log.Debug($"loading hold for {h.Entry?.Name} dropped: {why}");
        }

        private static readonly Dictionary<int, Hold> Holds = new Dictionary<int, Hold>();
        private static readonly Dictionary<string, Func<JoinEntry, bool>> Interests =
            new Dictionary<string, Func<JoinEntry, bool>>();

        private sealed class Hold
        {
            internal JoinEntry Entry;
            internal int Level;
            internal int Attempt;
            internal PlayerAvatar Host;
            internal int ViewId;
            internal float TakenAt;
            internal int Outstanding;
            internal float SettleUntil;
            internal bool StageEnded;
            // Identifies this hold's release: the level and the host view it was taken with.
            internal string Key => $"loading-done:{Level}:{ViewId}";
            internal readonly List<string> Work = new List<string>();
        }

        private sealed class Token
        {
            internal Hold Hold;
            internal string What;
            internal bool Finished;
        }
    }

    // Last step of the Generated catch-up stage: marks the joiner's hold stage as ended.
    internal sealed class HoldStageEnd : ICatchUpStep
    {
        public CatchUpStage Stage => CatchUpStage.Generated;
        public int Order => 10000;
        public string Name => "Hold.StageEnd";
        public IEnumerable<Action> Build(JoinEntry e)
        {
            // Build is lazy. The action reads the hold state only when it runs, not when it is
            // built.
            yield return () => HostHold.StageEnded(e);
        }
    }

    /// <summary>
    /// Make enemies pretend a not-yet-loaded player doesn't exist.
    /// </summary>
    /// <remarks>
    /// Adds the player's Steam ID to the game's own EnemyDirector.debugNoVision set on the host,
    /// and removes it again once the player finished joining (after a short grace), left, timed
    /// out, or the director changed. An ID the debug command handler already hides is left alone.
    /// </remarks>
    internal static class LoadShield
    {
        // Extra time after the join finishes before enemies see the player again.
        private const float GraceAfterJoin = 4f;

        /// <summary>
        /// The director that Added belongs to. A different director starts a fresh set.
        /// </summary>
        private static EnemyDirector _director;
        private static bool _hooked;

        internal static void TryShield(PlayerAvatar a)
        {
            // Subscribes once, before any checks, so even a rejected first call hooks the phase
            // event.
            if (!_hooked)
            {
                _hooked = true;
                JoinTracker.PhaseReached += OnPhase;
            }
            if (!Net.IsHost || a == null || a.photonView == null || !JoinTracker.IsPending(a)) return;
            JoinTracker tracker = JoinTracker.Instance;
            EnemyDirector ed = EnemyDirector.instance;
            string id = a.steamID;
            if (tracker == null || ed == null || ed.debugNoVision == null || string.IsNullOrEmpty(id)) return;
            if (_director != ed)
            {
                Added.Clear();
                _director = ed;
            }
            // An ID that is already hidden, by this shield or by anything else, is left as is.
            // Only IDs in Added are removed later.
            if (Added.Contains(id) || ed.debugNoVision.Contains(id)) return;
            DebugCommandHandler dbg = DebugCommandHandler.instance;
            if (dbg != null && dbg.enemyNoVision != null && dbg.enemyNoVision.Contains(id)) return;
            ed.debugNoVision.Add(id);
            Added.Add(id);
            Log.Info($"{a.photonView.Owner?.NickName}: enemies ignore them while they load");
            tracker.StartCoroutine(Hold(a, a.photonView.Owner, id, ed));
        }

        private static void OnPhase(JoinEntry e)
        {
            try
            {
                // Rechecks when a joiner reaches InScene. TryShield skips an ID it already hid.
                if (e == null || e.Phase != JoinPhase.InScene || e.Excluded) return;
                GameDirector gd = GameDirector.instance;
                if (gd == null) return;
                foreach (PlayerAvatar a in gd.PlayerList)
                {
                    if (a == null || a.photonView == null || a.photonView.Owner != e.Player) continue;
                    TryShield(a);
                    // Only the first avatar owned by that player is used.
                    break;
                }
            }
            catch (Exception ex) { Log.Warn($"load shield re-check failed: {ex.GetBaseException().Message}"); }
        }

        private static System.Collections.IEnumerator Hold(
            PlayerAvatar a, Photon.Realtime.Player owner, string id, EnemyDirector ed)
        {
            // Wait while the player is still joining; a finished join gets a grace period first.
            bool joined = false;
            bool stillHost;
            do
            {
                yield return new WaitForSecondsRealtime(0.5f);
                try
                {
                    // The director changed: this hold no longer owns anything.
                    if (ed == null || EnemyDirector.instance != ed || _director != ed) yield break;
                    JoinEntry e = JoinTracker.Get(owner);
                    // Joined means the entry is gone while the avatar exists and the player is
                    // still in the room.
                    joined = e == null && a != null && Net.InRoom(owner);
                    stillHost = Net.IsHost && a != null && e != null && !e.Excluded;
                }
                catch (Exception ex)
                {
                    Log.Warn($"load shield check failed: {ex.GetBaseException().Message}");
                    // A failed check ends the wait and releases the ID.
                    stillHost = false;
                }
            } while (stillHost);
            // Only a finished join gets the grace period. Leaving, timing out or losing host
            // releases at once.
            if (joined) yield return new WaitForSecondsRealtime(GraceAfterJoin);
            Release(id, ed);
        }

        // Removes only an ID this shield added, and never one the debug command handler hides.
        private static void Release(string id, EnemyDirector ed)
        {
            try
            {
                // Remove returns false for an ID this shield didn't add, so that ID stays in the
                // director.
                if (ed == null || _director != ed || !Added.Remove(id)) return;
                DebugCommandHandler dbg = DebugCommandHandler.instance;
                // Such an ID has already left Added above, but stays in debugNoVision.
                if (dbg != null && dbg.enemyNoVision != null && dbg.enemyNoVision.Contains(id)) return;
                ed.debugNoVision?.Remove(id);
            }
            catch (Exception ex) { Log.Warn($"load shield release failed: {ex.GetBaseException().Message}"); }
        }

        private static readonly HashSet<string> Added = new HashSet<string>();
    }

    // Every avatar passes through AddToStatsManagerForced; try shielding it there.
    [HarmonyLib.HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.AddToStatsManagerForced))]
    internal static class LoadShieldOnId
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyWrapSafe]
        private static void Postfix(PlayerAvatar __instance) => LoadShield.TryShield(__instance);
    }
}
