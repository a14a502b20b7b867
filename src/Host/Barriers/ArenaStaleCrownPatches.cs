/*
 * On the host, while a joiner is still pending and Pending.OutcomeRelaxers is on, three arena
 * checks run with a list of avatars changed by Pending.AliveFlip and Pending.Disable, which
 * Pending.Restore puts back afterwards. The checks are the crown logic, the race alive check and
 * the race all-dead check. Each prefix returns early on any unmet condition. Otherwise it hands
 * the changed list to its finalizer through __state. Harmony runs the finalizer after the original
 * whether it returns or throws.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace LateJoin.Host.Barriers
{
    [HarmonyPatch(typeof(Arena), nameof(Arena.CrownLogic))]
    internal static class ArenaCrownIgnoresPending
    {
        [HarmonyPrefix]
        private static void Prefix(Arena __instance, bool __runOriginal, out List<PlayerAvatar> __state)
        {
            // __state starts null so every early return leaves the finalizer nothing to restore.
            __state = null;
            try
            {
                // __runOriginal is false when an earlier prefix already skipped the original, so
                // there is no check to relax.
                if (!__runOriginal || __instance == null || !Core.Net.IsHost ||
                    !Core.JoinTracker.AnyPending || !Pending.OutcomeRelaxers) return;
                // Reset states and non-arena runs are left to the original logic unchanged.
                if (__instance.currentState == Arena.States.Reset || !SemiFunc.RunIsArena()) return;
                GameDirector gd = GameDirector.instance;
                if (gd == null) return;

                List<PlayerAvatar> changed = Pending.AliveFlip(gd.PlayerList, true, true);
                // A null result means AliveFlip changed no one, so __state stays null.
                if (changed == null) return;
                __state = changed;
                Pending.Disable(changed);
                Pending.Note("Arena alive check");
            }
            catch (Exception ex)
            {
                Core.Log.Warn("arena alive relax failed: " + ex.GetBaseException().Message);
                // Restore whatever was recorded before the failure, then clear __state so the
                // finalizer does not pass the same list again.
                Pending.Restore(__state, "arena alive");
                __state = null;
            }
        }
        /// <summary>
        /// This runs after CrownLogic even when it throws; every path that changed nothing hands it
        /// a null __state.
        /// </summary>
        [HarmonyFinalizer] private static void Finalizer(List<PlayerAvatar> __state)
            => Pending.Restore(__state, "arena alive");
    }

    [HarmonyPatch(typeof(ArenaRace), nameof(ArenaRace.PlayerAliveCheck))]
    internal static class ArenaRaceAliveIgnoresPending
    {
        [HarmonyPrefix]
        private static void Prefix(ArenaRace __instance, bool __runOriginal, out List<PlayerAvatar> __state)
        {
            __state = null;
            try
            {
                if (!__runOriginal || __instance == null || !Core.Net.IsHost ||
                    !Core.JoinTracker.AnyPending || !Pending.OutcomeRelaxers) return;
                // Once the crown is being chased or has exploded, the race outcome is left to the
                // original.
                if (__instance.crownChasing || __instance.crownExploded || !SemiFunc.RunIsArena()) return;
                GameDirector gd = GameDirector.instance;
                if (gd == null) return;

                // Unlike the crown patch, the second argument here is true only when
                // numberOfPlayers is above 1.
                List<PlayerAvatar> changed = Pending.AliveFlip(gd.PlayerList, __instance.numberOfPlayers > 1, true);
                if (changed == null) return;
                __state = changed;
                Pending.Disable(changed);
                Pending.Note("Arena race alive check");
            }
            catch (Exception ex)
            {
                Core.Log.Warn("arena race alive relax failed: " + ex.GetBaseException().Message);
                Pending.Restore(__state, "arena race alive");
                __state = null;
            }
        }
        [HarmonyFinalizer] private static void Finalizer(List<PlayerAvatar> __state)
            => Pending.Restore(__state, "arena race alive");
    }

    [HarmonyPatch(typeof(ArenaRace), nameof(ArenaRace.AllPlayersDeadCheck))]
    internal static class ArenaRaceAllDeadIgnoresPending
    {
        [HarmonyPrefix]
        private static void Prefix(ArenaRace __instance, bool __runOriginal, out List<PlayerAvatar> __state)
        {
            __state = null;
            try
            {
                if (!__runOriginal || __instance == null || !Core.Net.IsHost ||
                    !Core.JoinTracker.AnyPending || !Pending.OutcomeRelaxers) return;
                if (__instance.crownChasing || __instance.crownExploded || !SemiFunc.RunIsArena()) return;
                GameDirector gd = GameDirector.instance;
                if (gd == null) return;

                // The all-dead check passes false for both flags, unlike the two alive checks.
                List<PlayerAvatar> changed = Pending.AliveFlip(gd.PlayerList, false, false);
                if (changed == null) return;
                __state = changed;
                Pending.Disable(changed);
                Pending.Note("Arena race all-dead check");
            }
            catch (Exception ex)
            {
                Core.Log.Warn("arena race all-dead relax failed: " + ex.GetBaseException().Message);
                Pending.Restore(__state, "arena race all-dead");
                __state = null;
            }
        }
        /// <summary>
        /// This is the same restore as the other patches, labelled for this check's log messages.
        /// </summary>
        [HarmonyFinalizer] private static void Finalizer(List<PlayerAvatar> __state)
            => Pending.Restore(__state, "arena race all-dead");
    }
}
