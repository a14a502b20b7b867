/*
 * Marks trapStart after each trap start RPC, sharing its key with the activate sync patch.
 */
using HarmonyLib;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

[HarmonyPatch(typeof(Trap), "TrapStartRPC")]
internal static class GimmickTrapStartClock
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(Trap __instance) => WorldClock.Mark(__instance, "trapStart");
}
