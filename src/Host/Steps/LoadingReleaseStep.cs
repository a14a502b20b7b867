/*
 * Replays other players' loading-completed marks to a joiner who is in the scene, on the host and
 * only in a run level, shop or arena. Avatars are handled in player-list order. For each one, the
 * enumerator waits until the host sees its loading animation completed, the game leaves the Start
 * state, or the shared deadline passes, and then yields one send action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    internal sealed class LoadingReleaseStep : ICatchUpStep
    {
        public CatchUpStage Stage { get { return CatchUpStage.InScene; } }
        public int Order { get { return 900; } }
        public string Name { get { return "Level.LoadingRelease"; } }

        // Sends the joiner each other player's loading-completed mark, once per (level, viewId),
        // after the host has seen that player finish loading or the generated timeout passed.
        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost) yield break;
            var gen = LevelGenerator.Instance;
            var gd = GameDirector.instance;
            if (gen == null || gd == null) yield break;
            if (RunManager.instance == null) yield break;
            var level = gen.Level;
            if (level == null) yield break;
            if (!(SemiFunc.RunIsLevel(level) || SemiFunc.IsLevelShop(level) || SemiFunc.IsLevelArena(level))) yield break;

            var serial = JoinTracker.LevelSerial;
            var hostActor = PhotonNetwork.LocalPlayer.ActorNumber;

            var pending = gd.PlayerList.Where(delegate(PlayerAvatar a) { return a != null; }).ToList();
            // A single deadline is set when Build starts and covers all avatars. For example, with
            // a timeout of 10 s, if the first avatar takes 7 s, the later ones wait at most 3 s in
            // total. A negative setting is clamped to 0.
            var releaseAt = Time.realtimeSinceStartup + Mathf.Max(0f, Cfg.GeneratedTimeout.Value);
            foreach (var avatar in pending)
            {
                while (WaitForHostFlag(avatar, e) && Time.realtimeSinceStartup < releaseAt)
                    yield return null;
                yield return new Action(delegate
                {
                    var pv = avatar != null ? avatar.photonView : null;
                    if (pv == null || pv.ViewID == 0 || pv.Owner == null) return;
                    if (pv.Owner.ActorNumber == e.Actor) return;
                    // If the deadline passed while the host still waits on this avatar, nothing is
                    // sent for it.
                    if (WaitForHostFlag(avatar, e)) return;
                    // The host's own mark may be left to HostHold.
                    if (pv.Owner.ActorNumber == hostActor && LateJoin.Host.Barriers.HostHold.TryTake(e)) return;
                    // The key combines the level serial and view id, so each mark goes to this
                    // joiner at most once per level.
                    if (!e.Once("loading-done:" + serial + ":" + pv.ViewID)) return;
                    // The host's own view sends directly; for another owner's view, RpcAsOwner is
                    // used.
                    if (pv.Owner.ActorNumber == hostActor)
                        Net.Rpc(pv, "LoadingLevelAnimationCompletedRPC", e.Player);
                    else
                        Net.RpcAsOwner(pv, "LoadingLevelAnimationCompletedRPC", e.Player);
                });
            }
        }

        // True while another player's avatar has not finished its loading animation on the host.
        internal static bool WaitForHostFlag(PlayerAvatar avatar, JoinEntry e)
        {
            if (avatar == null || avatar.levelAnimationCompleted) return false;
            var pv = avatar.photonView;
            if (pv == null || pv.Owner == null || (e != null && pv.Owner.ActorNumber == e.Actor)) return false;
            var gd = GameDirector.instance;
            // Outside the Start state nothing is waited on, even if the animation flag is still
            // false.
            return gd != null && gd.currentState == GameDirector.gameState.Start;
        }
    }
}
