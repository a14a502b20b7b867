/*
 * Marks the clip key after each radio clip change; the shop step compares it with the joiner's
 * generation time.
 */
using HarmonyLib;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

[HarmonyPatch(typeof(ShopRadio), "PlayNewClipRPC")]
internal static class GimmickShopRadioClipClock
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(ShopRadio __instance) => WorldClock.Mark(__instance, "clip");
}
