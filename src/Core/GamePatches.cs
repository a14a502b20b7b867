/*
 * Harmony patches hook the game's startup, level-building and RPC methods so that the host's
 * trackers hear about each step of a level change. Two Start hooks run the late pass. The RPC
 * hooks act only on the host and only for a non-null sender, and they forward that player's
 * progress to LoadTracker for timing and to JoinTracker. A prefix on RunManager.ChangeLevel opens
 * a new load cycle. A postfix on Photon's OpRaiseEvent reports room-cache and kick traffic to
 * JoinDiagnostics.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace LateJoin.Core;

[HarmonyPatch(typeof(NetworkConnect), "Start")]
internal static class LatePassTriggerConnect
{
    [HarmonyPostfix]
    private static void Postfix() => LatePass.Run();
}

[HarmonyPatch(typeof(MenuPageMain), "Start")]
internal static class LatePassTriggerMenu
{
    [HarmonyPostfix]
    private static void Postfix() => LatePass.Run();
}

internal static class LatePass
{
    /// <summary>
    /// Runs from both NetworkConnect.Start and MenuPageMain.Start, so it can run more than once;
    /// ModChannel.Subscribe returns early after its first subscription.
    /// </summary>
    internal static void Run()
    {
        // Goes first because Net.IsHost stays false until Plugin.LatePassDone is set, and every
        // host hook below depends on Net.IsHost.
        Plugin.RunLatePass();
        JoinTracker.Instance?.RegisterCallbacks();
        ModChannel.Subscribe();
        JoinDiagnostics.Subscribe();
    }
}

[HarmonyPatch(typeof(LevelGenerator), "Awake")]
internal static class TrackNewLevel
{
    /// <summary>
    /// HarmonyWrapSafe makes Harmony catch an exception thrown here, so a tracker fault cannot
    /// break the game's own method.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix()
    {
        JoinTracker.Instance?.CheckNewLevel();
        LoadTracker.OnNewLevel();
    }
}

[HarmonyPatch(typeof(ReloadScene), "PlayerReady")]
internal static class TrackReloadReady
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(PhotonMessageInfo _info)
    {
        // Reload is step 0 of a load; only the timing tracker records it, and JoinTracker is not
        // told.
        if (Net.IsHost && _info.Sender != null)
            LoadTracker.Mark(_info.Sender, LoadTracker.Step.Reload);
    }
}

[HarmonyPatch(typeof(NetworkManager), "PlayerSpawnedRPC")]
internal static class TrackSceneSpawned
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(PhotonMessageInfo _info)
    {
        // The sender identifies whose load advanced, so a call without one is ignored.
        if (!Net.IsHost || _info.Sender == null) return;
        JoinDiagnostics.OnSceneSpawned(_info.Sender);
        LoadTracker.Mark(_info.Sender, LoadTracker.Step.Scene);
        JoinTracker.Instance?.OnSceneSpawned(_info.Sender);
    }
}

[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
internal static class KickUnbuiltOnChangeLevel
{
    /// <summary>
    /// A prefix, so the new load cycle starts before the game begins changing level. __runOriginal
    /// is false when an earlier prefix has cancelled the original; that case and a restarting run
    /// both return early.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(RunManager __instance, bool __runOriginal)
    {
        if (!__runOriginal || __instance == null || __instance.restarting) return;
        LoadTracker.OnChangeLevel();
        // LoadTracker catches its own errors, but this prefix has no HarmonyWrapSafe, so
        // JoinTracker's call is wrapped here; a failing kick is logged as a warning instead of
        // escaping into ChangeLevel.
        try { JoinTracker.Instance?.OnChangeLevel(); }
        catch (System.Exception e) { Log.Warn("unbuilt-joiner kick at ChangeLevel failed: " + e.GetBaseException().Message); }
    }
}

[LatePatch]
[HarmonyPatch(typeof(LoadBalancingClient), "OpRaiseEvent")]
internal static class TallyRoomCache
{
    /// <summary>
    /// Harmony calls Prepare before patching and skips the patch when it returns false, so turning
    /// the setting off later does not remove the hook; an unbound (null) setting counts as on.
    /// </summary>
    private static bool Prepare() => Cfg.JoinDiagnostics == null || Cfg.JoinDiagnostics.Value;

    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, bool __result)
    {
        // __result is OpRaiseEvent's return value, so failed sends are not counted; null options
        // leave no caching option to read.
        if (!__result || raiseEventOptions == null) return;
        // Events 123 and 124 are passed on whatever their caching option.
        if (eventCode == 123 || eventCode == 124)
            JoinDiagnostics.NoteKickEvent(eventCode, customEventContent);
        var caching = raiseEventOptions.CachingOption;
        // Only operations that add to or remove from the room cache are tallied; every other
        // caching option returns here.
        if (caching != EventCaching.AddToRoomCache && caching != EventCaching.AddToRoomCacheGlobal && caching != EventCaching.RemoveFromRoomCache)
            return;
        JoinDiagnostics.OnCacheOp(eventCode, customEventContent, caching);
    }
}

[HarmonyPatch(typeof(LevelGenerator), "ModulesReadyRPC")]
internal static class TrackModulesReady
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(PhotonMessageInfo _info)
    {
        if (!Net.IsHost || _info.Sender == null) return;
        LoadTracker.Mark(_info.Sender, LoadTracker.Step.Modules);
        JoinTracker.Instance?.OnModulesReady(_info.Sender);
    }
}

[HarmonyPatch(typeof(LevelGenerator), "PlayerSpawnedRPC")]
internal static class TrackAvatarSpawned
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(PhotonMessageInfo _info)
    {
        if (!Net.IsHost || _info.Sender == null) return;
        LoadTracker.Mark(_info.Sender, LoadTracker.Step.Spawned);
        JoinTracker.Instance?.OnGenerated(_info.Sender);
    }
}

// A player's own first health update with effect counts as generated, once its modules are ready this level.
[HarmonyPatch(typeof(PlayerHealth), "UpdateHealthRPC")]
internal static class TrackFirstHealth
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(PlayerHealth __instance, bool effect, PhotonMessageInfo _info)
    {
        if (!Net.IsHost || _info.Sender == null || __instance == null) return;
        if (!effect) return;
        var pv = __instance.photonView;
        // The health view must belong to the sender, so an update about someone else's avatar does
        // not count.
        if (pv == null || !ReferenceEquals(pv.Owner, _info.Sender)) return;
        var entry = JoinTracker.Get(_info.Sender);
        // With no JoinTracker entry the update still counts; with one, its modules must have been
        // reported in the current level (LevelSerial), so modules from an earlier level do not
        // qualify.
        if (entry != null && entry.ModulesReadyLevel != JoinTracker.LevelSerial) return;
        JoinTracker.Instance?.OnGenerated(_info.Sender);
    }
}

[HarmonyPatch(typeof(PlayerAvatar), "LoadingLevelAnimationCompletedRPC")]
internal static class TrackLoadingDone
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(PlayerAvatar __instance, PhotonMessageInfo _info)
    {
        if (!Net.IsHost || _info.Sender == null || __instance == null) return;
        // The sender must own the avatar's view, so an RPC about someone else's avatar is ignored.
        if (__instance.photonView == null || !ReferenceEquals(__instance.photonView.Owner, _info.Sender)) return;
        // Marks the same Spawned step as LevelGenerator.PlayerSpawnedRPC; Mark keeps only the
        // first timestamp, so whichever arrives first sets it.
        LoadTracker.Mark(_info.Sender, LoadTracker.Step.Spawned);
        JoinTracker.Instance?.OnOwnLoadingDone(_info.Sender);
    }
}

// The joiner's avatar finished joining: it plays with everyone.
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.FinishedJoiningRPC))]
internal static class TrackJoined
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(PlayerAvatar __instance, PhotonMessageInfo _info)
    {
        if (!Net.IsHost || _info.Sender == null || __instance == null) return;
        // Only the owner's call counts.
        if (__instance.photonView == null || !ReferenceEquals(__instance.photonView.Owner, _info.Sender)) return;
        // Playing is the last step; once it is stamped, LoadTracker no longer counts this player
        // as waiting.
        LoadTracker.Mark(_info.Sender, LoadTracker.Step.Playing);
        JoinTracker.Instance?.OnJoined(_info.Sender);
    }
}
