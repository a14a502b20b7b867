/*
 * Intercepts the client's responses to a blank-name room create on the master server. When
 * JoinDiagnostics flags the offered game server address, it resends the same create request
 * instead of following the offer. Returning false from the Harmony prefix drops the original
 * response, and the response to the resent request comes back through the same prefix. A static
 * counter limits the resends to MaxRerolls per series. A new series begins after a quiet gap of
 * SeriesSeconds, an accepted server or a give-up.
 */
using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Host.Gate
{
    /// <summary>
    /// When Photon answers the first blank-name room create on the master server with a game
    /// server the diagnostics want avoided, the create is sent again, up to
    /// <see cref="MaxRerolls"/> times per series; after that the lobby is created where offered.
    /// </summary>
    [LatePatch]
    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OnOperationResponse))]
    internal static class ServerReroll
    {
        /// <summary>
        /// The operation code compared against, and the response parameter key read as the offered
        /// address.
        /// </summary>
        private const byte OpCreateGame = 227;
        private const byte KeyAddress = 230; // Address

        private const int MaxRerolls = 5;
        /// <summary>
        /// If more time than this has passed since the last resend, the counter starts again at
        /// zero.
        /// </summary>
        private const float SeriesSeconds = 30f;
        private static int _rerolls;
        private static float _lastAt = -100f;

        [HarmonyPrefix]
        private static bool Prefix(LoadBalancingClient __instance, OperationResponse operationResponse,
            EnterRoomParams ___enterRoomParamsCache, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            try
            {
                // Only successful create responses are examined; every other response runs
                // unchanged.
                if (operationResponse == null || operationResponse.OperationCode != OpCreateGame
                    || operationResponse.ReturnCode != 0) return true;
                // Only the client's own connection, and only on the master server.
                if (!ReferenceEquals(__instance, PhotonNetwork.NetworkingClient)
                    || __instance.Server != ServerConnection.MasterServer) return true;

                float now = Time.realtimeSinceStartup;
                // Example: last resend at 100 s and a response at 131 s; the counter resets before
                // it is checked.
                if (now - _lastAt > SeriesSeconds) _rerolls = 0;

                EnterRoomParams enterRoomParams = ___enterRoomParamsCache;
                string lobbyServer = operationResponse[KeyAddress] as string;
                // A room name in the cached parameters, or no address in the response, means this
                // is not a blank-name create, so the response goes through.
                if (enterRoomParams == null || !string.IsNullOrEmpty(enterRoomParams.RoomName)
                    || string.IsNullOrEmpty(lobbyServer)) return true; // not the initial blank room create

                string why;
                if (!JoinDiagnostics.ServerAvoided(lobbyServer, out why))
                {
                    if (_rerolls > 0)
                        Log.Info($"lobby server: got {lobbyServer} after asking {_rerolls} more time(s)");
                    _rerolls = 0;
                    return true;
                }

                if (_rerolls >= MaxRerolls)
                {
                    Log.Warn($"lobby server: Photon offered {lobbyServer} again after {_rerolls} tries ({why}); creating the lobby there");
                    _rerolls = 0;
                    return true;
                }

                ClientState previous = __instance.State;
                // OpCreateRoom is sent from the master-server state; the previous state is
                // restored if the send is refused.
                __instance.State = ClientState.ConnectedToMasterServer;
                if (!__instance.OpCreateRoom(enterRoomParams))
                {
                    __instance.State = previous;
                    Log.Warn($"lobby server: Photon offered {lobbyServer} ({why}), but asking again failed; creating the lobby there");
                    return true;
                }

                _rerolls++;
                _lastAt = now;
                Log.Info($"lobby server: Photon offered {lobbyServer} ({why}); asked for another one ({_rerolls}/{MaxRerolls})");
                // Dropping this response keeps the client off the offered server until the next
                // answer arrives.
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn($"lobby server check failed: {ex.GetBaseException().Message}");
                return true;
            }
        }
    }
}
