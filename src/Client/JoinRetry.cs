/*
 * Intercepts a room join that failed with code 32764 and, when the target room is identified as a
 * late-join host, suppresses the game's failure handling and retries after four seconds, up to
 * three times per room. Static fields count attempts per target room name, OnJoined clears them,
 * and a change of target resets the count. When a retry cannot be sent, the coroutine resets the
 * count and replays the failure into the game's handler with _bypass set, so the prefix lets it
 * through.
 */
using System.Collections;
using HarmonyLib;
using BepInEx.Logging;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// Retries a join that failed with 32764 against the same server a few times.
namespace LateJoin.Client
{
    [HarmonyPatch(typeof(NetworkConnect), "OnJoinRoomFailed")]
    [ClientFix]
    internal static class JoinRetry
    {
        /// <summary>
        /// Retries per target room; a fourth failure gives up and hands over to the game.
        /// </summary>
        const int MaxRetries = 3;
        const float DelaySeconds = 4f;
        /// <summary>
        /// Room name the attempt count belongs to.
        /// </summary>
        static string _target;
        static int _attempts;
        /// <summary>
        /// Set only while the coroutine replays a failure, so the prefix does not intercept it
        /// again.
        /// </summary>
        static bool _bypass;

        internal static void OnJoined()
        {
            if (_attempts > 0)
                Log.Info($"client: joined after {_attempts} retr{(_attempts == 1 ? "y" : "ies")}");
            _attempts = 0;
            _target = null;
        }

        [HarmonyPrefix]
        static bool Prefix(NetworkConnect __instance, short returnCode, string _cause)
        {
            try
            {
                // While bypassed, the replayed failure goes straight to the game's handler.
                if (_bypass || __instance == null) return true;

                if (returnCode != 32764) return true;

                // Already being in a room means the failure is left to the game.
                if (PhotonNetwork.InRoom) return true;

                string target = TargetRoom(__instance);
                if (string.IsNullOrEmpty(target)) return true;

                // Only rooms known to run late join.
                var gm = GameManager.instance;
                // A quick-match target counts only if the server list tagged it, and the prefix
                // steps aside when Compat.FixesPlusOn reports "ServerListJoinRetry" on; a direct
                // join checks the current Steam lobby's data instead.
                bool quickMatch = gm != null && gm.connectRandom;
                if (quickMatch &&
                    Compat.FixesPlusOn("ServerListJoinRetry")) return true;
                if (quickMatch ? !ServerListLateJoinRooms.IsLateJoinHost(target) : !HostRunsLateJoin()) return true;

                // A different room name starts a new count.
                if (target != _target)
                {
                    _target = target;
                    _attempts = 0;
                }

                // Example: three retries already made, so this failure clears the state and lets
                // the game handle it.
                if (_attempts >= MaxRetries)
                {
                    Log.Info($"client: still \"{_cause}\" after {MaxRetries} retries; giving up");
                    _attempts = 0;
                    _target = null;
                    return true;
                }

                _attempts++;
                Log.Info($"client: join failed (\"{_cause}\"); retrying in {DelaySeconds:0}s ({_attempts}/{MaxRetries})");
                // Returning false keeps the game from handling the failure while the retry
                // coroutine waits.
                __instance.StartCoroutine(Retry(__instance, target, returnCode, _cause));
                return false;
            }
            catch (System.Exception ex)
            {
                Log.Debug($"client: join retry failed, using the game's handling: {ex.Message}");
                return true;
            }
        }

        internal static bool HostRunsLateJoin()
        {
            try
            {
                var slm = SteamLobbyManager.instance;
                // True only when the current lobby is valid and has a non-empty value for that
                // data key; any exception counts as false.
                return slm != null && slm.currentLobby.Id.IsValid &&
                       !string.IsNullOrEmpty(slm.currentLobby.GetData("veltafen.justlatejoin"));
            }
            catch { return false; }
        }

        // A quick-match pick is taken from DataDirector rather than NetworkConnect.RoomName.
        static string TargetRoom(NetworkConnect nc)
        {
            var gm = GameManager.instance;
            if (gm != null && gm.connectRandom)
            {
                if (DataDirector.instance == null) return null;
                return DataDirector.instance.networkJoinServerName;
            }
            return nc.RoomName;
        }

        static IEnumerator Retry(NetworkConnect nc, string target, short returnCode, string cause)
        {
            // Realtime, so the delay does not depend on time scale.
            yield return new WaitForSecondsRealtime(DelaySeconds);

            if (nc == null) yield break;

            // Rejoin the same server only from states where the join can be sent.
            bool resent = false;
            try
            {
                var st = PhotonNetwork.NetworkClientState;
                // Resends only when connected and ready, not in a room, at the master server or in
                // a lobby, and still aimed at the same room name.
                if (PhotonNetwork.IsConnectedAndReady && !PhotonNetwork.InRoom &&
                    (st == Photon.Realtime.ClientState.ConnectedToMasterServer || st == Photon.Realtime.ClientState.JoinedLobby) &&
                    TargetRoom(nc) == target)
                {
                    var gm = GameManager.instance;
                    if (gm != null && gm.connectRandom)
                        resent = PhotonNetwork.JoinRoom(target);
                    else
                    {
                        nc.TryJoiningRoom();
                        resent = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Debug($"client: join retry send failed: {ex.Message}");
            }

            if (resent) yield break;

            // Nothing was sent, so the count is cleared and the original failure is replayed into
            // the game's handler; finally clears _bypass even if that handler throws.
            _attempts = 0;
            _target = null;
            _bypass = true;
            try { nc.OnJoinRoomFailed(returnCode, cause); }
            catch (System.Exception ex)
            {
                Log.Warn($"client: join failure handling threw: {ex.GetBaseException().Message}");
            }
            finally { _bypass = false; }
        }
    }
}
