using System.Reflection;
using HarmonyLib;
using LateJoin.Core;

namespace LateJoin.Host.Spawn;

/// <summary>
/// With RepoAdminMenu installed: its force-tumble check answers false for an avatar that has no
/// Steam ID yet instead of running.
/// </summary>
[LatePatch]
[HarmonyPatch]
internal static class RamTumbleGuard
{
    private static MethodBase Target()
    {
        // Returning null makes Prepare false, so Harmony skips the patch when RepoAdminMenu or its
        // method is absent.
        if (!Compat.RepoAdminMenu)
            return null;
        var settings = AccessTools.TypeByName("RepoAdminMenu.Settings");
        return settings != null
            ? AccessTools.Method(settings, "isForceTumble", new[] { typeof(PlayerAvatar) })
            : null;
    }

    private static bool Prepare() => Target() != null;

    private static MethodBase TargetMethod() => Target();

    [HarmonyPrefix]
    private static bool Prefix(PlayerAvatar __0, ref bool __result, bool __runOriginal)
    {
        if (!__runOriginal)
            return false;
        // Only an avatar with a Steam ID reaches the original check. Otherwise the result is false
        // and the original is skipped.
        if (__0 != null && !string.IsNullOrEmpty(__0.steamID))
            return true;
        __result = false;
        return false;
    }
}
