/*
 * Host-side replacement for extracting a cosmetic world object. A prefix finds the other players
 * who are still tracked as joining, or whose late arrival falls inside a time window. It sends the
 * extract RPC one by one to everyone else and then to the host itself, destroys the object, and
 * skips the original method. If no one is late, or the check throws, the original extraction runs
 * unchanged.
 */
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Spawn
{
    /// <summary>Host: when a cosmetic world object is extracted, the extract RPC is not sent to players who
    /// are still joining or joined only recently; everyone else, and the host last, still gets it, and the
    /// object is destroyed.</summary>
    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.Extract))]
    internal static class CosmeticExtractLateGuard
    {
        /// <summary>
        /// Seconds added to the loop window. With a loop count of 3 the window is 180s, so a player
        /// who arrived 190s ago is still late (190 &lt; 195) and one who arrived 200s ago is not.
        /// </summary>
        private const float Margin = 15f;

        [HarmonyPrefix]
        private static bool Prefix(CosmeticWorldObject __instance, bool __runOriginal)
        {
            if (!__runOriginal) return false; // another prefix already skipped
            List<Player>? late;
            float window;
            try
            {
                if (!Net.IsHost || __instance == null || __instance.photonView == null ||
                    ValuableDirector.instance == null) return true;
                // The window is at least 60s and scales by 60s per level loop: 0 or 1 loops give
                // 60s, and 2 give 120s.
                window = Mathf.Max(60f, 60f * ValuableDirector.instance.CosmeticWorldObjectLevelLoopsClampedGet());
                float now = Time.realtimeSinceStartup;
                late = null;
                foreach (Player p in PhotonNetwork.PlayerListOthers)
                {
                    if (JoinTracker.Get(p) != null || (JoinTracker.LateArrivalTime(p.ActorNumber, out float t) && now - t < window + Margin))
                    {
                        (late ??= new List<Player>()).Add(p);
                    }
                }
                if (late == null) return true;
            }
            catch (System.Exception e)
            {
                Log.Warn("cosmetic extract guard: " + e.Message);
                return true;
            }
            try
            {
                PhotonView pv = __instance.photonView;
                foreach (Player p in PhotonNetwork.PlayerListOthers)
                {
                    if (late.Contains(p)) continue;
                    Net.Rpc(pv, "ExtractRPC", p);
                }
                // remote first, local last
                pv.RPC("ExtractRPC", PhotonNetwork.LocalPlayer);
                foreach (Player p in late)
                {
                    Log.Info("cosmetic box extracted: not giving it to " + p.NickName +
                        ", who joined less than " + (window + Margin).ToString("0") + "s ago (the game would disconnect them)");
                }
            }
            catch (System.Exception e)
            {
                Log.Warn("cosmetic extract per-player send failed: " + e.Message);
            }
            try { __instance.physGrabObject.DestroyPhysGrabObject(); }
            catch (System.Exception e) { Log.Warn("cosmetic extract destroy failed: " + e.Message); }
            // The original is skipped even when a send or the destroy failed, so the extract is
            // never sent a second time.
            return false;
        }
    }
}
