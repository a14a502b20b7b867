/*
 * Restates each revive item's chosen target to a joiner, outside the shop, by replaying
 * UpdatePlayerTargetRPC. The target must be a disabled avatar with a network view. It must also
 * not be owned by the joiner, not be still joining, and have its death head linked.
 */
using System.Collections.Generic;
using LateJoin.Core;
using Photon.Pun;

namespace LateJoin.Host.Steps;

/// <summary>Revive items aimed at a downed player (ItemReviveItem.UpdatePlayerTargetRPC, sent on change); a joiner otherwise sees the item without its target.</summary>
internal sealed class ReviveTargetStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 175;
    public string Name => "Players.ReviveTarget";

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost || SemiFunc.RunIsShop()) yield break;
        foreach (ItemReviveItem item in WorldSync.All<ItemReviveItem>()) yield return () => Send(item, e);
    }

    private static void Send(ItemReviveItem item, JoinEntry e)
    {
        if (item == null || !item.hasTarget) return;
        PlayerAvatar a = item.playerTarget;
        // Only disabled avatars are sent, so an item aimed at a player who is up again is left
        // out.
        if (a == null || !a.isDisabled || a.photonView == null || a.photonView.ViewID == 0) return;
        if (PlayerLinks.OwnedBy(a, e.Player) || JoinTracker.IsPending(a) || !PlayerLinks.HeadLinked(a, e)) return;
        Net.Rpc(item, "UpdatePlayerTargetRPC", e.Player, a.photonView.ViewID);
    }
}
