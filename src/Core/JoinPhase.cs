namespace LateJoin.Core;

/// <summary>
/// Where a late joiner stands. JoinTracker moves an entry forward through them, in
/// this order; JoinDiagnostics keeps one slot per phase, indexed by its value.
/// </summary>
internal enum JoinPhase
{
    Entered,
    InScene,
    ModulesReady,
    Generated,
    Joined,
}
