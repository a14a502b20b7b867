using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.Unity;
using LateJoin.Core;

namespace LateJoin.Client;

/// <summary>
/// The host sends the view ids of the players who died before this client joined. Their voices are moved to the
/// dead channel with the game's own PlayerVoiceChat.ToggleMixer, and the moved avatars are remembered so that a
/// voice linked later gets the same treatment and a revive moves it back.
/// </summary>
internal static class DeadVoices
{
    /// <summary>
    /// Holds Unity objects. Destroyed avatars compare equal to null and are dropped on the next
    /// message.
    /// </summary>
    private static readonly HashSet<PlayerAvatar> Moved = new HashSet<PlayerAvatar>();

    internal static void Init()
    {
        ModChannel.Register(ModChannel.Kind.DeadVoices, OnDeadVoices);
    }

    internal static bool IsMoved(PlayerAvatar a) => a != null && Moved.Contains(a);

    private static void OnDeadVoices(object payload)
    {
        if (!ClientState.MaybeLate || PhotonNetwork.IsMasterClient || !(payload is int[] ids)) return;
        // Drop avatars that have been destroyed since the last message
        Moved.RemoveWhere(x => x == null);

        foreach (int id in ids)
        {
            PhotonView pv = PhotonView.Find(id);
            PlayerAvatar a = pv != null ? pv.GetComponent<PlayerAvatar>() : null;
            // Avatars the game already marks dead or disabled, and the local player, are neither
            // moved nor remembered.
            if (a == null || a.isLocal || a.deadSet || a.isDisabled) continue;
            // Remembered before Apply, so a voice that is not yet fetched is moved later by
            // DeadVoicesLateLink.
            Moved.Add(a);
            Apply(a);
            Log.Info($"client: {a.playerName} died before we joined; moved their voice to the dead");
        }
    }

    internal static void Apply(PlayerAvatar a)
    {
        if (a == null || !a.voiceChatFetched || a.voiceChat == null) return;
        a.voiceChat.ToggleMixer(true, false);
    }

    internal static void Release(PlayerAvatar a)
    {
        // Avatars that were never moved are ignored, so other revives change nothing.
        if (a == null || !Moved.Remove(a)) return;
        if (a.voiceChatFetched && a.voiceChat != null)
            a.voiceChat.ToggleMixer(false, false);   // voice back onto the living channel
        Log.Info($"client: {a.playerName} was revived; their voice is back with the living");
    }
}

/// <summary>Voice that links after the host's list arrived.</summary>
[ClientFix]
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.VoiceChatFetch))]
internal static class DeadVoicesLateLink
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerAvatar __instance)
    {
        // Only avatars remembered by DeadVoices are moved when their voice links.
        if (DeadVoices.IsMoved(__instance)) DeadVoices.Apply(__instance);
    }
}

/// <summary>
/// A remote player's voice chat that starts in the lobby mixer during a multiplayer level, before the outro, is
/// moved to the living channel when its avatar is alive, already linked to this voice chat, not moved to the dead
/// by DeadVoices and not a spectated death head.
/// </summary>
[ClientFix]
[HarmonyPatch(typeof(PlayerVoiceChat), nameof(PlayerVoiceChat.Start))]
internal static class VoiceLinkedBeforeStart
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerVoiceChat __instance)
    {
        if (__instance == null || __instance.photonView == null || __instance.photonView.IsMine) return;
        // Only voices that start in the lobby mixer are changed.
        if (!__instance.inLobbyMixer) return;
        if (!SemiFunc.IsMultiplayer() || SemiFunc.MenuLevel()) return;
        GameDirector gd = GameDirector.instance;
        // Relies on the order of gameState: from Outro on, the mixer is left alone.
        if (gd != null && gd.currentState >= GameDirector.gameState.Outro) return;
        PlayerAvatar a = __instance.playerAvatar;
        // The voice must be the one this avatar has already linked.
        if (a == null || !a.voiceChatFetched || a.voiceChat != __instance) return;
        // Players moved to the dead channel by DeadVoices stay there.
        if (a.deadSet || a.isDisabled || DeadVoices.IsMoved(a)) return;
        if (a.playerDeathHead != null && a.playerDeathHead.spectated) return;
        __instance.ToggleMixer(false, false);
        Log.Info($"client: {a.playerName}'s voice was linked before it started; moved it back to the living");
    }
}

/// <summary>A revived player's voice goes back to the living.</summary>
[ClientFix]
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
internal static class DeadVoicesRevive
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerAvatar __instance) => DeadVoices.Release(__instance);
}
