using System;
using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using LateJoin.Host.Barriers;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace LateJoin.Host.Steps
{
    /// <summary>
    /// A late joiner's own health and max health. Once the joiner's steamID is known (or the
    /// wait runs out), a health that was never set, or a max health below what the host's stats
    /// give, is set to the host's values and sent to the other players. Host only.
    /// </summary>
    internal sealed class JoinerHealthStep : ICatchUpStep
    {
        public CatchUpStage Stage { get { return CatchUpStage.Generated; } }
        public int Order { get { return 90; } }
        public string Name { get { return "Players.OwnHealth"; } }
        private const float SteamIdWait = 10f;

        public IEnumerable<Action> Build(JoinEntry e)
        {
            if (!Net.IsHost) yield break;
            var gd = GameDirector.instance;
            var pa = gd == null ? null : gd.PlayerList.FirstOrDefault(delegate(PlayerAvatar x) { return PlayerLinks.OwnedBy(x, e.Player); });
            if (pa == null || pa.playerHealth == null) yield break;

            var level = JoinTracker.LevelSerial;
            var start = Time.realtimeSinceStartup;
            // Waits up to 10 real-time seconds, one frame per yield, for the steamID. With no
            // steamID after that, the action still runs and returns without changes.
            while (pa != null && string.IsNullOrEmpty(pa.steamID) && Time.realtimeSinceStartup - start < SteamIdWait)
                yield return null;

            yield return new Action(delegate
            {
                var health = pa != null ? pa.playerHealth : null;
                if (health == null || health.photonView == null || StatsManager.instance == null) return;
                var id = SemiFunc.PlayerGetSteamID(pa);
                if (string.IsNullOrEmpty(id)) return;
                // For example, an extra 20 from the stats gives a max of 120.
                var max = 100 + StatsManager.instance.GetPlayerMaxHealth(id);
                // Either never set or set with a max that missed the player's upgrades.
                var stale = health.healthSet && health.health > 0 && health.maxHealth < max;
                if (health.healthSet && !stale) return;
                // Applied once per level and health view, so a rebuilt step does not send it
                // again.
                if (!e.Once("ownhp:" + level + ":" + health.photonView.ViewID)) return;

                // A stale health keeps the current value. An unset one takes the stored value.
                // Zero or below becomes 1, the result is clamped to max, and arenas always get
                // full health.
                var hp = stale ? health.health : StatsManager.instance.GetPlayerHealth(id);
                if (hp <= 0) hp = 1;
                hp = Mathf.Clamp(hp, 0, max);
                if (SemiFunc.RunIsArena()) hp = max;
                // The host's own replica first.
                health.maxHealth = max;
                health.health = hp;
                health.healthSet = true;
                StatsManager.instance.SetPlayerHealth(id, hp, false);
                var sent = 0;
                foreach (var target in PhotonNetwork.PlayerListOthers)
                {
                    var tj = JoinTracker.Get(target);
                    // Other joiners below Generated are skipped. This joiner and untracked
                    // players always receive it.
                    if (tj != null && tj != e && tj.Phase < JoinPhase.Generated) continue;
                    if (Net.Rpc(health.photonView, "UpdateHealthRPC", target, hp, max, false, false)) sent++;
                }
                Log.Info(stale
                    ? e.Name + ": their max health missed upgrades; set " + hp + "/" + max + " for " + sent + " players"
                    : e.Name + ": their health was never reported (late join skips PlayerHealth.Fetch);"
                      + " set " + hp + "/" + max + " for " + sent + " players");
            });
        }
    }
}
