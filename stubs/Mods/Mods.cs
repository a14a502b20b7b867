// Stand-ins for the other plug-ins that src/ looks up by GUID or type name: Fixes+ (its [Fixes]
// config), SharedUpgradesPlus (its late-join upgrade share), SharePermissions (who can join) and
// RepoAdminMenu (its force-tumble check). The example or a test registers them in
// Chainloader.PluginInfos as BepInEx would.
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace FixesPlus
{
    [BepInPlugin("ricketywrecked.repo.fixesplus", "Fixes+", "1.0.0")]
    public class FixesPlusPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            foreach (var key in new[] { "EnemyTrackerFix", "ExtractionSoftlockFix", "LevelTeardownErrorGuards", "ServerListJoinRetry" })
                Config.Bind("Fixes", key, false);
        }
    }
}

namespace SharePermissions.Core
{
    public enum WhoCanJoin { Everyone, FriendsOnly, InvitesOnly, Nobody }

    [BepInPlugin("RED.SharePermissions", "SharePermissions", "1.0.0")]
    public class ModConfig : BaseUnityPlugin
    {
        public static ConfigEntry<WhoCanJoin> WhoCanJoin;
        void Awake() => WhoCanJoin = Config.Bind("General", "WhoCanJoin", SharePermissions.Core.WhoCanJoin.Everyone);
    }
}

namespace RepoAdminMenu
{
    [BepInPlugin("proferabg.REPO.RepoAdminMenu", "RepoAdminMenu", "1.0.0")]
    public class RepoAdminMenuPlugin : BaseUnityPlugin { }

    public static class Settings
    {
        /// <summary>Players the admin set to tumble, by Steam id.</summary>
        public static readonly Dictionary<string, bool> forceTumble = new Dictionary<string, bool>();
        public static bool isForceTumble(PlayerAvatar player) => forceTumble.TryGetValue(player.steamID, out var on) && on;
    }
}

namespace SharedUpgradesPlus
{
    [BepInPlugin("Vippy.SharedUpgradesPlus", "SharedUpgradesPlus", "1.0.0")]
    public class SharedUpgradesPlusPlugin : BaseUnityPlugin
    {
        void Awake() => gameObject.AddComponent<Services.NetworkCallbackService>();
    }
}

namespace SharedUpgradesPlus.Services
{
    /// <summary>Players waiting for their share, by actor number.</summary>
    public class LateJoinQueue
    {
        public readonly HashSet<int> Waiting = new HashSet<int>();
        public void Joined(int actor) => Waiting.Add(actor);
    }

    /// <summary>On the host, gives a player who joins the team's best upgrade levels once their avatar exists.</summary>
    public class NetworkCallbackService : MonoBehaviourPunCallbacks
    {
        public static NetworkCallbackService Instance { get; private set; }
        private LateJoinQueue _queue = new LateJoinQueue();
        /// <summary>Steam ids that received their share, in order.</summary>
        public readonly List<string> Shared = new List<string>();

        void Awake() => Instance = this;

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (PhotonNetwork.IsMasterClient) _queue.Joined(newPlayer.ActorNumber);
        }

        void Update()
        {
            if (!PhotonNetwork.IsMasterClient || _queue.Waiting.Count == 0) return;
            foreach (var a in SemiFunc.PlayerGetList())
            {
                if (a == null || a.photonView == null || a.photonView.Owner == null || string.IsNullOrEmpty(a.steamID)) continue;
                if (!_queue.Waiting.Remove(a.photonView.Owner.ActorNumber)) continue;
                StartCoroutine(LateSyncPlayer(a, a.steamID, SnapshotService.SnapshotTeamMaxLevels(a.steamID), true));
            }
        }

        public IEnumerator LateSyncPlayer(PlayerAvatar avatar, string steamID, Dictionary<string, int> teamSnapshot, bool announce)
        {
            yield return null;
            var sm = StatsManager.instance;
            if (sm != null)
                foreach (var kv in teamSnapshot)
                    if (sm.dictionaryOfDictionaries.TryGetValue(kv.Key, out var d)) d[steamID] = kv.Value;
            Shared.Add(steamID);
        }
    }

    public static class SnapshotService
    {
        /// <summary>Each upgrade's highest level among the other players.</summary>
        public static Dictionary<string, int> SnapshotTeamMaxLevels(string steamID)
        {
            var best = new Dictionary<string, int>();
            var sm = StatsManager.instance;
            if (sm == null) return best;
            foreach (var d in sm.dictionaryOfDictionaries)
            {
                if (!d.Key.StartsWith("playerUpgrade")) continue;
                foreach (var kv in d.Value)
                    if (kv.Key != steamID && (!best.TryGetValue(d.Key, out var v) || kv.Value > v)) best[d.Key] = kv.Value;
            }
            return best;
        }
    }
}
