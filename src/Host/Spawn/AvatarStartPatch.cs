using System.Collections;
using System.Linq;
using HarmonyLib;
using LateJoin.Core;
using LateJoin.Host.Steps;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Spawn
{
    /// <summary>Host: when a remote player's avatar starts in a level, releases the loading screen for other
    /// pending joiners, spawns the avatar if it arrived during generation, and checks that it spawned.</summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Start))]
    internal static class AvatarStartPatch
    {
        [HarmonyWrapSafe]
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance)
        {
            // Host only. The host's own avatar is skipped.
            if (!Net.IsHost || __instance == null || __instance.photonView == null) return;
            Player owner = __instance.photonView.Owner;
            if (owner == null || owner.IsLocal) return;
            if (GameDirector.instance == null || !GameDirector.instance.PlayerList.Contains(__instance)) return;
            LevelGenerator? level = LevelGenerator.Instance;
            if (level == null || SemiFunc.MenuLevel()) return;

            Level started = level.Level;
            if (started != null && (SemiFunc.RunIsLevel(started) || SemiFunc.IsLevelShop(started) || SemiFunc.IsLevelArena(started)))
            {
                // Releasing other joiners applies only in run levels, the shop and the arena, and
                // only while some joiner is pending.
                if (JoinTracker.AnyPending) __instance.StartCoroutine(ReleaseForOtherJoiners(__instance, owner.ActorNumber));
            }

            // Before player spawn has run and before generation, this patch leaves the avatar to
            // the level's own spawn.
            if (!(level.Generated || SpawnState.PlayerSpawnRan(level))) return;
            // An avatar that arrived after the spawn ran but before generation finished
            if (!level.Generated && (!__instance.spawned || !__instance.playerDeathHead ||
                !__instance.tumble))
            {
                Log.Info(owner.NickName + "'s avatar arrived during generation; spawning it");
                level.PlayerSpawn();
            }
            __instance.StartCoroutine(CheckSpawned(__instance, level));
        }

        /// <summary>Waits until the host no longer waits on this avatar (capped by the configured timeout), then
        /// sends the loading-animation-completed RPC for it once to every other joiner of the current level.</summary>
        private static IEnumerator ReleaseForOtherJoiners(PlayerAvatar av, int ownerActor)
        {
            yield return null;
            // A negative timeout counts as zero. If the host still waits when the time is up,
            // nothing is sent.
            float until = Time.realtimeSinceStartup + Mathf.Max(0, Cfg.GeneratedTimeout.Value);
            while (true)
            {
                bool gated;
                try
                {
                    gated = Net.IsHost && LoadingReleaseStep.WaitForHostFlag(av, null);
                }
                catch (System.Exception e)
                {
                    Log.Warn("loading release for other joiners failed: " + e.Message);
                    yield break;
                }
                if (!gated) break;
                if (Time.realtimeSinceStartup >= until) yield break;
                yield return null;
            }
            try
            {
                PhotonView? pv = av != null ? av.photonView : null;
                if (!Net.IsHost || pv == null || pv.ViewID == 0) yield break;
                int serial = JoinTracker.LevelSerial;
                // Iterates over a copy, so the entry list can change while RPCs are sent.
                foreach (JoinEntry entry in JoinTracker.Entries.ToList())
                {
                    // Skips the avatar's own owner and joiners still Entered. The Once key holds the
                    // level serial and view id, so each joiner gets this RPC once per avatar per
                    // level.
                    if (entry.Actor == ownerActor || entry.Phase < JoinPhase.InScene) continue;
                    if (entry.LevelSerial != serial || !entry.Once("loading-done:" + serial + ":" + pv.ViewID)) continue;
                    Net.RpcAsOwner(pv, "LoadingLevelAnimationCompletedRPC", entry.Player);
                }
                yield break;
            }
            catch (System.Exception e)
            {
                Log.Warn("loading release for other joiners failed: " + e.Message);
            }
        }

        /// <summary>Checks a joiner's avatar shortly after it started; if it is still not spawned, repeats the
        /// level's player spawn once and checks again a second later.</summary>
        private static IEnumerator CheckSpawned(PlayerAvatar av, LevelGenerator lg)
        {
            // Ten frames plus half a second of real time pass before the first check.
            for (int i = 0; i < 10; i++) yield return null;
            yield return new WaitForSecondsRealtime(0.5f);

            // At most two checks. Player spawn is repeated only after the first failed check, and
            // only when no spawn is running and the level has generated or already ran its spawn.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool ok;
                try
                {
                    // Stops when the level generator was replaced, for example after a level
                    // change.
                    if (!Net.IsHost || av == null || lg == null || LevelGenerator.Instance != lg) yield break;
                    ok = av.spawned && av.playerDeathHead && av.tumble;
                    string name = av.photonView != null && av.photonView.Owner != null
                        ? av.photonView.Owner.NickName : av.name;
                    if (!ok)
                    {
                        Log.Warn(name + ": spawned=" + av.spawned + " deathHead=" + (bool)av.playerDeathHead +
                            " tumble=" + (bool)av.tumble + " after joining");
                        if (attempt == 0 && SpawnState.InPlayerSpawn == 0 &&
                            (lg.Generated || SpawnState.PlayerSpawnRan(lg)) && !SemiFunc.MenuLevel()) lg.PlayerSpawn();
                    }
                }
                catch (System.Exception e)
                {
                    Log.Warn("spawn check failed: " + e.Message);
                    yield break;
                }
                if (ok) yield break;
                yield return new WaitForSecondsRealtime(1f);
            }
        }
    }
}
