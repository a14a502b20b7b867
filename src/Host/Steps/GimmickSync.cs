using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

// Shared rules for the gimmick catch-up topics.
internal static class GimmickSync
{
    internal const ModChannel.Kind ChannelKind = ModChannel.Kind.Gimmicks;
    internal const byte SubClownCounts = 1, SubBrooms = 2;

    internal static void Init() { }

    // True when the time t lies at or after the joiner's generation time and the joiner was seen live by then.
    internal static bool ReachedGenerated(JoinEntry e, float t) => t >= 0f
        && WorldExtractionClock.GeneratedAt(e) is var gen && gen >= 0f && t >= gen && JoinTracker.SeenLive(e, t);

    /// <summary>
    /// Returns an empty string when there is no run manager or no current level.
    /// </summary>
    internal static string LevelName()
    {
        var rm = RunManager.instance;
        return rm != null && rm.levelCurrent != null ? rm.levelCurrent.name : "";
    }
}
