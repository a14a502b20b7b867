using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

/// <summary>
/// Copies the host's sticky screen message to a late joiner.
/// </summary>
/// <remarks>
/// At most one ScreenMessageRPC per box. Boxes whose value has moved on
/// are sent only after a short delay.
/// </remarks>
internal sealed class ValuableItemBoxMessageStep : ICatchUpStep
{
    private const float ValueDelay = 3f;

    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 769;
    public string Name => "Valuables.BoxMessages";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        // Boxes not overwritten get their message now; the rest share one
        // delay per join.
        float until = Time.realtimeSinceStartup + ValueDelay;
        var boxes = StickyUtil.All<ItemValuableBox>().Where(b => Needed(b, e)).ToList();
        // Boxes that are not overwritten are sent first, with no wait.
        foreach (var box in boxes.Where(b => !Overwritten(b)))
            yield return Send(box, e);

        var later = boxes.Where(Overwritten).ToList();
        while (later.Count > 0 && Time.realtimeSinceStartup < until) yield return null;
        foreach (var box in later) yield return Send(box, e);
    }

    private static Action Send(ItemValuableBox box, JoinEntry e) =>
        () =>
        {
            if (StickyUtil.Live(box) && Needed(box, e))
                Net.Rpc(box, nameof(ItemValuableBox.ScreenMessageRPC), e.Player,
                        (int)box.activeStickyMessage!.Value, 0);
        };

    private static bool Needed(ItemValuableBox box, JoinEntry e)
    {
        if (box == null || box.activeStickyMessage == null) return false;
        var msg = box.activeStickyMessage.Value;
        if (msg != ItemValuableBox.Message.NewRecord && msg != ItemValuableBox.Message.Value) return false;
        // An overwritten box is sent even if the joiner saw its message live; otherwise it is sent
        // only if unseen.
        return Overwritten(box) || !StickyUtil.SeenLive(e, box, ValuableItemSync.BoxMessage);
    }

    // The box has a value again, or is busted or inactive in a surprise.
    private static bool Overwritten(ItemValuableBox box)
    {
        var st = box.currentState;
        return box.CurrentValue > 0f || st == ItemValuableBox.State.BustedCan || st == ItemValuableBox.State.InactiveInSurprise;
    }
}
