/*
 * Registers a ModChannel handler for explored-room messages holding a level name and a flat float
 * array of room positions. A coroutine waits up to 30 seconds of realtime for the same level
 * generator to finish and a Map to exist, pauses another half second, checks that the named level
 * is current, and then marks explored every RoomVolume whose position lies within 0.05 units of a
 * sent position.
 */
using System.Collections.Generic;
using HarmonyLib;
using LateJoin.Core;
using UnityEngine;

// Rooms the team already explored, replayed to a player who joined the level late.
namespace LateJoin.Client
{
    internal static class MapExploredSync
    {
        /// <summary>
        /// Compared squared against sqrMagnitude, so 0.05 units becomes 0.0025.
        /// </summary>
        const float Tolerance = 0.05f;

        internal static void Init()
        {
            ModChannel.Register(ModChannel.Kind.ExploredRooms, OnRooms);
        }

        static void OnRooms(object payload)
        {
            // Positions come as x, y, z triples, so the length must be a multiple of 3.
            if (!(payload is object[] a) || a.Length != 2 || !(a[0] is string level) ||
                !(a[1] is float[] pos) || pos.Length % 3 != 0) return;
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(Apply(level, pos, LevelGenerator.Instance));
        }

        static System.Collections.IEnumerator Apply(string level, float[] pos, LevelGenerator lg)
        {
            // Wait up to 30 seconds for the level and its map.
            float until = Time.realtimeSinceStartup + 30f;
            // If the 30 seconds run out first, the loop still falls through to the checks below,
            // which decide whether to apply.
            while (Time.realtimeSinceStartup < until)
            {
                if (lg == null || LevelGenerator.Instance != lg) yield break;
                if (lg.Generated && Map.Instance != null) break;
                yield return new WaitForSecondsRealtime(0.25f);
            }
            yield return new WaitForSecondsRealtime(0.5f);
            // Stops if the generator was replaced or the current level is not the one named in the
            // message.
            if (lg == null || LevelGenerator.Instance != lg || RunManager.instance == null ||
                RunManager.instance.levelCurrent == null ||
                RunManager.instance.levelCurrent.name != level) yield break;

            var rooms = Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None);
            int n = 0;
            for (int i = 0; i < pos.Length; i += 3)
            {
                var p = new Vector3(pos[i], pos[i + 1], pos[i + 2]);
                foreach (var r in rooms)
                {
                    if (r == null) continue;
                    if ((r.transform.position - p).sqrMagnitude > Tolerance * Tolerance) continue;
                    // Counts only rooms for which SetExplored reports true; more than one room may
                    // match a single position.
                    if (r.SetExplored()) n++;
                }
            }
            Log.Info($"client: revealed {n} map rooms the team had already explored");
        }
    }
}
