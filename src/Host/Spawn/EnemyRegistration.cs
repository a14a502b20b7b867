/*
 * Makes avatars that appear after a level's enemies exist known to those enemies. On an avatar's
 * Awake, every spawned enemy gets the new avatar and all listed players added. When an enemy's
 * vision or on-screen component is enabled, it gets every listed player added. All of it runs on
 * the host, or on a client in a room with client fixes on. Each patch class stays unapplied when
 * the compat check reports the "EnemyTrackerFix" option on.
 */
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Spawn
{
    /// <summary>Shared checks for registering avatars with the level's enemies.</summary>
    internal static class EnemyRegistration
    {
        /// <summary>Registers avatars with their level's enemies at all?</summary>
        internal static bool Active => Net.IsHost || (PhotonNetwork.InRoom && Cfg.ClientFixes.Value);

        /// <summary>
        /// True once the level is generated or has spawned its enemy target. With a target of 5 and
        /// 3 spawned it is false, and a null level also gives false.
        /// </summary>
        internal static bool SetupRegistrationDone()
        {
            LevelGenerator level = LevelGenerator.Instance;
            return level != null &&
                (level.Generated || level.EnemiesSpawned >= level.EnemiesSpawnTarget);
        }
    }

    /// <summary>When a new avatar wakes up after the level's enemies have spawned, registers it and every
    /// known player with all spawned enemies.</summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Awake))]
    internal static class AvatarAwakeEnemyRegister
    {
        /// <summary>
        /// Returning false from Prepare makes Harmony skip this patch class entirely.
        /// </summary>
        private static bool Prepare() => !Compat.FixesPlusOn("EnemyTrackerFix");

        [HarmonyWrapSafe]
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            if (!EnemyRegistration.Active || __instance == null || __instance.photonView == null) return;
            if (GameDirector.instance == null || !GameDirector.instance.PlayerList.Contains(__instance)) return;

            EnemyDirector director = EnemyDirector.instance;
            // With no spawned enemies there is nothing to register with, so the rest is skipped.
            if (director == null || director.enemiesSpawned == null || director.enemiesSpawned.Count == 0) return;
            if (!EnemyRegistration.SetupRegistrationDone()) return;

            int viewID = __instance.photonView.ViewID;
            var players = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
            int touched = 0;
            foreach (EnemyParent parent in director.enemiesSpawned)
            {
                if (!parent || !parent.Enemy) continue;
                // Each enemy has its own try, so one enemy throwing does not stop the others. The
                // touched count includes only enemies that took every add.
                try
                {
                    parent.Enemy.PlayerAdded(viewID);
                    // Also register every known player
                    if (players != null)
                    {
                        foreach (PlayerAvatar pa in players)
                        {
                            // View id 0 is skipped, since it marks an unassigned view.
                            if (pa && pa.photonView && pa.photonView.ViewID != 0)
                                parent.Enemy.PlayerAdded(pa.photonView.ViewID);
                        }
                    }
                    touched++;
                }
                catch (System.Exception e)
                {
                    Log.Debug("enemy " + parent.name + " PlayerAdded failed: " + e.Message);
                }
            }

            if (touched > 0) Log.Debug("registered avatar " + viewID + " with " + touched + " enemies");
        }
    }

    /// <summary>Registers every current player with an enemy's vision when it is enabled.</summary>
    [HarmonyPatch(typeof(EnemyVision), nameof(EnemyVision.OnEnable))]
    internal static class EnemyVisionEnableRegister
    {
        private static bool Prepare() => !Compat.FixesPlusOn("EnemyTrackerFix");

        [HarmonyPrefix]
        private static void Prefix(EnemyVision __instance)
        {
            try
            {
                if (!EnemyRegistration.Active || __instance == null || GameDirector.instance == null) return;
                // A null or empty VisionsTriggered list ends the prefix without adding anyone.
                // Because this is a prefix, the adds happen before OnEnable's own body runs.
                if (__instance.VisionsTriggered == null || __instance.VisionsTriggered.Count == 0) return;
                foreach (PlayerAvatar av in GameDirector.instance.PlayerList)
                    if (av && av.photonView) __instance.PlayerAdded(av.photonView.ViewID);
            }
            catch (System.Exception e)
            {
                Log.Debug("EnemyVision.OnEnable register: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Same registration as the vision prefix, keyed on the OnScreenPlayer list instead.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOnScreen), nameof(EnemyOnScreen.OnEnable))]
    internal static class EnemyOnScreenEnableRegister
    {
        private static bool Prepare() => !Compat.FixesPlusOn("EnemyTrackerFix");

        [HarmonyPrefix]
        private static void Prefix(EnemyOnScreen __instance)
        {
            try
            {
                if (!EnemyRegistration.Active || __instance == null || GameDirector.instance == null) return;
                if (__instance.OnScreenPlayer == null || __instance.OnScreenPlayer.Count == 0) return;
                foreach (PlayerAvatar av in GameDirector.instance.PlayerList)
                    if (av && av.photonView) __instance.PlayerAdded(av.photonView.ViewID);
            }
            catch (System.Exception e)
            {
                Log.Debug("EnemyOnScreen.OnEnable register: " + e.Message);
            }
        }
    }
}
