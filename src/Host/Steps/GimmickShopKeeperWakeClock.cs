/*
 * Marks the wake key on the world clock after each shopkeeper wake RPC; the shop catch-up step
 * reads it.
 */
using HarmonyLib;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

[HarmonyPatch(typeof(ShopKeeper), "WakeUpRPC")]
internal static class GimmickShopKeeperWakeClock
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(ShopKeeper __instance) => WorldClock.Mark(__instance, "wake");
}
