/*
 * Detects the host leaving a scene while a run restarts, and acts on avatars and spawning around
 * that moment. Leaving is true while RunManager is restarting and either the active scene is
 * Reload or the level generator has already generated. While leaving, the PlayerAvatar.Awake
 * postfix removes a remote avatar's instantiation and view from the Photon room cache at once and
 * again two seconds later. In the same state, the PlayerSpawn prefix cancels spawning. When not
 * leaving, that postfix instead kicks the owner of an unregistered avatar if a listed avatar with
 * another view id already belongs to them.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LateJoin.Host.Cache
{
    /// <summary>True while the run is restarting and the host is leaving the current scene.</summary>
    internal static class StaleScene
    {
        internal static bool Leaving()
        {
            var run = RunManager.instance;
            if (run == null || !run.restarting) return false;
            // A null scene name is compared as an empty string.
            if ((SceneManager.GetActiveScene().name ?? "") == "Reload") return true;
            var gen = LevelGenerator.Instance;
            return gen != null && gen.Generated;
        }
    }

    /// <summary>
    /// A remote player's avatar arriving while the host is leaving the scene is removed from the
    /// room cache; outside that, a second avatar of the same owner gets that player kicked.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Awake))]
    internal static class StaleAvatarCacheClean
    {
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void Postfix(PlayerAvatar __instance)
        {
            if (!Net.IsHost || __instance == null) return;
            // Both paths ignore avatars owned by the local player.
            if (!StaleScene.Leaving()) { Duplicate(__instance); return; }
            var pv = __instance.photonView;
            // Only remote, runtime-instantiated views with a positive instantiation id are
            // cleaned; scene views are left alone.
            if (pv == null || pv.Owner == null || pv.Owner.IsLocal
                || !pv.isRuntimeInstantiated || pv.InstantiationId <= 0) return;
            Log.Info(pv.Owner.NickName + "'s avatar arrived in a scene the host is leaving;"
                     + " removing it from the room cache");
            // The ids are copied out so the delayed clean does not read the avatar again.
            var inst = pv.InstantiationId;
            var view = pv.ViewID;
            Clean(inst, view);
            // The repeat waits two real-time seconds, unaffected by time scale, and runs only if
            // this client is still host.
            Plugin.Instance.StartCoroutine(CleanLater(inst, view));
        }

        private static void Duplicate(PlayerAvatar fresh)
        {
            var gd = GameDirector.instance;
            var freshPv = fresh.GetComponent<PhotonView>();
            if (gd == null || gd.PlayerList == null || freshPv == null
                || freshPv.Owner == null || freshPv.Owner.IsLocal) return;
            // An avatar already in PlayerList is treated as the registered one, so only
            // unregistered arrivals are checked.
            if (gd.PlayerList.Contains(fresh)) return;

            foreach (var other in gd.PlayerList)
            {
                var otherPv = other != null ? other.GetComponent<PhotonView>() : null;
                // A match needs the same owner and a different view id. The first match kicks the
                // owner and ends the loop.
                if (otherPv == null || otherPv.Owner != freshPv.Owner || otherPv.ViewID == freshPv.ViewID) continue;
                Net.Kick(freshPv.Owner, "their avatar from the previous level arrived after the"
                         + " level change and replaced the real one; a rejoin starts clean");
                return;
            }
        }

        private static System.Collections.IEnumerator CleanLater(int inst, int view)
        {
            yield return new WaitForSecondsRealtime(2f);
            if (Net.IsHost) Clean(inst, view);
        }

        private static void Clean(int inst, int view)
        {
            try
            {
                // Both events use RemoveFromRoomCache; the first is keyed by instantiation id, the
                // second by view id.
                var options = new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache };
                PhotonNetwork.NetworkingClient.OpRaiseEvent(202,
                    new Hashtable { { (byte)7, inst } }, options, SendOptions.SendReliable);
                PhotonNetwork.NetworkingClient.OpRaiseEvent(200,
                    new Hashtable { { (byte)0, view } }, options, SendOptions.SendReliable);
            }
            catch (System.Exception e)
            {
                Log.Warn("stale avatar cache clean failed: " + e.GetBaseException().Message);
            }
        }
    }

    /// <summary>Skips PlayerSpawn on the host while it is leaving the scene.</summary>
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn))]
    internal static class StaleScenePlayerSpawnSkip
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(bool __runOriginal)
        {
            // If an earlier prefix already cancelled PlayerSpawn, it stays cancelled.
            if (!__runOriginal) return false;
            try
            {
                if (Net.IsHost && StaleScene.Leaving())
                {
                    Log.Debug("PlayerSpawn skipped: the host is leaving this scene");
                    return false;
                }
            }
            catch (System.Exception e) { Log.Debug("stale PlayerSpawn check: " + e.Message); }
            // If the check throws, PlayerSpawn runs as normal.
            return true;
        }
    }
}
