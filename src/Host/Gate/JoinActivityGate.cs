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
    /// Boot: bring the host join gate MonoBehaviour up with the run manager.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), "Awake")]
    internal static class GateBootstrap
    {
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void Postfix()
        {
            // HarmonyWrapSafe keeps a failure here from breaking RunManager.Awake.
            GateController.Ensure();
        }
    }

    /// <summary>
    /// Close the host window at the scene boundary. ChangeLevel does not leave the Photon room,
    /// so the window decision is made again from the new scene.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    internal static class GateCloseOnChangeLevel
    {
        [HarmonyPrefix]
        private static void Prefix(bool __runOriginal)
        {
            // Skipped when another prefix vetoed this change.
            if (!__runOriginal) return;
            try
            {
                // Makes sure the component exists, so the gate ticks in the new scene even if the
                // Awake postfix found no plugin instance.
                GateController.Ensure();
                GateController.OnChangeLevel();
            }
            catch (Exception e) { Log.Warn("gate close at ChangeLevel failed: " + e.GetBaseException().Message); }
        }
    }
}
