/*
 * Holds back live extraction point state changes from late joiners on the host, then releases them
 * or replays them later. The transpiler at the bottom swaps the single StateSetRPC send in
 * ExtractionPoint.StateSet for Send. Send fans the RPC out per player, leaves out the joiners that
 * Withheld picks, and stamps each one's Rec with the send time for that view. Catch-up code
 * brackets its work with Begin and End, checks Seen, Released and CompleteSent, and finishes with
 * Release, SendComplete or ReleaseAll. All per-joiner state lives in Recs, and a Rec counts only
 * while its Level matches JoinTracker.LevelSerial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    internal static class ExtractionWithhold
    {
        /// <summary>
        /// Hold state for one joiner on one level. Released ends the hold per view and AllReleased
        /// ends it entirely; Stepping blocks the orphan timeout while catch-up runs. WithheldAt
        /// maps a view ID to the realtime of the latest live send that skipped this joiner, and
        /// CompleteSent lists views already sent a targeted Complete.
        /// </summary>
        private sealed class Rec
        {
            internal int Actor;
            /// <summary>
            /// LevelSerial when the Rec was made; Find treats a Rec from any other level as absent.
            /// </summary>
            internal int Level;
            internal bool AllReleased;
            internal bool Stepping;
            /// <summary>
            /// The orphan timeout in Withheld counts from this time.
            /// </summary>
            internal float LastPendingSeen;
            internal readonly HashSet<int> Released = new HashSet<int>();
            internal readonly Dictionary<int, float> WithheldAt = new Dictionary<int, float>();
            internal readonly HashSet<int> CompleteSent = new HashSet<int>();
        }

        const string Method = "StateSetRPC";
        // No live RPC and no sign of this joiner's catch-up for this long: stop holding them back.
        const float OrphanSeconds = 30f;
        /// <summary>
        /// Keyed by actor number; Ensure overwrites a stale entry from an earlier level.
        /// </summary>
        static readonly Dictionary<int, Rec> Recs = new Dictionary<int, Rec>();

        /// <summary>
        /// True only when the transpiler rerouted exactly one send.
        /// </summary>
        internal static bool Patched;

        /// <summary>
        /// The handlers are hooked only once this constructor runs, which Init forces before the
        /// first send.
        /// </summary>
        static ExtractionWithhold()
        {
            JoinTracker.NewLevel += delegate { Recs.Clear(); };
            JoinTracker.Dropped += delegate(JoinEntry e)
            {
                if (e != null)
                {
                    Recs.Remove(e.Actor);
                }
            };
            JoinTracker.SignalsReset += delegate(JoinEntry e)
            {
                Rec r;
                if (e == null || !Recs.TryGetValue(e.Actor, out r) || r.Level != JoinTracker.LevelSerial)
                {
                    return;
                }
                // A signals reset on the current level drops every release, so the joiner is held
                // back again; WithheldAt and CompleteSent are kept.
                r.AllReleased = false;
                r.Released.Clear();
            };
        }

        /// <summary>
        /// Calling this runs the static constructor, so the JoinTracker handlers are in place
        /// before StateSet is first rerouted.
        /// </summary>
        internal static void Init()
        {
        }

        private static bool On { get { return Cfg.ExtractionReplay != null && Cfg.ExtractionReplay.Value; } }

        private static Rec Find(int actor)
        {
            Rec r;
            return Recs.TryGetValue(actor, out r) && r.Level == JoinTracker.LevelSerial ? r : null;
        }

        /// <summary>
        /// A new Rec starts its orphan clock at the current realtime.
        /// </summary>
        private static Rec Ensure(int actor)
        {
            Rec r = Find(actor);
            if (r != null)
            {
                return r;
            }
            r = new Rec { Actor = actor, Level = JoinTracker.LevelSerial, LastPendingSeen = Time.realtimeSinceStartup };
            Recs[actor] = r;
            return r;
        }

        /// <summary>
        /// Returns 0 when the point or its PhotonView is missing, and callers treat 0 as no view.
        /// </summary>
        static int ViewId(ExtractionPoint p)
        {
            if (p == null)
            {
                return 0;
            }
            PhotonView pv = p.photonView;
            if (pv == null)
            {
                pv = p.GetComponent<PhotonView>();
            }
            return pv == null ? 0 : pv.ViewID;
        }

        /// <summary>
        /// A player without a current Rec is held only while JoinTracker still lists them as
        /// pending, and the first such call creates the Rec. A view stays held until Release or
        /// AllReleased. Once the player is no longer pending and no catch-up is stepping, the hold
        /// lapses after OrphanSeconds. For example, last seen pending at 100 s, a send at 131 s
        /// sets AllReleased and returns false.
        /// </summary>
        private static bool Withheld(Player p, int viewId, float now)
        {
            if (p == null)
            {
                return false;
            }
            Rec r = Find(p.ActorNumber);
            bool pending = JoinTracker.Get(p) != null;
            if (r == null)
            {
                if (!pending)
                {
                    return false;
                }
                r = Ensure(p.ActorNumber);
            }
            if (pending)
            {
                // Refreshed on every call while pending, so the orphan clock only starts after the
                // join entry is gone.
                r.LastPendingSeen = now;
            }
            if (r.AllReleased || r.Released.Contains(viewId))
            {
                return false;
            }
            if (!pending && !r.Stepping && now - r.LastPendingSeen > OrphanSeconds)
            {
                r.AllReleased = true;
                Log.Warn("extraction: stopped holding back states from " + p.NickName + "; its catch-up never ran");
                return false;
            }
            return true;
        }

        // Replaces the PhotonView.RPC call inside ExtractionPoint.StateSet.
        internal static void Send(PhotonView pv, string method, RpcTarget target, object[] args)
        {
            // sent turns true only once the fanout reports it went out. A failure before that
            // falls through to the original broadcast, while a failure after it is only logged, so
            // the state is never sent twice.
            bool sent = false;
            try
            {
                if (Candidate(pv, method, target))
                {
                    int view = pv.ViewID;
                    // Read once, so every player in this fanout is judged against the same time.
                    float now = Time.realtimeSinceStartup;
                    List<int> held = new List<int>();
                    // The predicate returns true for each player Withheld picks and collects their
                    // actor numbers in held.
                    sent = Net.TargetedFanout(pv, method, delegate(Player p)
                    {
                        if (!Withheld(p, view, now))
                        {
                            return false;
                        }
                        held.Add(p.ActorNumber);
                        return true;
                    }, args);
                    if (sent)
                    {
                        // Seen later counts a live observation of this view only if it comes after
                        // this stamp.
                        float sentAt = Time.realtimeSinceStartup;
                        foreach (int who in held)
                        {
                            Rec h = Find(who);
                            if (h != null)
                            {
                                h.WithheldAt[view] = sentAt;
                            }
                        }
                        if (held.Count > 0)
                        {
                            Log.Debug("extraction: held " + pv.name + " " + ArgString(args) + " back from "
                                + string.Join(", ", held));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("extraction: state split failed"
                    + (sent ? "" : ", using the original send") + ": " + ex.GetBaseException().Message);
            }
            if (!sent)
            {
                pv.RPC(method, target, args);
            }
        }

        /// <summary>
        /// Qualifies only a host broadcast of StateSetRPC to RpcTarget.All, in interest group 0,
        /// from a non-shop extraction point outside the shop. Even then it returns true only if at
        /// least one remote, active player would be held back, so otherwise the plain broadcast is
        /// kept.
        /// </summary>
        static bool Candidate(PhotonView pv, string method, RpcTarget target)
        {
            if (!On || !Net.IsHost || pv == null || pv.ViewID == 0 || pv.Group != 0)
            {
                return false;
            }
            if (method != Method || target != RpcTarget.All)
            {
                return false;
            }
            // Cheap early exit when no joiner is pending and no Rec on this level still holds
            // anything.
            if (!JoinTracker.AnyPending
                && !Recs.Values.Any(r => r.Level == JoinTracker.LevelSerial && !r.AllReleased))
            {
                return false;
            }
            if (SemiFunc.RunIsShop())
            {
                return false;
            }
            ExtractionPoint p = pv.GetComponent<ExtractionPoint>();
            if (p == null || p.isShop)
            {
                return false;
            }
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return false;
            }
            float now = Time.realtimeSinceStartup;
            foreach (Player pl in room.Players.Values)
            {
                // Withheld may create a Rec or trip the orphan release here, before the fanout
                // asks it again.
                if (pl != null && !pl.IsLocal && !pl.IsInactive && Withheld(pl, pv.ViewID, now))
                {
                    return true;
                }
            }
            return false;
        }

        static string ArgString(object[] args)
        {
            return args == null || args.Length == 0 || args[0] == null ? "" : args[0].ToString();
        }

        /// <summary>
        /// Needs WorldSync to report the joiner saw the state live at t. If this view was ever held
        /// back from them, t must also be later than the latest held send, so an observation from
        /// before the hold does not count.
        /// </summary>
        internal static bool Seen(JoinEntry e, ExtractionPoint p, float t)
        {
            if (!WorldSync.SeenLive(e, t))
            {
                return false;
            }
            Rec r = e == null ? null : Find(e.Actor);
            float held;
            return r == null || !r.WithheldAt.TryGetValue(ViewId(p), out held) || t > held;
        }

        /// <summary>
        /// Sets Stepping so Withheld cannot orphan-release the joiner while catch-up runs. A Rec is
        /// created here only while the feature is on.
        /// </summary>
        internal static void Begin(JoinEntry e)
        {
            if (e == null)
            {
                return;
            }
            Rec r = Find(e.Actor);
            if (r == null && On)
            {
                r = Ensure(e.Actor);
            }
            if (r != null)
            {
                r.Stepping = true;
            }
        }

        internal static void End(JoinEntry e)
        {
            Rec r = e == null ? null : Find(e.Actor);
            if (r != null)
            {
                r.Stepping = false;
            }
        }

        /// <summary>
        /// Ends the hold for one view. The log line is written only the first time, because
        /// HashSet.Add returns false for a view already present; view 0 and joiners without a
        /// current Rec are ignored.
        /// </summary>
        internal static void Release(JoinEntry e, ExtractionPoint p)
        {
            Rec r = e == null ? null : Find(e.Actor);
            int view = ViewId(p);
            if (r != null && view != 0 && r.Released.Add(view))
            {
                Log.Debug("extraction: " + p.name + " live again for " + e.Name);
            }
        }

        /// <summary>
        /// True when nothing holds this view back: no current Rec, everything released, or this
        /// view released.
        /// </summary>
        internal static bool Released(JoinEntry e, ExtractionPoint p)
        {
            Rec r = e == null ? null : Find(e.Actor);
            return r == null || r.AllReleased || r.Released.Contains(ViewId(p));
        }

        internal static bool CompleteSent(JoinEntry e, ExtractionPoint p)
        {
            Rec r = e == null ? null : Find(e.Actor);
            return r != null && r.CompleteSent.Contains(ViewId(p));
        }

        /// <summary>
        /// Sends a targeted Complete for one point at most once per view per level, and creates the
        /// Rec if needed. The view is recorded only after Net.Rpc reports success, so a failed send
        /// can be retried.
        /// </summary>
        internal static bool SendComplete(JoinEntry e, ExtractionPoint p)
        {
            if (e == null || p == null)
            {
                return false;
            }
            int view = ViewId(p);
            Rec r = Ensure(e.Actor);
            if (view == 0 || r.CompleteSent.Contains(view))
            {
                return false;
            }
            if (!Net.Rpc(p, Method, e.Player, ExtractionPoint.State.Complete))
            {
                return false;
            }
            r.CompleteSent.Add(view);
            return true;
        }

        /// <summary>
        /// Ends every hold for the joiner. While the host is steady and the joiner is in the room,
        /// each point held back from them and not yet released gets a Complete replay if it is
        /// Complete and they have not seen that completion live since the hold; every other point
        /// is only logged. AllReleased is set even when those conditions fail or an exception is
        /// thrown.
        /// </summary>
        internal static void ReleaseAll(JoinEntry e, IEnumerable<ExtractionPoint> points)
        {
            try
            {
                Rec r = e == null ? null : Find(e.Actor);
                if (r == null || r.AllReleased)
                {
                    return;
                }
                if (points != null && Net.IsHost && Net.InRoom(e.Player) && JoinTracker.HostSteady())
                {
                    foreach (ExtractionPoint p in points)
                    {
                        // Points never held back from this joiner, or already released one by one,
                        // need nothing.
                        if (p == null || p.isShop || r.Released.Contains(ViewId(p)) || !r.WithheldAt.ContainsKey(ViewId(p)))
                        {
                            continue;
                        }
                        if (p.currentState == ExtractionPoint.State.Complete
                            && !Seen(e, p, WorldExtractionClock.CompletedAt(p)) && SendComplete(e, p))
                        {
                            Log.Info("extraction: " + p.name + " released for " + e.Name + " with its Complete");
                        }
                        else
                        {
                            Log.Info("extraction: " + p.name + " (" + p.currentState + ") released for " + e.Name
                                + " without a replay");
                        }
                    }
                }
                r.AllReleased = true;
            }
            catch (Exception ex)
            {
                Log.Warn("extraction: release failed: " + ex.GetBaseException().Message);
                Rec r = e == null ? null : Find(e.Actor);
                if (r != null)
                {
                    r.AllReleased = true;
                }
            }
        }
    }

    // Routes the single StateSetRPC send in ExtractionPoint.StateSet through ExtractionWithhold.Send.
    [HarmonyPatch(typeof(ExtractionPoint), "StateSet")]
    internal static class ExtractionStateSetWithholdPatch
    {
        /// <summary>
        /// The overload the transpiler looks for: PhotonView.RPC(string, RpcTarget, object[]).
        /// </summary>
        static readonly MethodInfo Rpc = AccessTools.Method(typeof(PhotonView), "RPC",
            new Type[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
        static readonly MethodInfo Replacement = AccessTools.Method(typeof(ExtractionWithhold), "Send");

        /// <summary>
        /// Matches calls to that overload that have an ldstr "StateSetRPC" within the 12
        /// instructions before them. Exactly one match is rewritten as a static call to
        /// ExtractionWithhold.Send, whose parameters are the PhotonView followed by the same three
        /// arguments already on the stack. With zero matches or several, the method is left
        /// unchanged.
        /// </summary>
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            ExtractionWithhold.Init();
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<int> sends = new List<int>();
            for (int i = 0; i < code.Count; i++)
            {
                if (Rpc == null || !code[i].Calls(Rpc))
                {
                    continue;
                }
                bool named = false;
                for (int j = Math.Max(0, i - 12); j < i; j++)
                {
                    if (code[j].opcode == OpCodes.Ldstr && code[j].operand as string == "StateSetRPC")
                    {
                        named = true;
                    }
                }
                if (named)
                {
                    sends.Add(i);
                }
            }
            if (sends.Count == 1 && Replacement != null)
            {
                // Changed to call because Send is static; the stack contents stay as they were.
                code[sends[0]].opcode = OpCodes.Call;
                code[sends[0]].operand = Replacement;
                ExtractionWithhold.Patched = true;
            }
            else
            {
                ExtractionWithhold.Patched = false;
                Log.Warn("extraction: found " + sends.Count + " StateSetRPC sends in ExtractionPoint.StateSet (expected 1);"
                    + " live extraction states are not held back from joiners");
            }
            return code;
        }
    }
}
