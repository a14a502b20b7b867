/*
 * Two host-only steps replay valuables to a joiner in the generated stage. The value step carries
 * the lower Order, 201, and the discovery step 202. The value step sends every valuable whose
 * dollar value is set. The discovery step sends discovery only for valuables the joiner did not
 * already see discovered live.
 */
using System.Collections.Generic;
using LateJoin.Core;

namespace LateJoin.Host.Steps;

internal sealed class WorldValuableValueStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 201;
    public string Name => "World.ValuableValues";

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        foreach (var v in WorldSync.All<ValuableObject>())
        {
            // A valuable whose value was never set is skipped. The current value is read when the
            // action runs, not when the list is built.
            if (v == null || !v.dollarValueSet) continue;
            yield return () => Net.Rpc(v, "DollarValueSetRPC", e.Player, v.dollarValueCurrent);
        }
    }
}

internal sealed class WorldValuableDiscoverStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 202;
    public string Name => "World.ValuableDiscover";

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        foreach (var v in WorldSync.All<ValuableObject>())
        {
            if (v == null || !v.discovered) continue;
            // A discovery already seen live under the "discover" key is not replayed.
            if (WorldSync.SeenLive(e, v, "discover")) continue;
            yield return () => Net.Rpc(v, "DiscoverRPC", e.Player);
        }
        // Custom discover components follow the same rule under the same key.
        foreach (var v in WorldSync.All<ValuableDiscoverCustom>())
        {
            if (v == null || !v.discovered) continue;
            if (WorldSync.SeenLive(e, v, "discover")) continue;
            yield return () => Net.Rpc(v, "DiscoverRPC", e.Player);
        }
    }
}
