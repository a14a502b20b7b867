using System;
using System.Collections.Generic;

namespace LateJoin.Core;

/// <summary>The catch-up stages, run in this order as the joiner reaches the phase of that name.</summary>
internal enum CatchUpStage
{
    InScene,
    Generated,
    Joined,
}

/// <summary>
/// One catch-up step. CatchUpRunner finds every implementation, runs it once per joiner when the
/// joiner reaches Stage (in Stage, Order, Name order) and sends what Build yields, one action a
/// message.
/// </summary>
internal interface ICatchUpStep
{
    CatchUpStage Stage { get; }
    int Order { get; }
    string Name { get; }
    IEnumerable<Action> Build(JoinEntry e);
}
