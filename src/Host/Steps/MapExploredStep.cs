using System;
using System.Collections.Generic;

namespace LateJoin.Host.Steps;

using LateJoin.Core;

// The expedition map colours explored rooms from RoomVolume.Explored. After a
// rejoin the flags restart locally, so the joiner's map shows nothing until a
// light flicked near them happens to raise one. The live event already exists:
// RoomVolume.RoomEffect raises Explored and calls StatsManager.SaveExplored on
// the host. We send the flagged rooms' positions at generation; the client sets
// the flags and -- only if the map screen is open -- redraws that room through
// MapDisplayRoom.ExploredToggle, which is the path's own UI update.
//
// Matching by position rather than by room: RoomManager.Spawn renames the host's
// GameObject to its room number, but MapDisplayRoom.MatchRoomVolume matches the
// map display to volumes by name, so the two sides assign different numbers to
// the same part of the level and a numbered index matches the wrong room.
// Position is identical on both machines and names the right instance even when
// a module bundle is instanced more than once.
internal sealed class MapExploredStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 850;
    public string Name => "Map.Explored";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        // && binds tighter than ||, so this stops on a client, or on the host when the run is
        // neither a level nor the lobby.
        if (!Net.IsHost || !SemiFunc.RunIsLevel() && !SemiFunc.RunIsLobby()) yield break;

        yield return () =>
        {
            // The scan runs when the action runs, not when Build is called, so rooms explored in
            // between are included.
            var rooms = UnityEngine.Object.FindObjectsByType<RoomVolume>(UnityEngine.FindObjectsSortMode.None);
            var flat = new List<float>();
            foreach (var rv in rooms)
            {
                if (rv == null || !rv.Explored) continue;
                if (rv.Truck || rv.Extraction || rv.Module == null || rv.Module.StartRoom) continue; // MapDisplayRoom never makes one
                var p = rv.transform.position;
                // The positions go out flat as x,y,z triples: two rooms give six floats, and the
                // log divides by three.
                flat.Add(p.x); flat.Add(p.y); flat.Add(p.z);
            }
            if (flat.Count == 0) return;

            // Falls back to an empty name when no level is current.
            var lvl = RunManager.instance != null && RunManager.instance.levelCurrent != null ? RunManager.instance.levelCurrent.name : "";
            if (ModChannel.Send(ModChannel.Kind.ExploredRooms, new object[] { lvl, flat.ToArray() }, e.Player))
                Log.Debug($"map: sent {flat.Count / 3} explored rooms to {e.Name}");
        };
    }
}
