/*
 * Harmony finalizers on several per-frame game methods pass any thrown exception through
 * NreGuard.Filter. Returning null swallows it; returning the exception lets it propagate. Null,
 * missing and unassigned reference exceptions (plus index and range errors where the patch asks
 * for them) are swallowed while this client may be a late joiner or the host has a join pending,
 * and each source name is logged once. NameTagLateFill separately fills empty name tags.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using LateJoin.Core;
using UnityEngine;

// Null and missing-reference errors from per-object updates, suppressed while a late join is in progress,
// logged once per source.
namespace LateJoin.Client
{
    internal static class NreGuard
    {
        static bool Active
        {
            get
            {
                // Any exception while checking the join state counts as not active, so errors pass
                // through.
                try { return ClientState.MaybeLate || (Net.IsHost && JoinTracker.AnyPending); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Source names already logged; no code here clears it.
        /// </summary>
        static readonly HashSet<string> Seen = new HashSet<string>();

        internal static Exception Filter(Exception ex, string where, bool indexErrors = false)
        {
            if (ex == null) return null;
            // Index and argument-range errors join the list only when indexErrors is true, which
            // only the death-head particle patch sets.
            bool known = ex is NullReferenceException || ex is MissingReferenceException ||
                         ex is UnassignedReferenceException ||
                         (indexErrors && (ex is IndexOutOfRangeException || ex is ArgumentOutOfRangeException));
            // Other exception types, and all exceptions while no join is in progress, are returned
            // and propagate as usual.
            if (!known || !Active) return ex;
            if (Seen.Add(where))
                Log.Debug($"client: suppressing {ex.GetType().Name} in {where} while a late join is in progress");
            return null;
        }
    }

    [HarmonyPatch(typeof(PlayerDeathHead), "UpdateParticleColors")]
    [ClientFix]
    internal static class GuardDeathHeadParticleColors
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "PlayerDeathHead.UpdateParticleColors", indexErrors: true);
    }

    [HarmonyPatch(typeof(PlayerAvatarVisuals), "Update")]
    [ClientFix]
    internal static class GuardAvatarVisualsUpdate
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "PlayerAvatarVisuals.Update");
    }

    [HarmonyPatch(typeof(PlayerExpression), "Update")]
    [ClientFix]
    internal static class GuardExpressionUpdate
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "PlayerExpression.Update");
    }

    [HarmonyPatch(typeof(PlayerAvatarTalkAnimation), "Update")]
    [ClientFix]
    internal static class GuardTalkAnimationUpdate
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "PlayerAvatarTalkAnimation.Update");
    }

    [HarmonyPatch(typeof(PlayerAvatarLeftArm), "Update")]
    [ClientFix]
    internal static class GuardLeftArmUpdate
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "PlayerAvatarLeftArm.Update");
    }

    [HarmonyPatch(typeof(PlayerEyes), "Update")]
    [ClientFix]
    internal static class GuardEyesUpdate
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "PlayerEyes.Update");
    }

    [HarmonyPatch(typeof(PhysGrabBeam), "LateUpdate")]
    [ClientFix]
    internal static class GuardGrabBeamLateUpdate
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "PhysGrabBeam.LateUpdate");
    }

    [HarmonyPatch(typeof(EnergyUI), "Update")]
    [ClientFix]
    internal static class GuardEnergyUIUpdate
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "EnergyUI.Update");
    }

    // Skipped when Fixes+ already guards level teardown errors.
    [HarmonyPatch(typeof(PlayerNameChecker), "Update")]
    [ClientFix]
    internal static class GuardNameCheckerUpdate
    {
        /// <summary>
        /// A false result from Prepare makes Harmony skip this patch entirely.
        /// </summary>
        static bool Prepare() => !Compat.FixesPlusOn("LevelTeardownErrorGuards");

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "PlayerNameChecker.Update");
    }

    /// <summary>
    /// The Type array selects the PropLight overload; the next patch selects the PropLightEmission
    /// one.
    /// </summary>
    [HarmonyPatch(typeof(LightManager), "HandleLightActivation", new Type[] { typeof(PropLight) })]
    [ClientFix]
    internal static class GuardLightActivation
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "LightManager.HandleLightActivation");
    }

    [HarmonyPatch(typeof(LightManager), "HandleEmissionActivation", new Type[] { typeof(PropLightEmission) })]
    [ClientFix]
    internal static class GuardEmissionActivation
    {
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception) =>
            NreGuard.Filter(__exception, "LightManager.HandleEmissionActivation");
    }

    // Fills an empty name tag with its avatar's player name.
    [HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Update")]
    [ClientFix]
    internal static class NameTagLateFill
    {

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Postfix(WorldSpaceUIPlayerName __instance)
        {
            if (__instance == null || __instance.text == null) return;
            var avatar = __instance.playerAvatar;
            if (avatar == null || string.IsNullOrEmpty(avatar.playerName)) return;
            // A tag that already has text is never overwritten.
            if (!string.IsNullOrEmpty(__instance.text.text)) return;
            __instance.text.text = avatar.playerName;
        }
    }
}
