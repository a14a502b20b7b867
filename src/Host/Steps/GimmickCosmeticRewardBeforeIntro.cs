/*
 * A Harmony prefix that runs before the machine changes state, so joiners get the data ahead of
 * the intro. Any error is logged and never blocks the original method.
 */
using System;
using HarmonyLib;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

// Before the cosmetic machine enters its reward intro, the host sends the interacting player and the fetched reward to
// every tracked joiner with targeted RPCs.
[HarmonyPatch(typeof(CosmeticShopMachine), "UpdateState")]
internal static class GimmickCosmeticRewardBeforeIntro
{
    [HarmonyPrefix]
    private static void Prefix(CosmeticShopMachine __instance, CosmeticShopMachine.State _state, bool __runOriginal)
    {
        try
        {
            if (!__runOriginal || __instance == null || !Net.IsHost) return;
            // Only a change into RewardIntro counts; a repeated call while the machine is already
            // in RewardIntro sends nothing.
            if (_state != CosmeticShopMachine.State.RewardIntro || _state == __instance.stateCurrent) return;
            var a = __instance.interactingPlayer;
            int actorView = a != null && a.photonView != null ? a.photonView.ViewID : 0;
            int sent = 0;
            foreach (var e in JoinTracker.Entries)
            {
                if (e == null) continue;
                // With no interacting avatar, actorView is 0 and only the reward is sent.
                if (actorView != 0) Net.Rpc(__instance, "InteractingPlayerSetRPC", e.Player, actorView, (int)__instance.interactingRarity);
                // sent counts the joiners whose reward RPC went out; it is used only for the log.
                if (Net.Rpc(__instance, "RewardFetchMasterRPC", e.Player, __instance.interactingReward)) sent++;
            }
            if (sent > 0) Log.Debug("cosmetic reward " + __instance.interactingReward + " sent to " + sent + " pending joiner(s) before the intro");
        }
        catch (Exception e) { Log.Warn("cosmetic reward send failed: " + e.GetBaseException().Message); }
    }
}
