using System;
using System.Linq;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Spawn;

/// <summary>
/// Picks a spot next to the host for a late joiner instead of the level spawn point: rings of
/// candidates around the host, each checked for a clear line from the host, a floor on the
/// navmesh, room to stand and a room volume that is not the extraction point.
/// </summary>
internal static class NearHostSpawn
{
    /// <summary>
    /// Twelve directions at 30° steps: i=0 is 0°, i=1 is -30°, i=2 is 30°, and so on up to i=10 at
    /// 150°. i=11 gives -180°, straight behind the host, which is tried last.
    /// </summary>
    private const int Directions = 12;
    /// <summary>
    /// The floor found must lie within 1 m above or below the host's navmesh anchor.
    /// </summary>
    private const float MaxRise = 1f;

    internal static bool TryChoose(PlayerAvatar joiner,
                                        out Vector3 position,
                                        out Quaternion rotation)
    {
        position = default;
        rotation = Quaternion.identity;
        var host = PlayerAvatar.instance;
        if (host == null || host == joiner || !host.spawned || host.isDisabled || host.deadSet || host.isTumbling)
            return false;
        // A timer above 0.5 means the host has had no recent navmesh position, so the anchor may
        // be stale.
        if (host.LastNavMeshPositionTimer > 0.5f)
            return false; // the host is airborne or unplaced
        var anchor = host.LastNavmeshPosition;
        var transform = host.playerTransform != null ? host.playerTransform : host.transform;
        var forward = transform.forward;
        forward.y = 0f;
        // The heading is flattened to the ground plane. When the host looks almost straight up or
        // down (sqrMagnitude < 0.001), world forward is used so the rotation stays defined.
        forward = forward.sqrMagnitude < 0.001f ? Vector3.forward : forward.normalized;
        // Colliders under this transform belong to the joiner and are ignored by HasRoom.
        var frame = joiner.transform.parent != null ? joiner.transform.parent : joiner.transform;
        // Rings are tried in array order (1.5, 2.5, 1, 3.5 m), all twelve directions per ring, for
        // at most 48 candidates. The first safe one wins.
        foreach (var dist in Rings)
        for (var i = 0; i < Directions; i++)
        {
            // 0, -30, 30, -60, 60, ... degrees off the host's heading
            var ang = (i + 1) / 2 * 30f * (i % 2 == 0 ? 1f : -1f);
            var target = anchor + Quaternion.Euler(0f, ang, 0f) * forward * dist;
            Vector3 ground;
            if (!IsSafe(anchor, target, frame, out ground))
                continue;
            var direction = anchor - ground;
            direction.y = 0f;
            position = ground;
            // The joiner faces the host. Within 0.1 m horizontally (sqrMagnitude 0.01), they take
            // the host's heading instead.
            rotation = direction.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(direction.normalized)
                : Quaternion.LookRotation(forward);
            return true;
        }
        return false;
    }

    private static bool IsSafe(Vector3 origin, Vector3 candidate, Transform self, out Vector3 ground)
    {
        ground = candidate;
        var up = Vector3.up;
        var solid = LayerMask.GetMask("Default", "PhysGrabObjectHinge", "StaticGrabObject");
        // The line runs 1 m above the floor, so small floor bumps do not block it.
        if (Physics.Linecast(origin + up, candidate + up, solid,
                                              QueryTriggerInteraction.Ignore))
            return false; // a straight line the joiner would walk crosses a wall or a prop
        var footing = LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision");
        // The ray starts 1.2 m above the candidate and is 2.4 m long, so it finds a floor up to
        // 1.2 m above or below it.
        if (!Physics.Raycast(candidate + up * 1.2f, Vector3.down, out var hit, 2.4f, footing,
                                              QueryTriggerInteraction.Ignore))
            return false; // air, a pit, or a surface with no floor at all
        // A normal.y below 0.75 is a slope steeper than about 41°.
        if (hit.normal.y < 0.75f || Mathf.Abs(hit.point.y - origin.y) > MaxRise)
            return false; // a wall/roof hit, or a rise the joiner cannot climb
        if (!NavMeshProbe.Sample(hit.point, 0.5f, out var nav))
            return false; // no navmesh near the floor
        var drift = nav - hit.point;
        drift.y = 0f;
        // 0.16 is 0.4², so the test rejects a horizontal offset of more than 0.4 m to the navmesh.
        if (drift.sqrMagnitude > 0.16f)
            return false; // the nearest navmesh is not below the spot
        // The spot is lifted 0.05 m so the capsule check does not start inside the floor.
        ground = hit.point + up * 0.05f;
        if (!HasRoom(ground, self))
            return false; // no room to stand
        // Only a spot inside a room volume counts
        var inRoom = false;
        // Triggers are included because room volumes are queried with Collide. Any extraction
        // volume in the sphere rejects the spot, even if another room also overlaps.
        foreach (var hitRoom in Physics.OverlapSphere(ground + up, 0.3f, LayerMask.GetMask("RoomVolume"),
                     QueryTriggerInteraction.Collide))
        {
            var room = hitRoom.GetComponentInParent<RoomVolume>();
            if (room == null)
                continue;
            if (room.Extraction)
                return false; // never spawn into the extraction point
            inRoom = true;
        }
        return inRoom;
    }

    /// Whether the player's capsule fits where it stands: the stand collider's radius and height
    /// when there is one (else 0.4 and 1.8), with a 0.1 margin.
    private static bool HasRoom(Vector3 ground, Transform self)
    {
        var radius = 0.4f;
        var height = 1.8f;
        var mask = (int)SemiFunc.LayerMaskGetShouldHits();
        var stand = PlayerCollisionStand.instance;
        var collider = stand != null ? stand.Collider : null;
        if (collider != null)
        {
            radius = collider.radius;
            height = collider.height;
            mask |= (int)stand.LayerMask;
        }
        radius += 0.1f;
        // Example with the defaults: radius 0.5 after the margin, bottom centre at 0.6 m, top
        // centre at max(1.8 - 0.5, 0.6) = 1.3 m. The capsule then spans 0.1 m to 1.8 m above the
        // ground.
        var bottom = ground + Vector3.up * (radius + 0.1f);
        var top = ground + Vector3.up * Mathf.Max(height - radius, radius + 0.1f);
        foreach (var hit in Physics.OverlapCapsule(bottom, top, radius, mask, QueryTriggerInteraction.Ignore))
        {
            // With no self transform, any overlap at all rejects the spot.
            if (self == null || !hit.transform.IsChildOf(self))
                return false; // something the joiner would spawn inside (own colliders never count)
        }
        return true;
    }

    private static readonly float[] Rings = { 1.5f, 2.5f, 1f, 3.5f };
}

/// The navmesh test, named for readability.
internal static class NavMeshProbe
{
    internal static bool Sample(Vector3 pos, float maxDistance, out Vector3 result)
    {
        result = pos;
        // On failure, result stays at the probed position and false is returned.
        if (!UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, maxDistance,
                UnityEngine.AI.NavMesh.AllAreas))
            return false;
        result = hit.position;
        return true;
    }
}

/// What a PlayerSpawn run did, for one log line per run.
internal static class SpawnState
{
    /// <summary>
    /// This is a nesting depth, not a flag, so a PlayerSpawn called from inside another keeps the
    /// scope open until the outermost one ends.
    /// </summary>
    internal static int InPlayerSpawn;
    internal static LevelGenerator SpawnRanOn;
    internal static int Kept;
    internal static bool RepeatRun;
    internal static PlayerAvatar GateNoted;
    internal static readonly System.Collections.Generic.List<string> SpawnedNames = new();

    internal static bool PlayerSpawnRan(LevelGenerator lg) => lg != null && SpawnRanOn == lg;

    /// The frames that called into this spawn, skipping our own spawn classes and Harmony.
    internal static string Caller(int max = 4)
    {
        try
        {
            // Two frames are skipped: Caller itself and the method that called it. GetFrames may
            // return null, hence the empty fallback.
            var frames = new System.Diagnostics.StackTrace(2).GetFrames() ?? Array.Empty<System.Diagnostics.StackFrame>();
            return string.Join(" < ", frames
                .Select(f => f.GetMethod())
                .Where(m => m != null)
                .Where(m => m.DeclaringType != typeof(SpawnState)
                            && m.DeclaringType != typeof(PlayerSpawnScope)
                            && m.DeclaringType != typeof(SpawnGate))
                .Where(m => m.DeclaringType == null
                            || m.DeclaringType.Assembly != typeof(Harmony).Assembly)
                .Select(m => (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name)
                .Take(max));
        }
        catch
        {
            return "?";
        }
    }

    internal static bool IsLateJoiner(PlayerAvatar av)
    {
        var owner = av != null && av.photonView != null ? av.photonView.Owner : null;
        if (owner == null || owner.IsLocal)
            return false;
        // A joiner counts when tracked now or when a late arrival time was recorded.
        if (JoinTracker.Get(owner) != null)
            return true;
        float _;
        return JoinTracker.LateArrivalTime(owner.ActorNumber, out _);
    }
}

/// Marks the whole PlayerSpawn run, so the spawn gate knows it acts inside the game's own
/// spawn.
[HarmonyPatch(typeof(LevelGenerator), "PlayerSpawn")]
internal static class PlayerSpawnScope
{
    [HarmonyPrefix]
    static void Prefix(LevelGenerator __instance, bool __runOriginal, out bool __state)
    {
        __state = false;
        try
        {
            if (!__runOriginal)
                return;
            // RepeatRun is decided only at the outermost entry: a second PlayerSpawn run on the
            // same generator.
            if (SpawnState.InPlayerSpawn == 0)
                SpawnState.RepeatRun = SpawnState.PlayerSpawnRan(__instance);
            SpawnState.InPlayerSpawn++;
            SpawnState.SpawnRanOn = __instance;
            // __state is true only when this prefix incremented the counter, so the finalizer
            // undoes exactly what was added.
            __state = true;
        }
        catch (Exception e)
        {
            Log.Warn("PlayerSpawn scope: " + e.Message);
        }
    }

    // Finalizer, not postfix: it also runs when PlayerSpawn throws, so the scope never stays open.
    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception, bool __state)
    {
        // The counter is never taken below zero.
        if (__state && SpawnState.InPlayerSpawn > 0)
            SpawnState.InPlayerSpawn--;
        if (__state && SpawnState.InPlayerSpawn == 0)
        {
            try
            {
                // Only a run that kept somebody in place, a repeat run, or one while a player
                // is joining is logged.
                if (Net.IsHost && !SemiFunc.MenuLevel())
                {
                    if (SpawnState.Kept > 0 || SpawnState.RepeatRun || JoinTracker.AnyPending)
                    {
                        var spawned = SpawnState.SpawnedNames.Count > 0
                            ? string.Join(", ", SpawnState.SpawnedNames) : "nobody";
                        JoinDiagnostics.Note($"spawn gate: PlayerSpawn ran (from {SpawnState.Caller(4)}): " +
                                             $"spawned {spawned}, kept {SpawnState.Kept} in place");
                    }
                }
            }
            catch
            {
                /* logging must never disturb the spawn chain */
            }

            // The per-run counters reset only when the outermost run closes, even if logging
            // threw.
            SpawnState.SpawnedNames.Clear();
            SpawnState.Kept = 0;
            SpawnState.RepeatRun = false;
        }

        // Returning the exception unchanged lets any PlayerSpawn failure propagate as before.
        return __exception;
    }
}

/// Inside PlayerSpawn, keeps avatars that already spawned in place and moves a late joiner next
/// to the host; notes re-spawns outside PlayerSpawn.
[HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Spawn), typeof(Vector3),
        typeof(Quaternion), typeof(bool))]
internal static class SpawnGate
{
    [HarmonyPrefix]
    static bool Prefix(PlayerAvatar __instance, ref Vector3 position, ref Quaternion rotation,
                       bool _debug, bool __runOriginal)
    {
        if (!__runOriginal)
            return false; // another mod owns this spawn
        try
        {
            // Only the host changes spawns; the menu level stays vanilla.
            if (!Net.IsHost || __instance == null)
                return true;
            if (SemiFunc.MenuLevel())
                return true;

            if (SpawnState.InPlayerSpawn <= 0)
            {   // A re-spawn outside PlayerSpawn: note it for the log.
                if (__instance.spawned)
                {
                    SpawnState.GateNoted = __instance; // read by the SpawnRPC watch
                    JoinDiagnostics.Note($"spawn gate: {__instance.playerName} re-spawned outside " +
                                         $"PlayerSpawn (from {SpawnState.Caller(6)})" +
                                         (JoinTracker.AnyPending ? " while a player is joining" : ""));

                }
                return true;
            }

            if (__instance.spawned)
            {   // Those who already spawned keep their place.
                SpawnState.Kept++;
                // Skipping Spawn leaves an already-spawned avatar where it is.
                return false;
            }

            SpawnState.SpawnedNames.Add(__instance.playerName ?? __instance.photonView?.Owner?.NickName ?? "?");

            var lg = LevelGenerator.Instance;
            // Debug spawns and levels not yet generated keep the position the game chose.
            if (!_debug && lg != null && lg.Generated && Cfg.Spawn.Value == SpawnLocation.NearHost)
            {
                if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())
                    return true;
                if (!SpawnState.IsLateJoiner(__instance))
                    return true;
                // When no spot is found, the ref arguments are left untouched, so the level spawn
                // point stands.
                if (NearHostSpawn.TryChoose(__instance, out var pos, out var rot))
                {
                    position = pos;
                    rotation = rot;
                    Log.Info($"spawning late joiner {__instance.photonView.Owner?.NickName} next to the host");
                }
                else
                    Log.Info($"no safe spot next to the host for {__instance.photonView.Owner?.NickName}; using the level spawn point");
            }
        }
        catch (Exception e)
        {
            Log.Warn("spawn gate failed, using vanilla spawn: " + e.Message);
        }

        return true;
    }

    // Clear the note once this spawn call is done.
    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception)
    {
        // This runs even when Spawn throws, so a stale note cannot mark a later SpawnRPC.
        SpawnState.GateNoted = null;
        return __exception;
    }
}

/// A log line for every SpawnRPC that moves a player by at least MinJump: on the host for any
/// player, on a client for its own character.
[HarmonyPatch(typeof(PlayerAvatar), "SpawnRPC")]
internal static class SpawnRpcWatch
{
    /// <summary>
    /// Moves shorter than 3 m are not logged.
    /// </summary>
    private const float MinJump = 3f;

    [HarmonyPrefix]
    static void Prefix(PlayerAvatar __instance, Vector3 position, PhotonMessageInfo _info)
    {
        try
        {
            if (__instance == null || !__instance.spawned)
                return;
            if (!SemiFunc.IsMultiplayer() || SemiFunc.MenuLevel())
                return;

            var host = Net.IsHost;
            var target = __instance.photonView;
            // A client reports only a move of its own character.
            if (!host && (target == null || !target.IsMine))
                return;
            var own = PlayerController.instance;
            // For the local character, the distance is measured from the PlayerController's
            // position rather than the avatar transform.
            var before = Vector3.Distance(target != null && target.IsMine && own != null
                ? own.transform.position : __instance.transform.position, position);
            if (before < MinJump)
                return;
            // The host's own re-spawn, already noted by the spawn gate.
            if (host && UnityEngine.Object.ReferenceEquals(SpawnState.GateNoted, __instance)
                && (_info.Sender == null || _info.Sender.IsLocal))
            {
                // Clearing here consumes the gate's note, so it suppresses one SpawnRPC only.
                SpawnState.GateNoted = null;
                return;
            }
            var from = _info.Sender != null
                ? $"{_info.Sender.NickName} ({_info.Sender.ActorNumber})"
                : "local";
            // A SpawnRPC from anyone but the master client gets its own wording.
            var line = SemiFunc.IsMultiplayer() && _info.Sender != null
                       && !ReferenceEquals(_info.Sender, PhotonNetwork.MasterClient)
                ? $"spawn watch: {from} sent a SpawnRPC to move {__instance.playerName} {before:0.0} m; the game ignores it (only the host may)"
                : $"spawn watch: {__instance.playerName} moved {before:0.0} m by SpawnRPC from {from}";
            if (host) JoinDiagnostics.Note(line + (JoinTracker.AnyPending ? " while a player is joining" : ""));
            else Log.Info("client: " + line);
        }
        catch
        {
            /* observation only: never disturb a spawn */
        }
    }
}
