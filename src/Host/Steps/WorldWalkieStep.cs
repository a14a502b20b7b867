using System.Collections.Generic;
using System.Linq;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

/// <summary>
/// Walkie-talkie pairs. Links recorded from a box are replayed through that
/// box while both talkies are still paired with each other. Talkies the host
/// sees paired that no recorded link covers are linked through the first
/// live box, with a material index past the end of its list.
/// </summary>
internal sealed class WorldWalkieStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 620;
    public string Name => "World.Walkies";

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        var sent = new HashSet<int>();
        foreach (var link in WorldWalkieLinks.Links.ToArray())
        {
            // A link whose first talkie was already sent is skipped, so each talkie is linked
            // once.
            if (link.Box == null || sent.Contains(link.A)) continue;
            var pvA = PhotonView.Find(link.A);
            var pvB = PhotonView.Find(link.B);
            var wa = pvA != null ? pvA.GetComponent<ItemWalkieTalkie>() : null;
            var wb = pvB != null ? pvB.GetComponent<ItemWalkieTalkie>() : null;
            // Only a pair that still points from A to B is replayed.
            if (wa == null || wb == null || wa.otherWalkie != wb) continue;
            sent.Add(link.A);
            sent.Add(link.B);
            yield return () => Net.Rpc(link.Box, "LinkWalkiesRPC", e.Player, link.A, link.B, link.Mat);
        }

        ItemWalkieBox anyBox = null;
        foreach (var w in WorldSync.All<ItemWalkieTalkie>())
        {
            if (w == null || w.otherWalkie == null) continue;
            var pva = w.GetComponent<PhotonView>();
            var pvb = w.otherWalkie.GetComponent<PhotonView>();
            // Either end already sent means the pair is covered; without this check each pair
            // would go out twice, once from each talkie.
            if (pva == null || pvb == null || sent.Contains(pva.ViewID) || sent.Contains(pvb.ViewID)) continue;
            if (anyBox == null) foreach (var b in WorldSync.All<ItemWalkieBox>()) { if (b != null) { anyBox = b; break; } }
            // With no live box, no fallback link can be sent, so the remaining pairs are dropped.
            if (anyBox == null) yield break;
            sent.Add(pva.ViewID);
            sent.Add(pvb.ViewID);
            int ida = pva.ViewID, idb = pvb.ViewID;
            // One past the last material: a box with 4 materials gives index 4; with no list it is
            // 0.
            int noMat = anyBox.walkieMaterials != null ? anyBox.walkieMaterials.Length : 0;
            var bx = anyBox;
            yield return () => Net.Rpc(bx, "LinkWalkiesRPC", e.Player, ida, idb, noMat);
        }
    }
}
