using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;

namespace LateJoin.Client;

/// <summary>
/// This machine's own join into a game someone else hosts. A join session runs from entering
/// the room as a non-master until leaving it or becoming master. The first level the master
/// reports in the session tells whether the run was already under way; a different one is a level
/// change with everyone, which ends the join.
/// </summary>
internal static class ClientState
{
    /// <summary>
    /// Longest a fix waits for the master's stats, in seconds.
    /// </summary>
    internal const float StatsWait = 10f;

    private static bool _session, _maybeLate, _lateJoin;
    // The first level the master reported in this session, with its completed count.
    private static string _level;

    internal static bool InJoinSession => _session && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;

    /// <summary>
    /// From entering the room until the join is over, or until the master's first level shows a
    /// menu (the run had not started).
    /// </summary>
    internal static bool MaybeLate => _maybeLate && InJoinSession;

    /// <summary>The master's first level was a running one: this machine joined it late.</summary>
    internal static bool IsLateJoin => _lateJoin && InJoinSession;

    internal static bool StatsReceived { get; private set; }

    internal static void OnStatsSynced() => StatsReceived = true;

    internal static void OnJoinedRoom()
    {
        _session = !PhotonNetwork.IsMasterClient;
        _maybeLate = _session;
        _lateJoin = false;
        _level = null;
        StatsReceived = false;
    }

    internal static void OnLevelUpdate()
    {
        if (!InJoinSession) return;
        var run = RunManager.instance;
        string level = run != null && run.levelCurrent != null ? run.levelCurrent.name + ":" + run.levelsCompleted : "";
        if (_level == null)
        {
            _level = level;
            _lateJoin = !SemiFunc.MenuLevel();
            _maybeLate = _lateJoin;
            if (_lateJoin) Log.Info("client: joined a run under way; late-join fixes on");
            return;
        }
        // The same level reported again is no level change.
        if (!_maybeLate || level == _level) return;
        _maybeLate = _lateJoin = false;
        Log.Info("client: level change with everyone; the late join is over");
    }
}

// This machine entered a room.
[ClientFix]
[HarmonyPatch(typeof(NetworkConnect), nameof(NetworkConnect.OnJoinedRoom))]
internal static class ClientJoinedRoom
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix()
    {
        ClientState.OnJoinedRoom();
        JoinRetry.OnJoined();
    }
}

// The master told this machine which level the run is on.
[ClientFix]
[HarmonyPatch(typeof(RunManagerPUN), nameof(RunManagerPUN.UpdateLevelRPC))]
internal static class ClientLevelUpdate
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix()
    {
        ClientState.OnLevelUpdate();
        ResultScreenRelatch.AfterUpdateLevel();
        LoadingFallback.Reset();
    }
}
