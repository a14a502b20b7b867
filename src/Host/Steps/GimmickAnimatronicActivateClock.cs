/*
 * Marks the activate key on the world clock after each animatronic scene activation RPC.
 */
using HarmonyLib;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

[HarmonyPatch(typeof(AnimatronicScene), "ActivateRPC")]
internal static class GimmickAnimatronicActivateClock
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(AnimatronicScene __instance) => WorldClock.Mark(__instance, "activate");
}
