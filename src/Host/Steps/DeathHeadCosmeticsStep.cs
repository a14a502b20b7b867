using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LateJoin.Host.Steps;
using LateJoin.Core;

internal sealed class DeathHeadCosmeticsStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int         Order => 160; // after the death heads' spectate replay
    public string      Name  => "Players.DeathHeadCosmetics";

    // Head cosmetics of other players' heads, written as the avatar's owner.
    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        float until = Time.realtimeSinceStartup + 5f;
        // Avatars the host owns, or with no view or owner, are skipped; Send checks this again at apply time.
        foreach (var a in PlayerLinks.Others(e)) { if (a == null || a.photonView == null || a.photonView.Owner?.IsLocal != false) continue;
            foreach (var step in PlayerLinks.AwaitLendable(a, until)) yield return step;
            yield return () => Send(a, e);
        }
    }

    private static void Send(PlayerAvatar a, JoinEntry e)
    {
        // Owner?.IsLocal != false also returns when the view has no owner.
        if (a == null || a.photonView == null || a.photonView.Owner?.IsLocal != false) return;
        if (PlayerLinks.OwnedBy(a, e.Player) || !PlayerLinks.HeadLinked(a, e)) return;

        var head = a.playerDeathHead;
        var cosmetics = head.playerCosmetics;
        if (cosmetics == null || cosmetics.photonView == null || cosmetics.photonView.ViewID == 0) return;

        // Equipped cosmetics first, then the colors.
        var equipped = cosmetics.cosmeticEquippedRaw;
        // If the equipped send fails, the colours are not sent either.
        if (equipped != null && equipped.Count > 0 &&
            !PlayerLinks.RpcAsOwnerOf(a.photonView, cosmetics.photonView, nameof(PlayerCosmetics.SetupCosmeticsRPC), e.Player, equipped.ToArray(), false))
            return;

        int[] colors = cosmetics.colorsEquipped;
        if (colors == null || colors.Length == 0 || MetaManager.instance == null ||
            MetaManager.instance.colors == null) return;
        // A single out-of-range colour index cancels the whole colour send.
        for (int i = 0; i < colors.Length; i++)
            if (colors[i] < 0 || colors[i] >= MetaManager.instance.colors.Count) return;

        // One color everywhere goes through the single-color RPC.
        if (System.Linq.Enumerable.All(colors, c => c == colors[0]))
        {
            PlayerLinks.RpcAsOwnerOf(a.photonView, cosmetics.photonView, nameof(PlayerCosmetics.SetupColorsAllRPC), e.Player, colors[0]);
            return;
        }
        // The RPC receives a copy of the array, not the live one.
        PlayerLinks.RpcAsOwnerOf(a.photonView, cosmetics.photonView, nameof(PlayerCosmetics.SetupColorsRPC), e.Player, (int[])colors.Clone());
    }
}
