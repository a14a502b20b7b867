using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LateJoin.Core;
using LateJoin.Host.Barriers;
using LateJoin.Host.Spawn;

namespace LateJoin.Host.Steps;

// While the joiner's loading screen is held, the host's avatar is shown to that joiner alone
// at a safe spot in each explored room in turn. The host's own stream is withheld from the
// joiner meanwhile, so the joiner sees only these poses. When the tour ends, the host's pose
// is sent back to the joiner, the stream is released and the hold is handed on.
internal static class FogTour
{
    internal const string What = "fog";

    private const float Dwell = 0.3f;            // steady camera while one room is shown
    private const float MaxTourSeconds = 8f;     // the longest the player is held back for; rooms are truncated to fit the hold
    private const float DeadlineMargin = 1.5f;   // time reserved at the end of the hold for the undo and the release
    private const float Settle = 0.3f;
    private const float GuardAfter = 1f;         // the truck-safety point stays guarded for a second after the tour
    private const float AfterGenerated = 0.6f;   // wait after the joiner's level was generated
    private const float SplitSlack = 2f;         // extra time the host's stream stays withheld past the deadline
    private const float Margin = 0.5f;
    private const float MineDistance = 4f;

    // Running tours, keyed by the joiner's actor number.
    private static readonly Dictionary<int, Tour> Tours = new();

    // Offsets around the centre of a room volume's box, as fractions of its size; the centre first.
    private static readonly Vector2[] Offsets =
    {
        Vector2.zero, new Vector2(0.25f, 0), new Vector2(-0.25f, 0), new Vector2(0, 0.25f), new Vector2(0, -0.25f),
    };

    // A tour that is running for one joiner.
    private sealed class Tour
    {
        internal JoinEntry Entry;
        internal int Level;
        internal int Attempt;
        internal PlayerAvatar Host;
        internal int ViewId;
        internal object Token;
        internal float Deadline;
        internal bool Undone;
        internal bool Moved;
    }

    private readonly struct Point
    {
        internal readonly Vector3 Pos;
        internal readonly string Room;
        internal Point(Vector3 pos, string room) { Pos = pos; Room = room; }
    }

    internal static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        // The joiner leaving, reaching a newer scene or a new level ends the tour.
        JoinTracker.Dropped += e => { if (e != null) Abort(e.Actor, "joiner left", false); };
        JoinTracker.SignalsReset += e => { if (e != null) Abort(e.Actor, "joiner reached a newer scene", false); };
        JoinTracker.NewLevel += () =>
        {
            // The keys are copied because Abort removes entries from Tours.
            foreach (var actor in Tours.Keys.ToList()) Abort(actor, "level changed", false);
            // No guard outlives the level.
            ExtractionTourGuard.Clear();
        };
    }
    private static bool _hooked;

    // Whether the barrier should ever be waited on for this joiner. Nothing to show is
    // nothing to hold for.
    internal static bool MayHaveWork(JoinEntry e)
    {
        if (e == null || e.Modded || Cfg.FogTour == null || !Cfg.FogTour.Value || !Net.IsHost || !SemiFunc.RunIsLevel()) return false;
        if (!SerializeSplit.Ok || !ExtractionTourGuard.Ok) return false;
        var rd = RoundDirector.instance;
        if (rd == null || rd.allExtractionPointsCompleted) return false;
        // Only volumes are checked here. Whether any room has a safe spot is found when the tour
        // runs.
        return UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None).Any(Toured);
    }

    // The step itself. Yields null to wait a frame and an action to send a pose.
    internal static IEnumerable<Action> Run(JoinEntry e)
    {
        if (!Net.IsHost || e.Modded || Cfg.FogTour == null || !Cfg.FogTour.Value || !SemiFunc.RunIsLevel()) yield break;
        if (!SerializeSplit.Ok || !ExtractionTourGuard.Ok)
        {
            Log.Debug("fog tour for " + e.Name + " skipped: a PUN patch it needs is not applied");
            yield break;
        }
        object token = HostHold.Acquire(e, What);
        if (token == null) yield break;
        Tour tour = null;
        string why = "finished";
        try
        {
            while (HostHold.ProofPending(e)) yield return null;
            if (!HostHold.Proven(e)) { why = "the joiner's loading screen is not provably up"; yield break; }
            while (e.GeneratedAt >= 0f && Time.realtimeSinceStartup < e.GeneratedAt + AfterGenerated) yield return null;

            var host = PlayerAvatar.instance;
            if (!Ready(e, host, out why)) yield break;
            var points = Points(e, host);
            // Example: with 5 s left in the hold the budget is 3.5 s, since 1.5 s is kept back for
            // the undo and the release. With 20 s left, the 8 s cap applies.
            float budget = Mathf.Min(MaxTourSeconds, HostHold.Remaining(e) - DeadlineMargin);
            // Each room takes one Dwell of 0.3 s, so a 3.5 s budget fits 11 rooms and the 8 s cap
            // fits 26.
            int fit = Mathf.FloorToInt(budget / Dwell);
            if (points.Count == 0) { why = "no explored room has a safe spot"; yield break; }
            if (fit < 1) { why = "not enough time left in the hold"; yield break; }
            // The points are sorted nearest the joiner first, so cutting the tail drops the
            // farthest rooms.
            if (points.Count > fit) points.RemoveRange(fit, points.Count - fit);

            var pv = host.photonView;
            tour = new Tour
            {
                Entry = e, Level = JoinTracker.LevelSerial, Attempt = e.Attempt, Host = host,
                ViewId = pv.ViewID, Token = token, Deadline = Time.realtimeSinceStartup + budget,
            };
            Tours[e.Actor] = tour;
            // The guard lasts past the split's own end: deadline + 2 s slack + 1 s.
            ExtractionTourGuard.Block(e.Actor, tour.Deadline + SplitSlack + GuardAfter);
            // Clearing the last sent data means the next packet is not compared with what was sent
            // before the tour.
            pv.lastOnSerializeDataSent = null;

            // Let a couple of sends and a few frames pass before the stream is withheld.
            float sendsUntil = Time.realtimeSinceStartup + Mathf.Max(0.1f, 2f / Mathf.Max(1, PhotonNetwork.SerializationRate));
            int frames = 0;
            // The time test comes first, so frames counts up only once sendsUntil has passed. That
            // gives the time window and then three further frames.
            while (Time.realtimeSinceStartup < sendsUntil || frames++ < 3)
            {
                if (!StillOk(tour, out why)) yield break;
                yield return null;
            }
            if (!StillOk(tour, out why)) yield break;
            // The stream is withheld for 2 s past the deadline, so it still covers the last pose
            // when the tour ends on time. Undo releases it explicitly.
            if (!SerializeSplit.Suppress(tour.ViewId, e.Actor, tour.Deadline - Time.realtimeSinceStartup + SplitSlack))
            { why = "could not withhold the host's stream"; yield break; }

            Log.Info($"fog tour for {e.Name}: {points.Count} explored rooms ({budget:0.0}s budget)");
            // Only the yaw is kept, so the avatar is shown upright in every room.
            var rot = Quaternion.Euler(0f, host.transform.eulerAngles.y, 0f);
            int shown = 0;
            foreach (var point in points)
            {
                if (!StillOk(tour, out why)) yield break;
                var pos = point.Pos;
                // This is set before the first pose is sent. Any end after this point therefore
                // sends her pose back and requires the stream to stay withheld.
                tour.Moved = true;
                // The pose is sent twice, half the dwell apart.
                yield return () => Net.Rpc(pv, "SpawnRPC", e.Player, pos, rot, false);
                // This is half of Dwell. The two waits together make up one room's 0.3 s.
                float half = Time.realtimeSinceStartup + 0.15f;
                while (Time.realtimeSinceStartup < half)
                {
                    if (!StillOk(tour, out why)) yield break;
                    yield return null;
                }
                yield return () => Net.Rpc(pv, "SpawnRPC", e.Player, pos, rot, false);
                float rest = Time.realtimeSinceStartup + 0.15f;
                while (Time.realtimeSinceStartup < rest)
                {
                    if (!StillOk(tour, out why)) yield break;
                    yield return null;
                }
                shown++;
                Log.Debug("fog tour for " + e.Name + ": " + point.Room);
            }
            why = $"finished, {shown} rooms shown";
        }
        finally
        {
            // This also runs when the enumerator is disposed early. Once a tour exists, Undo
            // releases the stream and finishes the hold.
            if (tour != null) Undo(tour, why, true);
            else
            {
                HostHold.Done(token, 0f);
                // If the step is disposed before the tour is built, why stays "finished" and
                // nothing is logged.
                if (why != "finished") Log.Info("fog tour for " + e.Name + " skipped: " + why);
            }
        }
    }

    // An explored room of a module that is not the start room, outside the truck and the
    // extraction points.
    private static bool Toured(RoomVolume rv) =>
        rv != null && rv.Explored && !rv.Truck && !rv.Extraction && rv.Module != null && !rv.Module.StartRoom;

    // Whether the host and the round allow a tour now.
    private static bool Ready(JoinEntry e, PlayerAvatar host, out string why)
    {
        why = null;
        if (!HostAvatarOk(host, out why)) return false;
        if (e.GeneratedAt < 0) { why = "joiner not generated"; return false; }
        var rd = RoundDirector.instance;
        if (rd == null || rd.allExtractionPointsCompleted) { why = "every extraction point is done"; return false; }
        return ExtractionSafe(e, out why);
    }

    // Whether this host's avatar can be moved and is seen by others at all.
    private static bool HostAvatarOk(PlayerAvatar host, out string why)
    {
        why = null;
        var pv = host != null ? host.photonView : null;
        // ViewID 0 is an unassigned view. Only a view this client owns is moved by its SpawnRPC.
        if (pv == null || pv.ViewID == 0 || !pv.IsMine) { why = "no host avatar"; return false; }
        if (pv.Group != 0 || pv.Synchronization == ViewSynchronization.Off)
        { why = "host avatar view not plainly synced"; return false; }
        if (!host.spawned || host.isDisabled || host.deadSet) { why = "host is dead"; return false; }
        if (host.isTumbling) { why = "host is tumbling or seated"; return false; }
        if (ItemVehicle.GetVehicleForPlayer(host) != null) { why = "host is in a vehicle"; return false; }
        var pc = PlayerController.instance;
        if (pc == null || pc.CollisionGrounded == null || pc.CollisionGrounded.physRiding)
        { why = "host is riding an object"; return false; }
        var col = host.playerAvatarCollision != null ? host.playerAvatarCollision.Collider : null;
        if (col == null) { why = "host avatar has no collision capsule"; return false; }
        return true;
    }

    // The truck's extraction point is active and the joiner's extraction catch-up has run.
    private static bool ExtractionSafe(JoinEntry e, out string why)
    {
        why = null;
        var td = UnityEngine.Object.FindObjectsByType<TruckDoor>(FindObjectsSortMode.None).FirstOrDefault();
        if (td == null || !td.introActivationDone) { why = "the first extraction point is not active yet"; return false; }
        var nearest = td.extractionPointNearest;
        if (nearest == null) { why = "no extraction point next to the truck"; return false; }
        if (!nearest.isLocked && nearest.currentState == ExtractionPoint.State.Idle)
        { why = "the truck's extraction point is idle"; return false; }
        // The stamp is keyed on the level serial and the attempt.
        if (!e.Spent($"{CatchUpStage.Generated}:World.Extraction:{JoinTracker.LevelSerial}:{e.Attempt}"))
        { why = "extraction catch-up has not run"; return false; }
        return true;
    }

    // Checked between rooms and while one is shown. Anything that changed the host, the
    // joiner, the level or the hold in the meantime ends the tour.
    private static bool StillOk(Tour t, out string why)
    {
        why = null;
        var e = t.Entry;
        if (t.Undone) why = "undone";
        else if (!Net.IsHost) why = "no longer the host";
        else if (!Net.InRoom(e.Player)) why = "joiner left";
        else if (JoinTracker.LevelSerial != t.Level || e.Attempt != t.Attempt) why = "level or attempt changed";
        else if (!HostHold.Holding(e)) why = "the loading screen was released";
        else if (Cfg.FogTour == null || !Cfg.FogTour.Value) why = "turned off";
        else if (Time.realtimeSinceStartup >= t.Deadline) why = "time is up";
        // The host's own packet must stay withheld or it carries her back to where she stood.
        else if (t.Moved && !SerializeSplit.Active(t.ViewId, e.Actor)) why = "the host's stream is no longer withheld";
        else if (PlayerAvatar.instance != t.Host || t.Host == null || t.Host.photonView == null
            || t.Host.photonView.ViewID != t.ViewId) why = "host avatar changed";
        else if (!HostAvatarOk(t.Host, out var inner)) why = inner;
        else if (RoundDirector.instance == null || RoundDirector.instance.allExtractionPointsCompleted)
            why = "every extraction point is done";
        return why == null;
    }

    private static void Abort(int actor, string why, bool spawnBack)
    {
        if (Tours.TryGetValue(actor, out var t)) Undo(t, why, spawnBack);
    }

    // The host's pose goes back to the joiner and her packets to normal. Her own screen was
    // never changed; only the avatar the joiner saw is sent.
    private static void Undo(Tour t, string why, bool spawnBack)
    {
        // Undo runs at most once. Setting Undone also makes StillOk stop the running step.
        if (t == null || t.Undone) return;
        t.Undone = true;
        // The entry is removed only if it is still this tour, so a newer tour for the same actor
        // keeps its entry.
        if (Tours.TryGetValue(t.Entry.Actor, out var cur) && cur == t) Tours.Remove(t.Entry.Actor);
        var e = t.Entry;
        var pv = t.Host != null ? t.Host.photonView : null;
        try
        {
            var pc = PlayerController.instance;
            // The joiner-left, new scene and new level aborts pass false. No pose is sent back
            // into a level other than the one toured.
            if (spawnBack && t.Moved && pv != null && pv.ViewID == t.ViewId && pc != null && JoinTracker.LevelSerial == t.Level)
                Net.Rpc(pv, "SpawnRPC", e.Player, pc.transform.position, pc.transform.rotation, false);
        }
        catch (Exception ex) { Log.Warn("fog tour undo (pose) for " + e.Name + ": " + ex.GetBaseException().Message); }
        try { SerializeSplit.Release(t.ViewId, e.Actor); }
        catch (Exception ex) { Log.Warn("fog tour undo (stream) for " + e.Name + ": " + ex.GetBaseException().Message); }
        // This is cleared again so the first packet after the release is not compared with the
        // tour's data.
        try { if (pv != null) pv.lastOnSerializeDataSent = null; } catch { }
        // The truck safety point stays guarded a little past the tour.
        ExtractionTourGuard.Block(e.Actor, Time.realtimeSinceStartup + GuardAfter);
        HostHold.Done(t.Token, Dwell);
        Log.Info("fog tour for " + e.Name + " ended: " + why);
    }

    // One point per explored module that no player is in, nearest the joiner first.
    private static List<Point> Points(JoinEntry e, PlayerAvatar host)
    {
        var list = new List<Point>();
        var col = host.playerAvatarCollision.Collider;
        // This is the collider's offset from the avatar root. The capsule is measured where the
        // collider would sit at the new spot.
        Vector3 off = col.transform.position - host.transform.position;
        int roomMask = LayerMask.GetMask("RoomVolume");
        int floorMask = LayerMask.GetMask("Default", "NavmeshOnly", "PlayerOnlyCollision");
        int bodyMask = (int)SemiFunc.LayerMaskGetPlayersAndPhysObjects() | (int)SemiFunc.LayerMaskGetShouldHits();
        var stand = PlayerCollisionStand.instance;
        if (stand != null) bodyMask |= (int)stand.LayerMask;
        // A module that already holds a player is skipped.
        var occupied = new HashSet<Module>();
        foreach (var p in SemiFunc.PlayerGetList())
            if (p != null && p.RoomVolumeCheck != null && p.RoomVolumeCheck.CurrentRooms != null)
                foreach (var rv in p.RoomVolumeCheck.CurrentRooms)
                    if (rv != null && rv.Module != null) occupied.Add(rv.Module);
        var mines = UnityEngine.Object.FindObjectsByType<ItemMine>(FindObjectsSortMode.None)
            .Where(m => m != null && m.state != ItemMine.States.Inactive).Select(m => m.transform.position).ToList();
        var toured = UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None).Where(Toured).ToArray();
        foreach (var rvs in toured.GroupBy(r => r.Module))
        {
            // One player is enough to skip the whole module.
            if (occupied.Contains(rvs.Key)) continue;
            if (!TryModule(rvs.Key, rvs, host, col, off, roomMask, floorMask, bodyMask, mines, out Vector3 pos)) continue;
            list.Add(new Point(pos, rvs.Key.name));
        }
        // Nearest first, from wherever the joiner is waiting.
        Vector3 from = JoinerPosition(e);
        // Squared distances give the same order without square roots.
        list.Sort((a, b) => (a.Pos - from).sqrMagnitude.CompareTo((b.Pos - from).sqrMagnitude));
        return list;
    }

    // Where the joiner is expected to stand: her own avatar once she has one, or the truck's
    // safety spawn point until then.
    private static Vector3 JoinerPosition(JoinEntry e)
    {
        foreach (var p in SemiFunc.PlayerGetList())
            if (p != null && p.photonView != null && p.photonView.Owner == e.Player) return p.transform.position;
        // The zero vector is the fallback when neither is found. The order then follows distance
        // from the world origin.
        return TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform.position : Vector3.zero;
    }

    // One module's spot: floor under one of its volumes' boxes near their centre, close to
    // the navmesh, where the host may stand.
    private static bool TryModule(Module m, IEnumerable<RoomVolume> volumes, PlayerAvatar host, CapsuleCollider col, Vector3 off,
        int roomMask, int floorMask, int bodyMask, List<Vector3> mines, out Vector3 pos)
    {
        pos = default;
        foreach (var rv in volumes)
            foreach (var box in rv.GetComponentsInChildren<BoxCollider>())
            {
                if (box == null) continue;
                var tr = box.transform;
                // These are world-space half-extents. The absolute value keeps a mirrored scale
                // from giving a negative height.
                var e = Vector3.Scale(box.size * 0.5f, new Vector3(
                    Mathf.Abs(tr.lossyScale.x),
                    Mathf.Abs(tr.lossyScale.y),
                    Mathf.Abs(tr.lossyScale.z)));
                foreach (var frac in Offsets)
                {
                    // The ray starts at the box centre's height, moved by a quarter of its width
                    // or depth for the off-centre points.
                    Vector3 top = tr.TransformPoint(box.center + new Vector3(box.size.x * frac.x, 0, box.size.z * frac.y));
                    // A length of half the height plus 1 m reaches the floor up to 1 m below the
                    // box's bottom.
                    if (!Physics.Raycast(top, Vector3.down, out var hit, e.y + 1f, floorMask, QueryTriggerInteraction.Ignore)) continue;
                    // Surfaces steeper than about 41 degrees are rejected (cos 41.4° ≈ 0.75).
                    if (hit.normal.y < 0.75f) continue;
                    if (!NavMeshProbe.Sample(hit.point, 0.5f, out var n)) continue;
                    Vector3 back = n - hit.point; back.y = 0;
                    // The navmesh point must lie within 0.4 m horizontally (0.4² = 0.16).
                    if (back.sqrMagnitude > 0.16f) continue;
                    // The spot is lifted 5 cm so the capsule tests do not start inside the floor.
                    Vector3 ground = hit.point + Vector3.up * 0.05f;
                    if (!SpotOk(m, ground, host, col, off, roomMask, bodyMask, mines)) continue;
                    pos = ground; return true;
                }
            }
        return false;
    }

    // Whether the host may stand at this point: away from mines, inside this module's
    // volumes only, also with a wider capsule, and with nothing but her own body where she
    // would stand.
    private static bool SpotOk(Module m, Vector3 ground, PlayerAvatar host, CapsuleCollider col, Vector3 off,
        int roomMask, int bodyMask, List<Vector3> mines)
    {
        foreach (var mine in mines)
            if ((mine - ground).sqrMagnitude < MineDistance * MineDistance) return false;
        // Measured where her collider would be.
        Vector3 a = default, b = default;
        float capR = 0f;
        SemiFunc.CapsuleColliderGetWorldPoints(col, ground + off, ref a, ref b, ref capR);
        // Room volumes are triggers, so the overlap includes them.
        var at = Physics.OverlapCapsule(a, b, capR, roomMask, QueryTriggerInteraction.Collide);
        // No volume at all means the spot is outside every room.
        if (at.Length == 0 || !OneModule(at, m)) return false;
        // The capsule is widened by 0.5 m, so a spot within reach of another module, the truck or
        // an extraction point fails.
        var wider = Physics.OverlapCapsule(a, b, capR + 0.5f, roomMask, QueryTriggerInteraction.Collide);
        if (!OneModule(wider, m)) return false;
        var stand = PlayerCollisionStand.instance;
        float foot = 0.4f, head = 1.8f;
        if (stand != null && stand.Collider != null) { foot = stand.Collider.radius; head = stand.Collider.height; }
        foot += 0.1f;
        // With the defaults, foot is 0.5. The capsule runs from 0.6 to 1.3 with radius 0.5, so it
        // spans 0.1 to 1.8 above the floor and clears the floor by 10 cm.
        Vector3 f = ground + Vector3.up * (foot + 0.1f), g = ground + Vector3.up * Mathf.Max(head - foot, foot + 0.1f);
        // Hits on her own body, including the parent's other children, do not count.
        Transform own = host.transform.parent != null ? host.transform.parent : host.transform;
        foreach (var hit in Physics.OverlapCapsule(f, g, foot, bodyMask, QueryTriggerInteraction.Ignore))
        {
            if (hit == null) continue;
            if (hit.transform.IsChildOf(own)) continue;
            return false;
        }
        return true;
    }

    // Every room volume hit belongs to this module, which is not the start room, and none
    // of them is the truck or an extraction point.
    private static bool OneModule(Collider[] hits, Module m)
    {
        foreach (var hit in hits)
        {
            if (hit == null) continue;
            var rv = hit.transform.GetComponent<RoomVolume>();
            if (rv == null) rv = hit.transform.GetComponentInParent<RoomVolume>();
            if (rv == null || rv.Module != m || rv.Truck || rv.Extraction || m.StartRoom) return false;
        }
        return true;
    }
}
