namespace LateJoin.Core;

/// <summary>
/// Where a late joiner stands. JoinTracker moves an entry forward through the first five, in
/// this order; JoinDiagnostics keeps one slot per phase, indexed by its value.
/// </summary>
internal enum JoinPhase
{
    Entered,
    InScene,
    ModulesReady,
    Generated,
    Joined,

    // Other callers' names for the same phases.
    SceneLoaded = InScene,
    // Before InScene the joiner's InScene catch-up has not run yet, so it still replays what
    // such a joiner was left out of.
    Done = InScene,
    Loading = ModulesReady,
    Generating = ModulesReady,
    LoadingDone = Generated,
    // From Generated on, the Generated catch-up replays what was held back.
    MediaCheckRewrite = Generated,
}
