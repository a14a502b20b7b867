/*
 * Client-side Harmony patches and helpers that repair game state a late joiner missed, mostly
 * active only while ClientState.MaybeLate holds on a non-master client. The extraction patches
 * hold back a point's first Complete frame until the map has drawn floors for the point's room, or
 * until ten seconds after the first hold; once that frame runs, they mark those floors extracted.
 * A point this machine saw reach TaxReturn live is never held. GimmickJoinerFixes applies host
 * gimmick messages: it sets clown warning counts, and it shows brooms out of their box while
 * recording their view ids, so the break patch can drop the host's replayed heavy break for that
 * broom within 15 seconds. Other patches end the modules-ready wait after generation, run a
 * skipped health fetch, release a stuck loading screen, handle re-entering the current Steam
 * lobby, and record tagged server-list rooms for JoinRetry.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Client
{
    [HarmonyPatch(typeof(ExtractionPoint), "StateComplete")]
    [ClientFix]
    internal static class ExtractionCompleteFix
    {
        /// <summary>
        /// Returning false skips StateComplete for this call and leaves stateStart untouched, so a
        /// later call meets the same check again; __state tells the Postfix whether this call let
        /// Complete's first frame run.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(ExtractionPoint __instance, bool __runOriginal, out bool __state)
        {
            // False by default, so the Postfix repaints only after OnCompleteStart ran in this
            // call.
            __state = false;
            // If an earlier prefix already cancelled the original, it stays cancelled.
            if (!__runOriginal) return false;

            try
            {
                // Only the first frame of a non-shop Complete on an affected client is considered;
                // every other call runs the game's code unchanged.
                if (__instance == null || !ExtractionMapFloors.Active) return true;
                if (__instance.currentState != ExtractionPoint.State.Complete || !__instance.stateStart ||
                    __instance.isShop) return true;

                // The first call for a point reaches MapPending before FirstDefer has stored a
                // time, so the wait limit can apply only from the second call on.
                if (ExtractionMapFloors.MapPending(__instance))
                {
                    // FirstDefer is true only once per hold, so the debug line is written once and
                    // not on every frame.
                    if (ExtractionMapFloors.FirstDefer(__instance))
                        Log.Debug($"client: {__instance.name} Complete waits for the map floors");
                    return false;
                }

                // Clearing the hold time means a later Complete of the same point starts a fresh
                // ten-second wait.
                ExtractionMapFloors.OnCompleteStart(__instance);
                __state = true;
            }
            catch (System.Exception ex)
            {
                // An exception falls through to return true with __state still false, so the
                // game's Complete runs and nothing is repainted.
                Log.Debug($"client: extraction Complete check failed: {ex.Message}");
            }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Postfix(ExtractionPoint __instance, bool __state)
        {
            // A cleared stateStart after the original ran shows that Complete's first frame has
            // passed, and Reapply runs only then.
            if (__state && __instance != null && !__instance.stateStart)
                ExtractionMapFloors.Reapply(__instance);
        }
    }

    /// <summary>
    /// Records points that enter TaxReturn on this machine, which exempts them from the floor wait
    /// later.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), "StateTaxReturn")]
    [ClientFix]
    internal static class ExtractionTaxReturnSeen
    {
        [HarmonyPrefix]
        static void Prefix(ExtractionPoint __instance, bool __runOriginal)
        {
            try
            {
                // Only the first TaxReturn frame of a non-shop point on an affected client counts,
                // and only if no earlier prefix cancelled the call.
                if (!__runOriginal || __instance == null || !ExtractionMapFloors.Active) return;
                if (__instance.currentState == ExtractionPoint.State.TaxReturn && __instance.stateStart &&
                    !__instance.isShop)
                    ExtractionMapFloors.OnTaxReturnStart(__instance);
            }
            catch (System.Exception ex)
            {
                Log.Debug($"client: extraction TaxReturn check failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// A late joiner's extraction points collected their map floors before this machine's map
    /// had drawn their rooms, so the host's replayed Complete paints none. Complete waits until
    /// the map has the point's floors (at most <see cref="MaxWait"/>), and after its first frame
    /// the floors found on the map are painted as the point's done state.
    /// </summary>
    internal static class ExtractionMapFloors
    {
        /// <summary>
        /// Seconds of realtime, measured from the time FirstDefer stored.
        /// </summary>
        const float MaxWait = 10f;
        /// <summary>
        /// When each point's Complete was first held back.
        /// </summary>
        static readonly Dictionary<ExtractionPoint, float> Deferred = new Dictionary<ExtractionPoint, float>();
        /// <summary>
        /// Points this machine saw reach TaxReturn live: their floors were drawn by then.
        /// </summary>
        static readonly HashSet<ExtractionPoint> TaxReturnSeen = new HashSet<ExtractionPoint>();

        /// <summary>
        /// Every extraction check is off on the master client and once MaybeLate is false.
        /// </summary>
        internal static bool Active => ClientState.MaybeLate && !PhotonNetwork.IsMasterClient;

        internal static bool MapPending(ExtractionPoint p)
        {
            // A point seen in TaxReturn live is never held.
            if (TaxReturnSeen.Contains(p)) return false;
            // Waits no longer than MaxWait from the first hold, so a room the map never draws
            // cannot keep the point from completing.
            if (Deferred.TryGetValue(p, out float since) && Time.realtimeSinceStartup - since > MaxWait) return false;
            // The point stays pending while the map has no floor for its module, which includes
            // having no Map or no parent Module. For example, with the first hold stored at 100
            // and a check at 110.5, 10.5 > 10, so Complete runs even with no floors.
            return Floors(p).Count == 0;
        }

        /// <summary>True on the first hold of this point only.</summary>
        internal static bool FirstDefer(ExtractionPoint p)
        {
            // A point that already has a stored time keeps it, so repeated holds do not push the
            // ten-second limit further out.
            if (Deferred.ContainsKey(p)) return false;
            Deferred[p] = Time.realtimeSinceStartup;
            return true;
        }

        internal static void OnCompleteStart(ExtractionPoint p) => Deferred.Remove(p);

        internal static void OnTaxReturnStart(ExtractionPoint p) => TaxReturnSeen.Add(p);

        internal static void Reapply(ExtractionPoint p)
        {
            // Counts only floors this call changed; floors already marked extracted are left alone
            // and are not logged.
            int n = 0;
            foreach (var f in Floors(p))
                if (!f.extracted) { f.extracted = true; n++; }
            if (n > 0) Log.Info($"client: painted {n} map floor(s) of {p.name} as done");
        }

        /// <summary>The floors the map drew for the point's room.</summary>
        static List<MapFloor> Floors(ExtractionPoint p)
        {
            // Floors are matched by reference to the ExtractionPoint's nearest parent Module; null
            // entries in map.Floors are skipped.
            var list = new List<MapFloor>();
            var map = Map.Instance;
            var module = p.GetComponentInParent<Module>();
            // An empty list here keeps MapPending reporting pending until the wait runs out.
            if (map == null || module == null) return list;
            foreach (var f in map.Floors)
                if (f != null && f.module == module) list.Add(f);
            return list;
        }
    }

    // Host-sent trap states a late joiner missed: clown warning counts and brooms already out of their box.
    internal static class GimmickJoinerFixes
    {
        /// <summary>
        /// Guards Init so the gimmick handler is registered with ModChannel only once.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Broom view id to the realtime at which a host message showed it out of its box;
        /// TakeBroomReplay reads these entries and removes them.
        /// </summary>
        static readonly Dictionary<int, float> SwappedBrooms = new Dictionary<int, float>();
        /// <summary>
        /// Seconds a recorded broom's replayed break can still be dropped; ApplyClowns also uses it
        /// as its retry deadline.
        /// </summary>
        const float BroomReplayWindow = 15f;
        /// <summary>
        /// Values of the first payload element that select the handler in OnMessage.
        /// </summary>
        const byte GimmickClowns = 1;
        const byte GimmickBrooms = 2;

        // Taking one forgets it, whether or not it was still within the replay window.
        internal static bool TakeBroomReplay(int view)
        {
            // Example: a broom recorded at 200 and broken at 210 gives 10 <= 15, so the break is
            // dropped; at 216 the result is false, but the entry is removed either way.
            if (!SwappedBrooms.TryGetValue(view, out float at)) return false;
            SwappedBrooms.Remove(view);
            return Time.realtimeSinceStartup - at <= BroomReplayWindow;
        }

        internal static void Init()
        {
            if (_registered) return;
            _registered = true;
            ModChannel.Register(ModChannel.Kind.Gimmicks, OnMessage);
        }

        static void OnMessage(object payload)
        {
            // Messages are ignored once this client is no longer possibly late.
            if (!ClientState.MaybeLate) return;
            // The payload is an object[] of a byte type, a level name and type-specific arrays;
            // any other shape is dropped.
            if (!(payload is object[] m) || m.Length < 3 || !(m[0] is byte type) || !(m[1] is string level)) return;

            var run = RunManager.instance;
            // Messages for a level other than the current one are ignored.
            if (run == null || run.levelCurrent == null || run.levelCurrent.name != level) return;

            switch (type)
            {
                case GimmickClowns:
                    // Clown messages carry parallel view-id and count arrays of equal length. The
                    // coroutine keeps the current LevelGenerator so it can stop if the level
                    // changes.
                    if (m.Length == 4 && m[2] is int[] cl && m[3] is int[] cnt && cl.Length == cnt.Length &&
                        Plugin.Instance != null)
                        Plugin.Instance.StartCoroutine(ApplyClowns(cl, cnt, LevelGenerator.Instance));
                    break;
                case GimmickBrooms:
                    // Broom messages carry exactly one array of view ids.
                    if (m.Length == 3 && m[2] is int[] br) ApplyBrooms(br);
                    break;
            }
        }

        static IEnumerator ApplyClowns(int[] views, int[] counts, LevelGenerator lg)
        {
            // Triggered traps are retried until 15 seconds of realtime pass.
            float until = Time.realtimeSinceStartup + BroomReplayWindow;
            // done marks entries that are finished for good; waited marks traps that were seen
            // triggered at least once.
            var done = new bool[views.Length];
            var waited = new bool[views.Length];
            int set = 0;
            // Each finished entry decrements left, and the loop ends when none remain or the
            // deadline passes.
            for (int left = views.Length; left > 0;)
            {
                // Stops without logging if the level generator was replaced or this client is no
                // longer possibly late.
                if (lg == null || LevelGenerator.Instance != lg || !ClientState.MaybeLate) yield break;
                for (int i = 0; i < views.Length; i++)
                {
                    if (done[i]) continue;
                    try
                    {
                        var trap = Find<ClownTrap>(views[i]);
                        // A missing trap, a trap whose countdown is running, or a count outside 0
                        // to 2 is dropped at once and not retried.
                        if (trap == null || trap.CountDownActive || counts[i] < 0 || counts[i] > 2) { done[i] = true; left--; continue; }
                        // While the trap is triggered, wait; once it has been, a lower sent count is stale.
                        if (trap.trapTriggered) { waited[i] = true; continue; }
                        // Example: host sent 1, and after the trigger the trap shows 2, so 1 < 2
                        // and the sent count is skipped as stale.
                        if (waited[i] && counts[i] < trap.WarningCount) { done[i] = true; left--; continue; }
                        if (trap.WarningCount != counts[i])
                        {
                            Log.Debug($"client: clown {trap.name} warning count {trap.WarningCount} -> {counts[i]}");
                            trap.WarningCount = counts[i];
                            set++;
                        }
                        done[i] = true; left--;
                    }
                    catch (System.Exception ex)
                    {
                        Log.Debug($"client: clown count failed: {ex.Message}");
                        // An exception finishes that entry, so one bad trap cannot keep the loop
                        // polling until the deadline.
                        done[i] = true; left--;
                    }
                }
                // Otherwise the loop polls every 0.1 seconds of realtime.
                if (left == 0 || Time.realtimeSinceStartup > until) break;
                yield return new WaitForSecondsRealtime(0.1f);
            }
            if (set > 0) Log.Info($"client: set {set} clown warning count(s) to the host's");
        }

        static void ApplyBrooms(int[] views)
        {
            int n = 0;
            foreach (var view in views)
            {
                try
                {
                    var broom = Find<WizardBroomValuable>(view);
                    // Views with no broom component are skipped and not recorded.
                    if (broom == null) continue;
                    // Recorded before the trapTriggered check, so a broom that was already out
                    // still has its replayed break dropped.
                    SwappedBrooms[view] = Time.realtimeSinceStartup;
                    if (broom.trapTriggered) continue;
                    broom.trapTriggered = true;
                    // Hides the box and shows the broom.
                    if (broom.box != null) broom.box.SetActive(false);
                    if (broom.broom != null) broom.broom.SetActive(true);
                    n++;
                }
                catch (System.Exception ex)
                {
                    Log.Debug($"client: broom state failed: {ex.Message}");
                }
            }
            if (n > 0) Log.Info($"client: showed {n} triggered broom(s) out of their box");
        }

        /// <summary>
        /// Looks up the PhotonView by id; Unity's bool conversion also treats a destroyed view as
        /// missing.
        /// </summary>
        static T Find<T>(int view) where T : Component
        {
            var pv = PhotonView.Find(view);
            return pv ? pv.GetComponent<T>() : null;
        }
    }

    // Drops the host's replayed heavy break of a broom that was already shown out of its box.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
    [ClientFix]
    internal static class GimmickBroomBreakReplayDrop
    {
        [HarmonyPrefix]
        static bool Prefix(PhysGrabObjectImpactDetector __instance, float valueLost, int breakLevel, bool _loseValue,
            PhotonMessageInfo _info, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            try
            {
                // Only a break with zero value lost and _loseValue set, seen on a possibly-late
                // non-master client, is a candidate.
                if (__instance == null || valueLost != 0f || !_loseValue ||
                    PhotonNetwork.IsMasterClient || !ClientState.MaybeLate) return true;
                // It must also be a heavy break sent by the master client.
                if (breakLevel != __instance.breakLevelHeavy || !SemiFunc.MasterOnlyRPC(_info)) return true;
                if (__instance.GetComponent<WizardBroomValuable>() == null) return true;
                var pv = __instance.GetComponent<PhotonView>();
                // TakeBroomReplay removes the record, so at most one break per recorded broom is
                // dropped.
                if (pv == null || !GimmickJoinerFixes.TakeBroomReplay(pv.ViewID)) return true;
                Log.Debug($"client: dropped the host's broom replay break for {__instance.name} (already shown out of its box)");
                return false;
            }
            catch (System.Exception ex)
            {
                Log.Debug($"client: broom replay check failed: {ex.Message}");
                return true;
            }
        }
    }

    // Once the level is generated, a joiner stops waiting for players that never reported their modules.
    [HarmonyPatch(typeof(LevelGenerator), "PlayersReadyCheck")]
    [ClientFix]
    internal static class JoinerModulesBarrier
    {
        /// <summary>
        /// The generator already logged for, so the message is written once per level.
        /// </summary>
        static LevelGenerator _noted;

        [HarmonyPostfix]
        static void Postfix(LevelGenerator __instance, List<Photon.Realtime.Player> _players, ref bool __result)
        {
            try
            {
                // Acts only when the game's check returned not ready, on a non-master client
                // inside a room.
                if (__result || __instance == null || _players == null || !PhotonNetwork.InRoom ||
                    PhotonNetwork.IsMasterClient) return;
                // Only the modules-ready check; other ready checks keep waiting.
                if (!ReferenceEquals(_players, __instance.ModulesReadyPlayerList)) return;
                // The wait ends only once the level is generated or its completion is pending.
                if (!__instance.Generated && !__instance.generateDonePending) return;
                __result = true;
                if (ReferenceEquals(_noted, __instance)) return;
                _noted = __instance;
                Log.Info("client: the host finished generating; not waiting for players that never reported their modules");
            }
            catch (System.Exception ex)
            {
                Log.Warn($"client modules barrier failed: {ex.GetBaseException().Message}");
            }
        }
    }
    // Runs PlayerHealth.Fetch for a late joiner's own avatar if the game skipped it.
    [HarmonyPatch(typeof(PlayerHealth), "Awake")]
    [ClientFix]
    internal static class JoinerHealthFetch
    {
        const float StatsWait = 5f;

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Postfix(PlayerHealth __instance)
        {
            // Only the local player's own in-game avatar in a multiplayer join session, while
            // SemiFunc.RunIsLobbyMenu is true.
            if (__instance == null || __instance.isMenuAvatar || !GameManager.Multiplayer() ||
                AssetManager.instance == null) return;
            if (Net.IsHost || PhotonNetwork.IsMasterClient || !ClientState.InJoinSession) return;
            if (__instance.photonView == null || !__instance.photonView.IsMine) return;
            if (RunManager.instance == null || !SemiFunc.RunIsLobbyMenu()) return;
            // Runs on the PlayerHealth itself, so Unity stops the coroutine with that object.
            __instance.StartCoroutine(FetchLate(__instance, LevelGenerator.Instance));
        }

        static IEnumerator FetchLate(PlayerHealth h, LevelGenerator lg)
        {
            // Wait for the level to finish generating, then for the stats message.
            while (lg != null && !lg.Generated) yield return new WaitForSeconds(0.1f);
            // Gives up if the avatar or generator is gone or a new level replaced this one.
            if (h == null || lg == null || LevelGenerator.Instance != lg || RunManager.instance == null) yield break;
            if (SemiFunc.MenuLevel()) yield break;
            float since = Time.realtimeSinceStartup;
            // Waits frame by frame for the stats message, for at most Mathf.Min(5,
            // ClientState.StatsWait) seconds; with StatsWait 8, that is 5.
            while (!ClientState.StatsReceived && ClientState.InJoinSession &&
                   Time.realtimeSinceStartup < since + Mathf.Min(StatsWait, ClientState.StatsWait)) yield return null;
            // healthSet means the game's own fetch already ran, so nothing more is done.
            if (h == null || h.healthSet) yield break;
            Log.Info("client: late join skipped PlayerHealth.Fetch; running it now");
            yield return h.Fetch();
        }
    }
    // Releases a loading screen that keeps waiting for loading-done messages that never arrive.
    internal static class LoadingFallback
    {
        /// <summary>
        /// A negative value means the wait is not being timed.
        /// </summary>
        static float _waitingSince = -1f;
        /// <summary>
        /// Stays set after one release until Reset, so the screen is released at most once per
        /// level load.
        /// </summary>
        static bool _released;
        const float AfterOwnAnimation = 10f;
        const float HardCap = 14f;
        const float PromptGuard = 23f;

        internal static void Reset()
        {
            _waitingSince = -1f;
            _released = false;
        }

        internal static void Tick()
        {
            var lui = LoadingUI.instance;
            var gd = GameDirector.instance;
            var rm = RunManager.instance;
            if (lui == null || gd == null || rm == null) return;
            // The wait counts only in the Main state, while the level animation has started but
            // not completed and the loading UI is not skipped.
            bool inCount = gd.currentState == GameDirector.gameState.Main && lui.levelAnimationStarted &&
                           !lui.levelAnimationCompleted && !rm.skipLoadingUI;
            // Leaving that state resets the timer, so the next wait starts from zero.
            if (!inCount) { _waitingSince = -1f; return; }
            if (_released) return;

            float now = Time.realtimeSinceStartup;
            if (_waitingSince < 0f) _waitingSince = now;
            float waited = now - _waitingSince;
            var avatar = PlayerAvatar.instance;
            bool ourDone = avatar != null && avatar.levelAnimationCompleted;
            var net = NetworkManager.instance;
            // Uses NetworkManager's loading-screen timer against 23 seconds when it exists;
            // otherwise 14 seconds of this class's own timing.
            bool hardCap = net != null ? net.loadingScreenTimer >= PromptGuard : waited > HardCap;

            // && binds tighter than ||: release after more than 10 seconds once our own animation
            // is done, or at the hard cap. For example, ourDone with 11 seconds waited releases.
            if (ourDone && waited > AfterOwnAnimation || hardCap)
            {
                _released = true;
                lui.levelAnimationCompleted = true;
                // Our own loading-done is sent only when the avatar is ours and its animation has
                // not finished.
                if (ourDone)
                    Log.Info($"client: other players' loading-done messages did not arrive after {waited:0}s; releasing the loading screen locally");
                else if (avatar == null || avatar.photonView == null || !avatar.photonView.IsMine)
                    Log.Info($"client: our own loading animation did not finish after {waited:0}s; releasing the loading screen locally");
                else
                {
                    Log.Info($"client: our own loading animation did not finish after {waited:0}s; releasing the loading screen and sending our loading-done");
                    try { avatar.LoadingLevelAnimationCompleted(); }
                    catch (System.Exception ex) { Log.Debug($"client: sending our loading-done failed: {ex.Message}"); }
                }
            }
        }
    }
    // The loading screen's frame drives the fallback.
    [HarmonyPatch(typeof(LoadingUI), "Update")]
    [ClientFix]
    internal static class LoadingFallbackTick
    {
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Postfix()
        {
            // Ticks once per LoadingUI frame, only on a possibly-late non-master client.
            if (!PhotonNetwork.IsMasterClient && ClientState.MaybeLate) LoadingFallback.Tick();
        }
    }
    // Being asked to enter the Steam lobby we are already in clears the current lobby first.
    [HarmonyPatch(typeof(SteamLobbyManager), "OnLobbyEntered")]
    [ClientFix]
    internal static class SteamLobbyStayIn
    {
        [HarmonyPrefix]
        static void Prefix(SteamLobbyManager __instance, Steamworks.Data.Lobby _lobby)
        {
            try
            {
                if (__instance == null) return;
                var cur = __instance.currentLobby;
                // When the requested lobby id matches the current valid lobby, currentLobby is
                // reset to default before the game's handler runs.
                if (cur.Id.IsValid && cur.Id.Value == _lobby.Id.Value)
                {
                    __instance.currentLobby = default;
                    Log.Debug("client: asked to enter the Steam lobby we are already in; staying in it");
                }
            }
            catch (System.Exception ex)
            {
                Log.Debug($"client: lobby stay-in check failed: {ex.Message}");
            }
        }
    }
    // Remembers which rooms in the server list are tagged as late-join hosts.
    [HarmonyPatch(typeof(MenuPageServerList), "OnRoomListUpdate")]
    [ClientFix]
    internal static class ServerListLateJoinRooms
    {
        /// <summary>
        /// Rebuilt from each server-list update, so it holds only rooms from the latest update.
        /// </summary>
        static readonly HashSet<string> Tagged = new HashSet<string>();

        internal static bool IsLateJoinHost(string roomName) =>
            !string.IsNullOrEmpty(roomName) && Tagged.Contains(roomName);

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Postfix(List<Photon.Realtime.RoomInfo> _roomList)
        {
            Tagged.Clear();
            if (_roomList == null) return;
            foreach (var room in _roomList)
            {
                if (room == null || room.RemovedFromList) continue;
                var p = room.CustomProperties;
                // A room counts as a late-join host when its custom properties contain the "jlj"
                // key; rooms removed from the list are skipped.
                if (p != null && p.ContainsKey("jlj")) Tagged.Add(room.Name);
            }
        }
    }
}
