using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;

namespace LateJoin.Host.Steps;
using LateJoin.Core;

/// <summary>
/// Keeps track of which joiners saw a dead avatar parked, so a revive can undo the park for exactly
/// those joiners.
/// </summary>
internal static class GhostPark
{
    // PV viewID → actor numbers of the joiners each dead avatar was parked for.
    private static readonly Dictionary<int, HashSet<int>> Parked = new();

    /// <summary>
    /// Cleared on every new level, because the view ids belong to the old level.
    /// </summary>
    static GhostPark() => JoinTracker.NewLevel += () => Parked.Clear();

    // Spawns a dead player's avatar at the disabled position for the joiner.
    internal static bool Park(PlayerAvatar a, JoinEntry e)
    {
        if (!Net.IsHost || a == null || e == null || !a.deadSet) return false;
        var view = a.photonView; var am = AssetManager.instance;
        if (view == null || view.ViewID == 0 || am == null || PlayerLinks.OwnedBy(a, e.Player)) return false;
        // Recorded before the RPC.
        if (!Parked.TryGetValue(view.ViewID, out var parked)) Parked[view.ViewID] = parked = new HashSet<int>();
        // The joiner is recorded before the RPC, so Unpark still targets them even if the send
        // returns false.
        parked.Add(e.Actor);
        return Net.Rpc(view, nameof(PlayerAvatar.SpawnRPC), e.Player, am.physDisabledPosition, a.transform.rotation, false);
    }

    // Revived: spawns the avatar back at its real position for every joiner it was parked for.
    internal static void Unpark(PlayerAvatar a)
    {
        var view = a != null ? a.photonView : null;
        if (view == null || !Parked.TryGetValue(view.ViewID, out var parked)) return;
        // The entry is removed before the host check, so a non-host drops its records without
        // sending anything.
        Parked.Remove(view.ViewID);
        if (!Net.IsHost) return;

        var pos = a.transform.position; var rot = a.transform.rotation;
        foreach (int actor in parked)
        {
            var target = Net.PlayerByActor(actor);
            if (target != null && Net.Rpc(view, nameof(PlayerAvatar.SpawnRPC), target, pos, rot, false))
                Log.Info($"{a.playerName} was revived: brought their avatar back for {target.NickName}");
        }
    }
}

[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
internal static class GhostParkUndoOnRevive
{
    [HarmonyPostfix, HarmonyWrapSafe]
    private static void Postfix(PlayerAvatar __instance)
    {
        // Only runs when the revive actually left the avatar not dead.
        if (Net.IsHost && __instance != null && !__instance.deadSet)
            GhostPark.Unpark(__instance);
    }
}
