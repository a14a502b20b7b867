/*
 * Re-buffers a remote player's death-head cosmetics and colour RPCs under the host's own head
 * view. Each Harmony postfix asks Accepted whether the call qualifies, then copies it as a
 * buffered RPC to others. Every copy first removes the earlier buffered copy of the same kind, so
 * only the latest stays buffered. Remember files the head view ID under the sender's actor number
 * in Heads, and OwnerLeft uses that map to remove the copies when the actor leaves. A new level
 * only empties the map and removes no buffered RPCs.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

/// <summary>
/// Re-buffers the cosmetics and colour RPCs a player sends for their death
/// head under the host's own view, so late joiners receive them. The copies
/// are dropped when the player leaves or a new level starts.
/// </summary>
internal static class DeathHeadCosmeticsCache
{
    /// <summary>
    /// These names serve both as the RPC to send and as the key for removing buffered copies; the
    /// two colour names count as one slot.
    /// </summary>
    private const string Cosmetics = nameof(PlayerCosmetics.SetupCosmeticsRPC);
    private const string Colors = nameof(PlayerCosmetics.SetupColorsRPC);
    private const string ColorsAll = nameof(PlayerCosmetics.SetupColorsAllRPC);

    /// <summary>
    /// Maps an actor number to the head view IDs that got a buffered copy; the set keeps each view
    /// once however often it is copied.
    /// </summary>
    private static readonly Dictionary<int, HashSet<int>> Heads = new();

    /// <summary>
    /// The static constructor runs once, on first use of the class. From then on each new level
    /// clears the map but calls RemoveHostBuffered for none of its views.
    /// </summary>
    static DeathHeadCosmeticsCache() =>
        JoinTracker.NewLevel += () => Heads.Clear();

    /// <summary>
    /// Returns the head view to copy under, or null. The caller must be host with the option on,
    /// the avatar must not be a menu avatar, and the head must be set up. The sender must be remote
    /// and own the body; a sender of actor 3 on a body owned by actor 5 gives null.
    /// </summary>
    internal static PhotonView Accepted(PlayerCosmetics pc, PhotonMessageInfo info)
    {
        if (!Net.IsHost || Cfg.HeadCosmeticsCache == null || !Cfg.HeadCosmeticsCache.Value || pc == null)
            return null;
        if (pc.playerAvatarVisuals != null && pc.playerAvatarVisuals.isMenuAvatar) return null;

        PlayerDeathHead head = pc.deathHead;
        if (head == null || !head.setup || head.playerAvatar == null) return null;

        PhotonView bodyView = head.playerAvatar.photonView;
        Player sender = info.Sender;
        if (bodyView == null || bodyView.Owner == null || sender == null
            || sender.IsLocal || sender.ActorNumber != bodyView.Owner.ActorNumber)
            return null;

        PhotonView headView = pc.photonView != null ? pc.photonView : pc.GetComponent<PhotonView>();
        // ViewID 0 means no allocated view, and IsMine is needed because the copy goes out under
        // the host's own view.
        if (headView == null || headView.ViewID == 0 || !headView.IsMine) return null;
        return headView;
    }

    /// <summary>
    /// The array is cloned so the buffered copy does not share the caller's array. The view is
    /// remembered only when RpcBufferedOthers returns true.
    /// </summary>
    internal static void CopyCosmetics(PhotonView pv, Player owner, int[] cosmetics, bool forced)
    {
        Net.RemoveHostBuffered(pv.ViewID, Cosmetics);
        if (Net.RpcBufferedOthers(pv, Cosmetics, ((int[])cosmetics.Clone()), forced))
            Remember(owner, pv);
    }

    internal static void CopyColors(PhotonView pv, Player owner, string method, object arg)
    {
        // Both colour kinds are removed, so after the send the buffer holds one colour RPC for the
        // view, whichever arrived last.
        Net.RemoveHostBuffered(pv.ViewID, ColorsAll);
        Net.RemoveHostBuffered(pv.ViewID, Colors);
        if (Net.RpcBufferedOthers(pv, method, new[] { arg }))
            Remember(owner, pv);
    }

    private static void Remember(Player owner, PhotonView pv)
    {
        // The set for an actor is created on that actor's first copy.
        if (!Heads.TryGetValue(owner.ActorNumber, out HashSet<int> views))
            Heads[owner.ActorNumber] = views = new();
        views.Add(pv.ViewID);
    }

    internal static void OwnerLeft(Player owner)
    {
        // Unknown or null actors return early. The map entry is dropped even off host, but
        // buffered copies are removed only as host.
        if (owner == null || !Heads.TryGetValue(owner.ActorNumber, out HashSet<int> views))
            return;
        Heads.Remove(owner.ActorNumber);
        if (!Net.IsHost) return;
        foreach (int view in views)
        {
            Net.RemoveHostBuffered(view, Cosmetics);
            Net.RemoveHostBuffered(view, ColorsAll);
            Net.RemoveHostBuffered(view, Colors);
        }
    }
}

/// <summary>
/// The postfix runs after the game's own handler, and a null array is skipped before Accepted runs.
/// </summary>
[HarmonyPatch(typeof(PlayerCosmetics), nameof(PlayerCosmetics.SetupCosmeticsRPC))]
internal static class DeathHeadCosmeticsCacheCosmetics
{
    /// <summary>
    /// HarmonyWrapSafe catches exceptions thrown by this postfix so they don't reach the patched
    /// RPC.
    /// </summary>
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerCosmetics __instance, int[] _cosmeticEquipped,
                                bool _forced, PhotonMessageInfo _info)
    {
        if (_cosmeticEquipped == null) return;
        PhotonView pv = DeathHeadCosmeticsCache.Accepted(__instance, _info);
        if (pv != null)
            DeathHeadCosmeticsCache.CopyCosmetics(pv, _info.Sender, _cosmeticEquipped, _forced);
    }
}

[HarmonyPatch(typeof(PlayerCosmetics), nameof(PlayerCosmetics.SetupColorsRPC))]
internal static class DeathHeadCosmeticsCacheColors
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerCosmetics __instance, int[] _colors, PhotonMessageInfo _info)
    {
        // The colour array is cloned here because CopyColors takes a plain object argument.
        if (_colors == null) return;
        PhotonView pv = DeathHeadCosmeticsCache.Accepted(__instance, _info);
        if (pv != null)
            DeathHeadCosmeticsCache.CopyColors(pv, _info.Sender,
                nameof(PlayerCosmetics.SetupColorsRPC), ((int[])_colors.Clone()));
    }
}

[HarmonyPatch(typeof(PlayerCosmetics), nameof(PlayerCosmetics.SetupColorsAllRPC))]
internal static class DeathHeadCosmeticsCacheColorsAll
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerCosmetics __instance, int _updatedColor, PhotonMessageInfo _info)
    {
        // This RPC carries a single int, so there is no null check.
        PhotonView pv = DeathHeadCosmeticsCache.Accepted(__instance, _info);
        if (pv != null)
            DeathHeadCosmeticsCache.CopyColors(pv, _info.Sender,
                nameof(PlayerCosmetics.SetupColorsAllRPC), _updatedColor);
    }
}

/// <summary>
/// Forwards the leaving player so that player's buffered head copies are removed.
/// </summary>
[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnPlayerLeftRoom))]
internal static class DeathHeadCosmeticsCacheLeave
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(Player otherPlayer) =>
        DeathHeadCosmeticsCache.OwnerLeft(otherPlayer);
}
