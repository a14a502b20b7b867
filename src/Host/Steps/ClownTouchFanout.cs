using System;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

// Sends the clown's nose touch only to the players who should learn it. If the fan-out is off, fails or cannot be
// sent, the original broadcast runs and is recorded as sent.
[HarmonyPatch(typeof(ClownTrap), "TouchNose")]
internal static class ClownTouchFanout
{
    [HarmonyPrefix]
    private static bool Prefix(ClownTrap __instance, bool __runOriginal)
    {
        // If an earlier prefix already skipped the original, this one skips too and sends nothing.
        if (!__runOriginal) return false;
        int viewId = 0;
        try
        {
            // Only the host fans out, and only when the game mode is not 0; in every other case
            // the original broadcast runs and nothing is recorded.
            if (__instance == null || !Net.IsHost || GameManager.instance == null || GameManager.instance.gameMode == 0) return true;
            PhotonView view = __instance.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0) return true;
            viewId = view.ViewID;
            if (!Cfg.ClownFanout.Value) { ClownFanout.OnOriginalSent(viewId); return true; }
            // The triggered flag is read once, before the send, so every per-player withhold
            // decision uses the same value.
            bool hostIgnores = __instance.trapTriggered;
            int trapView = viewId;
            if (Net.TargetedFanout(view, "TouchNoseRPC", p => ClownFanout.Withhold(p, trapView, hostIgnores)))
            { ClownFanout.OnTouchSent(viewId); return false; }
        }
        catch (Exception e) { Log.Warn("clown touch fan-out failed, using the original send: " + e.GetBaseException().Message); }
        // viewId stays 0 until a real view was found. A failure to record must not stop the
        // original broadcast.
        try { if (viewId != 0) ClownFanout.OnOriginalSent(viewId); } catch { }
        return true;
    }
}
