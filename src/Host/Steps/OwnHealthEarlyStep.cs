/*
 * On the host, sends a late joiner its own health and max health from StatsManager, keyed by the
 * avatar's steam id. The joiner's avatar is found through PlayerLinks, and the code waits up to
 * 2.5 seconds of real time for the avatar's steam id to appear. It then yields a single action
 * that sends UpdateHealthRPC to the joiner alone through the avatar's PlayerHealth view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Host.Steps
{
    // Sends the joiner its own health early, since a late join skips PlayerHealth.Fetch.
    internal sealed class OwnHealthEarlyStep : ICatchUpStep
    {
        /// <summary>
        /// Upper bound on the wait for steamID; if the id is still empty after this, the action
        /// below simply returns.
        /// </summary>
        private const float SteamIdWait = 2.5f;

        public CatchUpStage Stage => CatchUpStage.InScene;
        public int Order => 850;
        public string Name => "Players.OwnHealthEarly";

        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost)
            {
                yield break;
            }
            GameDirector gd = GameDirector.instance;
            PlayerAvatar avatar = gd == null ? null : gd.PlayerList.FirstOrDefault(x => PlayerLinks.OwnedBy(x, e.Player));
            if (avatar == null || avatar.playerHealth == null)
            {
                yield break;
            }
            int level = JoinTracker.LevelSerial;
            float until = Time.realtimeSinceStartup + SteamIdWait;
            // Polls by yielding null entries until the id appears, the avatar is destroyed, or the
            // deadline passes.
            while (avatar != null && string.IsNullOrEmpty(avatar.steamID) && Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
            yield return () =>
            {
                PlayerHealth ph = avatar != null ? avatar.playerHealth : null;
                // If healthSet is already true, the joiner's health is known and nothing is sent.
                if (ph == null || ph.photonView == null || ph.healthSet || StatsManager.instance == null)
                {
                    return;
                }
                string steamId = SemiFunc.PlayerGetSteamID(avatar);
                if (string.IsNullOrEmpty(steamId))
                {
                    return;
                }
                // The key includes the PlayerHealth view id, so this is sent once per level per
                // view.
                if (!e.Once($"ownhp-early:{level}:{ph.photonView.ViewID}"))
                {
                    return;
                }
                // Max health is 100 plus the stored bonus; a bonus of 20 gives 120. Stored health
                // of 0 or less becomes 1, and 150 clamps to 120. Arena runs always send full
                // health.
                int max = 100 + StatsManager.instance.GetPlayerMaxHealth(steamId);
                int health = StatsManager.instance.GetPlayerHealth(steamId);
                if (health <= 0)
                {
                    health = 1;
                }
                health = Mathf.Clamp(health, 0, max);
                if (SemiFunc.RunIsArena())
                {
                    health = max;
                }
                if (Net.Rpc(ph.photonView, "UpdateHealthRPC", e.Player, new object[] { health, max, false, false }))
                {
                    Log.Info($"{e.Name}: set their own health to {health}/{max} early (late join skips PlayerHealth.Fetch)");
                }
            };
        }
    }
}
