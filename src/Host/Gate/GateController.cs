/*
 * Decides, on the host, whether a late joiner may enter right now, and applies that verdict to the
 * Photon room, the Steam lobby this client owns and Discord rich presence. Every frame, Update
 * runs Tick, which polls the lock key and records when the world became steady. At most every
 * TickSeconds, Tick asks JoinAllowedNow for a verdict and moves a four-state machine through Open,
 * Close or SoftClose. All state is static and shared with CloseNow and with the RunManager hooks
 * OnChangeLevel and ReCloseForPersistence. Two Harmony patches here hold a restart until the room
 * close is confirmed, and tie the Discord join secret to the gate being Open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoin.Core;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace LateJoin.Host.Gate
{
    /// <summary>
    /// Host-side join gate: keeps the room's open and listed state, the Steam lobby and the
    /// Discord join secret in line with whether a late joiner would be served right now.
    /// </summary>
    public sealed class GateController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at that component;
        /// Ensure reads it before adding anything.
        /// </summary>
        internal static GateController Instance { get; private set; }
        /// <summary>
        /// True only between Open and the next Close, SoftClose, Forget or ReCloseForPersistence;
        /// the Discord join-secret check reads it.
        /// </summary>
        internal static bool IsOpen { get { return _applied == Applied.Open; } }
        /// <summary>
        /// Tests the same applied state as IsOpen, so a Closing gate reports false here even though
        /// its room is still open.
        /// </summary>
        internal static bool SteamUnlocked { get { return _applied == Applied.Open; } }

        /// <summary>
        /// Unknown means nothing has been applied for the current room or scene, so the next tick
        /// applies the verdict outright; Closing is a soft close in which the room stays open but
        /// hidden.
        /// </summary>
        private enum Applied { Unknown, Open, Closing, Closed }

        /// <summary>
        /// Minimum gap between two policy evaluations in Tick; the lock key and steadiness tracking
        /// still run every frame.
        /// </summary>
        private const float TickSeconds = 0.25f;
        /// <summary>
        /// Shortest time after a close before Open may run again, measured from _lastCloseAt, so a
        /// flickering verdict does not toggle the room on every tick.
        /// </summary>
        private const float MinReopenGapSeconds = 1f;
        /// <summary>How long a soft close keeps the room open for Steam lobby members that are
        /// not in the room yet.</summary>
        private const float SoftCloseMaxSeconds = 15f;
        /// <summary>Host toggle (lock key): holds the whole gate shut until toggled back.</summary>
        private static bool _locked;

        /// <summary>
        /// Static, so the applied state outlives a re-created component and is shared by every hook
        /// that reads or sets it.
        /// </summary>
        private static Applied _applied = Applied.Unknown;
        /// <summary>
        /// Real time at which BaseSteady started holding, or -1 while it does not; JoinAllowedNow
        /// needs ReopenDelaySeconds to have passed since it. Reset on a new level, at ChangeLevel
        /// and by Forget.
        /// </summary>
        private static float _steadySince = -1f;
        /// <summary>
        /// Subscribed in Awake to JoinTracker.NewLevel.
        /// </summary>
        private static void OnNewLevel()
        {
            // The settle window restarts with every new world.
            _steadySince = -1f;
        }
        /// <summary>
        /// Starts far in the past, so the first Open after start-up is not held back by
        /// MinReopenGapSeconds.
        /// </summary>
        private static float _lastCloseAt = -100f;
        /// <summary>
        /// Start of the current soft close; Tick turns it into a hard close once
        /// SoftCloseMaxSeconds have passed since then.
        /// </summary>
        private static float _closingSince = -1f;
        /// <summary>
        /// Last reason seen; Tick logs a debug line only when the reason changes, and Describe
        /// appends it.
        /// </summary>
        private static string _lastReason = "";
        /// <summary>
        /// Real time before which Tick skips the policy evaluation.
        /// </summary>
        private static float _nextTick;

        /// <summary>
        /// Example: state Closed with last reason "arena" gives "closed: arena"; before anything is
        /// applied the result is just "idle", with no reason.
        /// </summary>
        internal static string Describe()
        {
            if (_applied == Applied.Unknown) return "idle";
            return (_applied == Applied.Open ? "open" : _applied == Applied.Closing ? "closing" : "closed")
                + (string.IsNullOrEmpty(_lastReason) ? "" : ": " + _lastReason);
        }

        internal static void Ensure()
        {
            // Does nothing without the plugin object. An existing component on that object is
            // reused before one is added, so the repeated calls from the RunManager patches do not
            // stack components.
            if (Instance != null || Plugin.Instance == null) return;
            Instance = Plugin.Instance.gameObject.GetComponent<GateController>()
                ?? Plugin.Instance.gameObject.AddComponent<GateController>();
        }

        void Awake()
        {
            Instance = this;
            // Balanced by the unsubscribe in OnDestroy; each live component adds one subscription
            // of the static handler.
            JoinTracker.NewLevel += OnNewLevel;
        }

        void OnDestroy()
        {
            JoinTracker.NewLevel -= OnNewLevel;
            if (Instance == this) Instance = null;
        }

        public static bool JoinAllowedNow() { string ignore; return JoinAllowedNow(out ignore); }

        public static bool JoinAllowedNow(out string reason)
        {
            bool softClose;
            return JoinAllowedNow(out reason, out softClose);
        }

        /// <summary>
        /// The checks run in a fixed order and the first failing one supplies the reason, so
        /// earlier checks mask later ones. For example, a locked host in a level with all
        /// extractions done gets "locked by the host" with soft false. Only the all-extracted,
        /// unbuilt-joiner and loading-cap refusals set soft, which lets Tick keep the room open for
        /// entrants already on their way. Any exception becomes a refusal whose reason starts with
        /// "policy error".
        /// </summary>
        internal static bool JoinAllowedNow(out string reason, out bool soft)
        {
            soft = false;
            try
            {
                // Every client can call this, but only the host gets a verdict; the others always
                // get false.
                if (!Net.IsHost) { reason = "not hosting"; return false; }
                Room room = PhotonNetwork.CurrentRoom;
                RunManager run = RunManager.instance;
                if (room == null || run == null) { reason = "no room"; return false; }

                // Lobby menu always belongs to the vanilla Discord Join button.
                if (SemiFunc.RunIsLobbyMenu()) { reason = "lobby menu (vanilla)"; return false; }
                if (SemiFunc.MenuLevel() || SemiFunc.RunIsTutorial() || SemiFunc.RunIsRecording())
                { reason = "menu scene"; return false; }

                // The host's lock key wins over every open condition below.
                if (_locked) { reason = "locked by the host"; return false; }

                // Only the value "Nobody" blocks here; the friends-only and invite-only values are
                // handled later, by Open and UnlockSteam.
                if (Compat.SharePermissionsWhoCanJoin() == "Nobody") { reason = "SharePermissions: nobody can join"; return false; }

                if (run.restarting) { reason = "level change in progress"; return false; }
                if (run.SceneHandoffActive) { reason = "scene handoff"; return false; }
                NetworkManager net = NetworkManager.instance;
                if (net == null || net.leavePhotonRoom) { reason = "leaving the room"; return false; }

                if (SemiFunc.RunIsArena()) { reason = "arena"; return false; }
                string sceneKind;
                // sceneKind later enables the level-only checks and names the scene in the success
                // reason, for example "joinable in the shop".
                if (SemiFunc.RunIsLobby()) { sceneKind = "truck"; if (!Cfg.AllowInTruck.Value) { reason = "joining in the truck is off"; return false; } }
                else if (SemiFunc.RunIsShop()) { sceneKind = "shop"; if (!Cfg.AllowInShop.Value) { reason = "joining in the shop is off"; return false; } }
                else if (SemiFunc.RunIsLevel()) { sceneKind = "level"; if (!Cfg.AllowInLevel.Value) { reason = "joining in a level is off"; return false; } }
                else { reason = "unsupported scene"; return false; }

                // The settle check below depends on _steadySince, which Tick derives each frame
                // from this same BaseSteady test.
                if (!BaseSteady()) { reason = "host still loading"; return false; }

                // Negative config values clamp to zero. Example: delay 3 with steadiness first
                // seen at 100.0 s still reports settling at 102.5 s and passes at 103.0 s.
                float settleDelay = Mathf.Max(0f, Cfg.ReopenDelaySeconds.Value);
                if (_steadySince < 0f || Time.realtimeSinceStartup - _steadySince < settleDelay)
                { reason = "level settling"; return false; }

                // Applies only when the config asks for it.
                if (Cfg.CloseWhenAllDead.Value && run.allPlayersDead) { reason = "all players dead"; return false; }

                // The truck is already departing.
                TruckScreenText truck = TruckScreenText.instance;
                if (truck != null &&
                    (truck.playerChatBoxState == TruckScreenText.PlayerChatBoxState.SwitchScreenStart ||
                     truck.playerChatBoxState == TruckScreenText.PlayerChatBoxState.SwitchScreenDone))
                { reason = "the truck is leaving"; return false; }

                if (sceneKind == "level")
                {
                    RoundDirector round = RoundDirector.instance;
                    // Only the current extraction point is examined, and only while the round
                    // director reports one as active.
                    ExtractionPoint point = round != null && round.extractionPointActive ? round.extractionPointCurrent : null;
                    if (point != null)
                    {
                        // The payout and overtime-outro states give a hard refusal; any other
                        // state falls through to the later checks.
                        switch (point.currentState)
                        {
                            case ExtractionPoint.State.RoundActivityWin:
                            case ExtractionPoint.State.RoundActivityWinDone:
                            case ExtractionPoint.State.RoundTakeWin:
                            case ExtractionPoint.State.RoundTakeWinDone:
                            case ExtractionPoint.State.RoundOvertimeOutro:
                                reason = "an extraction is paying out";
                                return false;
                        }
                    }

                    // A soft close: a client already on its way still gets in.
                    if (Cfg.CloseWhenAllExtracted.Value && round != null && round.allExtractionPointsCompleted)
                    { reason = "all extractions done"; soft = true; return false; }
                }

                string unbuiltName;
                // Also soft, so a room with a joiner still building its level stays reachable for
                // entrants already on their way.
                if (JoinTracker.AnyBlockingUnbuilt(out unbuiltName))
                {
                    reason = "a joiner has not built its level yet (" + unbuiltName + ")";
                    soft = true;
                    return false;
                }

                // A cap of zero or less turns this check off. Example: with cap 2, two loading
                // joiners give a soft refusal; one loading joiner passes.
                int cap = Cfg.MaxLoadingJoiners.Value;
                if (cap > 0 && JoinTracker.LoadingJoinerCount >= cap)
                { reason = string.Format("{0} joiner(s) still loading (MaxLoadingJoiners)", JoinTracker.LoadingJoinerCount); soft = true; return false; }

                reason = "joinable in the " + sceneKind;
                return true;
            }
            catch (Exception e)
            {
                // GetBaseException gives the innermost message, so a wrapped exception still names
                // the real cause in the reason.
                reason = "policy error: " + e.GetBaseException().Message;
                return false;
            }
        }
        /// <summary>The host's world is steady and every player in it is ready.</summary>
        private static bool BaseSteady()
        {
            LevelGenerator level = LevelGenerator.Instance;
            // Both the tracker and the level generator must agree; with no generator the world
            // never counts as steady.
            return JoinTracker.HostSteady() && level != null && level.AllPlayersReady;
        }

        void Update()
        {
            // Exceptions go to the mod's log as warnings instead of reaching Unity, and the next
            // frame runs Tick again.
            try { Tick(); }
            catch (Exception e) { Log.Warn("gate tick failed: " + e.GetBaseException().Message); }
        }

        private static void Tick()
        {
            // Losing the host role or the room resets the machine and the lock. The room tag
            // memory is cleared only when there is no room at all.
            bool hostInRoom = Net.IsHost && PhotonNetwork.CurrentRoom != null;
            if (!hostInRoom)
            {
                Forget();
                _locked = false;
                if (PhotonNetwork.CurrentRoom == null) _taggedRoom = null;
                return;
            }

            // Tag the room list entry once per room.
            Room roomForTag = PhotonNetwork.CurrentRoom;
            // Only a visible room in the random matchmaking pool is tagged. Once TagRoomList has
            // recorded a room name, later ticks skip it.
            if (roomForTag.Name != _taggedRoom && roomForTag.IsVisible && Advertised())
                Safe("room list tag", () => TagRoomList(roomForTag));

            // Menus are left to the vanilla flow, so the gate goes idle and the host lock is
            // released.
            if (RunManager.instance == null || SemiFunc.RunIsLobbyMenu() || SemiFunc.MenuLevel())
            { Forget(); _locked = false; return; }

            // Polled before the throttle, so a keypress is seen in whichever frame it happens.
            PollLockKey();

            float now = Time.realtimeSinceStartup;
            if (BaseSteady())
            {
                // Record the moment, never reset it on a plain tick, or the settle window becomes
                // unreachable.
                if (_steadySince < 0f) _steadySince = now;
            }
            else _steadySince = -1f;

            // Everything below runs at most once per TickSeconds.
            if (now < _nextTick) return;
            _nextTick = now + TickSeconds;

            string reason;
            bool soft;
            bool allowed = JoinAllowedNow(out reason, out soft);
            Room room = PhotonNetwork.CurrentRoom;

            // Unknown applies the verdict directly. Closed reopens only after MinReopenGapSeconds,
            // and shuts a room that was reopened from elsewhere. Open closes hard or soft as the
            // verdict says. Closing has several exits: it reopens after the gap, accepts an
            // outside close, or finishes the close when the refusal turns hard, the soft window
            // runs out or no Steam entrant is left on the way.
            switch (_applied)
            {
                case Applied.Unknown:
                    // If the room is already closed, no network call is made: the state is only
                    // recorded as Closed with the close time stamped, so the reopen gap still
                    // applies.
                    if (allowed) Open(reason); else if (room.IsOpen) Close(reason);
                    else { _applied = Applied.Closed; _lastCloseAt = now; _lastReason = reason; Log.Info("join gate: closed (" + reason + ")"); }
                    break;

                case Applied.Closed:
                    // Example: closed at 50.0 s and allowed at 50.6 s, it waits; at 51.0 s or
                    // later Open runs.
                    if (allowed && now - _lastCloseAt >= MinReopenGapSeconds) Open(reason);
                    else if (!allowed && room.IsOpen) Close(reason + "; the room had been reopened outside the gate");
                    break;

                case Applied.Open:
                    // The soft flag from the verdict chooses SoftClose; every other refusal closes
                    // hard.
                    if (!allowed) { if (soft) SoftClose(reason); else Close(reason); }
                    break;

                case Applied.Closing:
                    if (allowed)
                    {
                        // SoftClose stamped _lastCloseAt too, so a reopen from Closing also waits
                        // out the gap counted from the start of the soft close.
                        if (now - _lastCloseAt >= MinReopenGapSeconds) Open(reason);
                    }
                    else if (!room.IsOpen)
                    {
                        _applied = Applied.Closed; // somebody closed it, stop reopening what we hold
                        Log.Info("join gate: CLOSED (" + reason + "; the room was closed outside the gate)");
                    }
                    else if (!soft) Close(reason);
                    else if (now - _closingSince >= SoftCloseMaxSeconds)
                        Close(reason + string.Format("; waited {0:0} s for Steam entrants", SoftCloseMaxSeconds));
                    else if (SteamEntrantsOnTheirWay() == 0)
                        Close(reason + "; no Steam entrant on the way");
                    break;
            }

            // Reasons are compared by value, so a changed loading count in the reason text logs a
            // new line.
            if (reason != _lastReason)
            {
                Log.Debug("join gate: " + (allowed ? "open" : "closed") + " because " + reason);
                _lastReason = reason;
            }
        }

        /// <summary>Not hosting, no room, or back in a menu: forget the applied state.</summary>
        private static void Forget()
        {
            if (_applied != Applied.Unknown) Log.Debug("join gate: idle");
            // Clearing the settle start means JoinAllowedNow cannot pass again until the world has
            // stayed steady for the full delay.
            _applied = Applied.Unknown;
            _steadySince = -1f;
        }

        /// <summary>Host keypress toggle for the whole gate, only while no text input is active.</summary>
        private static void PollLockKey()
        {
            KeyCode key = Cfg.LockToggleKey.Value;
            // KeyCode.None turns the toggle off, and a keypress while a text field has input is
            // ignored.
            if (key == KeyCode.None || !Input.GetKeyDown(key) || !SemiFunc.NoTextInputsActive()) return;
            _locked = !_locked;
            Log.Info("join gate: host " + (_locked ? "locked" : "unlocked") + " late joining for this run");
            // The on-screen notice is best effort; a failure there is swallowed and does not undo
            // the toggle already made.
            try { SemiFunc.UIFocusText(_locked ? "Late joining locked" : "Late joining unlocked", Color.white, Color.white, 2f); }
            catch { }
        }

        private static void Open(string reason)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return;
            // The state is set before the network calls. The Steam steps are wrapped in Safe, so a
            // Steam failure still lets Discord refresh and the missing-lobby sends run.
            _applied = Applied.Open;
            Log.Info("join gate: OPEN (" + reason + ")");
            PhotonNetwork.SetRoomOpen(true);

            // A window that only lets named people in keeps the room out of the public list.
            string sp = Compat.SharePermissionsWhoCanJoin();
            // Example: with FriendsOnly the room opens but stays out of the public list even when
            // advertised; with any other value, visibility follows Advertised().
            bool named = sp == "FriendsOnly" || sp == "InvitesOnly";
            room.IsVisible = Advertised() && !named;

            Safe("Steam unlock", () => UnlockSteam(sp));
            Safe("Steam tag", () =>
            {
                SteamLobbyManager slm = OwnedLobbyManager();
                // Only a lobby this client owns gets the version tag, because OwnedLobbyManager
                // returns null otherwise.
                if (slm != null) slm.currentLobby.SetData(SteamLobbyTag, "1.2.1");
            });
            RefreshDiscord();
            // Runs last, after the room, Steam and Discord state are set.
            SteamLobbySync.SendToAllMissing("gate opened");
        }

        private static void Close(string reason)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return;
            // Close always lands in Closed, from Closing too, and stamps the time that
            // MinReopenGapSeconds is measured from.
            _applied = Applied.Closed;
            _lastCloseAt = Time.realtimeSinceStartup;
            Log.Info("join gate: CLOSED (" + reason + ")");

            PhotonNetwork.SetRoomOpen(false);
            // Also removed from the room list, not only shut.
            room.IsVisible = false;
            Safe("Steam lock", () => { OwnedLobbyManager()?.LockLobby(); });
            RefreshDiscord();
        }

        /// <summary>Hide the room but keep it open for Steam lobby members that are not in it yet,
        /// bounded by <see cref="SoftCloseMaxSeconds"/>.</summary>
        private static void SoftClose(string reason)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return;
            // Falls back to a hard close when soft closing is off in config or the room is already
            // closed, since nobody could still get in.
            if (!Cfg.SoftClose.Value || !room.IsOpen) { Close(reason); return; }
            int entrants = SteamEntrantsOnTheirWay();
            // With no unmatched Steam lobby member, nobody is on the way, so the close is hard.
            if (entrants <= 0) { Close(reason); return; }

            _applied = Applied.Closing;
            // Both stamps are set: _closingSince bounds the soft window and _lastCloseAt holds
            // back a reopen.
            _lastCloseAt = _closingSince = Time.realtimeSinceStartup;
            Log.Info(string.Format("join gate: CLOSING ({0}); {1} player(s) in the Steam lobby are " +
                "not in the room yet, it stays open for them up to {2:0} s", reason, entrants, SoftCloseMaxSeconds));

            room.IsVisible = false; // whoever has the id joins anyway, this is just the listing
            Safe("Steam lock", () => { OwnedLobbyManager()?.LockLobby(); });
            RefreshDiscord();
        }

        /// <summary>Steam lobby members the room has no player for, less the players whose Steam id
        /// is not known yet, floored at zero.</summary>
        private static int SteamEntrantsOnTheirWay()
        {
            try
            {
                SteamLobbyManager slm = OwnedLobbyManager();
                if (slm == null) return 0;
                // Players whose Steam id is not known yet read as 0 and are only counted. Each of
                // them may be one of the unmatched lobby members, so each is subtracted at the
                // end.
                HashSet<ulong> playersById = new HashSet<ulong>();
                int playerIdsNobodyHasYet = 0;
                foreach (Player p in PhotonNetwork.PlayerList)
                {
                    ulong steam = SteamLobbySync.SteamIdOf(p);
                    if (steam != 0UL) playersById.Add(steam);
                    else playerIdsNobodyHasYet++;
                }
                int unmatchedEntrants = 0;
                foreach (Friend member in slm.currentLobby.Members)
                    if (!playersById.Contains(member.Id.Value)) unmatchedEntrants++;
                // Example: 4 lobby members and 3 players, 2 with Steam ids matching members and 1
                // without. That gives 2 unmatched members, less 1 unknown player, so 1.
                return Math.Max(0, unmatchedEntrants - playerIdsNobodyHasYet);
            }
            catch (Exception e)
            {
                Log.Debug("join gate: Steam entrant count failed: " + e.GetBaseException().Message);
                // A failure counts as nobody on the way, which leads the callers to close hard.
                return 0;
            }
        }

        /// <summary>Steam lobby data key carrying the mod version.</summary>
        internal const string SteamLobbyTag = "veltafen.justlatejoin";
        /// <summary>Room custom property, also listed in the lobby.</summary>
        internal const string RoomListTag = "jlj";
        private static string _taggedRoom;

        /// <summary>Adds the tag property to the room and to its lobby-listed properties, once per room.</summary>
        private static void TagRoomList(Room room)
        {
            if (room == null || room.CustomProperties == null || room.Name == _taggedRoom) return;
            // A null listed array is treated as empty.
            string[] listed = room.PropertiesListedInLobby ?? Array.Empty<string>();
            bool hasProperty = room.CustomProperties.ContainsKey(RoomListTag);
            bool isListed = Array.IndexOf(listed, RoomListTag) >= 0;
            // The name is recorded before the early return, so even a room that was already fully
            // tagged is not inspected again on later ticks.
            _taggedRoom = room.Name;
            if (hasProperty && isListed) return;

            if (!hasProperty)
            {
                Hashtable props = new Hashtable();
                props.Add(RoomListTag, "1.2.1");
                room.SetCustomProperties(props);
            }
            if (!isListed)
            {
                // The tag is appended rather than replacing the array, so properties the game
                // already lists stay listed.
                string[] withTag = new string[listed.Length + 1];
                Array.Copy(listed, withTag, listed.Length);
                withTag[listed.Length] = RoomListTag;
                room.SetPropertiesListedInLobby(withTag);
            }
            Log.Debug("join gate: tagged the room for the server list");
        }

        /// <summary>
        /// Logs and swallows any exception from one step, so the surrounding Open or Close carries
        /// on with its remaining steps.
        /// </summary>
        private static void Safe(string what, Action action)
        {
            try { action(); }
            catch (Exception e) { Log.Warn("join gate: " + what + " failed: " + e.GetBaseException().Message); }
        }

        /// <summary>Close an open gate right away (soft where Steam entrants are on their way).</summary>
        internal static void CloseNow(string reason)
        {
            try
            {
                // Acts only on an applied Open whose room is still open. It goes through
                // SoftClose, which itself falls back to a hard close when nobody is on the way.
                if (!Net.IsHost || _applied != Applied.Open) return;
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || !room.IsOpen) return;
                SoftClose(reason);
                // Stores the reason so the next Tick does not log it again as a change.
                _lastReason = reason;
            }
            catch (Exception e) { Log.Warn("join gate: immediate close failed: " + e.GetBaseException().Message); }
        }

        // Only rooms in the random matchmaking pool are advertised.
        internal static bool Advertised()
        {
            GameManager gm = GameManager.instance;
            // Without a GameManager, nothing counts as advertised.
            return gm != null && gm.connectRandom;
        }

        internal static void UnlockSteam(string spPolicy)
        {
            SteamLobbyManager slm = OwnedLobbyManager();
            if (slm == null) return;
            // The named-only policies make the Steam lobby friends-only or private, and joinable,
            // instead of using the manager's unlock.
            if (spPolicy == "FriendsOnly" || spPolicy == "InvitesOnly")
            {
                if (spPolicy == "FriendsOnly") slm.currentLobby.SetFriendsOnly();
                else slm.currentLobby.SetPrivate();
                slm.currentLobby.SetJoinable(true);
                return;
            }
            // Any other policy unlocks through the manager, passing whether the room is
            // advertised.
            slm.UnlockLobby(Advertised());
        }

        /// <summary>The lobby manager, but only while this client owns an active Steam lobby;
        /// null otherwise.</summary>
        internal static SteamLobbyManager OwnedLobbyManager()
        {
            try
            {
                SteamLobbyManager slm = SteamLobbyManager.instance;
                // A missing manager, an invalid Steam client, an invalid lobby id or any Steam
                // exception yields null, which callers treat as having no Steam lobby.
                if (slm == null || !SteamClient.IsValid || !slm.currentLobby.Id.IsValid) return null;
                return slm.currentLobby.IsOwnedBy(SteamClient.SteamId) ? slm : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Push the Discord rich presence now, so the join secret follows the gate.
        /// </summary>
        private static void RefreshDiscord()
        {
            try
            {
                DiscordManager dm = DiscordManager.instance;
                if (dm != null) dm.RefreshDiscordRichPresence();
            }
            catch (Exception e) { Log.Debug("discord refresh failed: " + e.GetBaseException().Message); }
        }

        /// <summary>Called from the RunManager.ChangeLevel prefix: the window is closed at the scene
        /// boundary and decided again from the new scene.</summary>
        internal static void OnChangeLevel()
        {
            // A run that is already restarting is left alone here.
            if (!Net.IsHost) return;
            Room room = PhotonNetwork.CurrentRoom;
            RunManager run = RunManager.instance;
            if (room == null || run == null || run.restarting) return;

            _steadySince = -1f; // any handoff restarts the settle window behind it
            // In a menu only an open room is closed; the state itself is left for Tick, which
            // idles the gate there.
            if (SemiFunc.RunIsLobbyMenu() || SemiFunc.MenuLevel())
            {
                if (room.IsOpen) Close("leaving the lobby menu with the room still open");
                return;
            }

            // Closes unless the gate is already Closed with its room shut. This ends a Closing
            // soft window at the scene boundary and shuts a room opened from elsewhere.
            if (_applied != Applied.Closed || room.IsOpen)
                Close("level change");
        }

        /// <summary>Closes the room through SetRoomOpen for the restart deferral.</summary>
        internal static void ReCloseForPersistence()
        {
            // Unlike Close, this leaves the Steam lobby untouched; only the Photon room and its
            // visibility change.
            if (PhotonNetwork.CurrentRoom == null) return;
            PhotonNetwork.SetRoomOpen(false);
            PhotonNetwork.CurrentRoom.IsVisible = false;
            bool wasOpen = _applied == Applied.Open;
            // In the lobby menu the state becomes Unknown, so the gate starts over later.
            // Elsewhere it becomes Closed, with the reopen gap starting now.
            _applied = SemiFunc.RunIsLobbyMenu() ? Applied.Unknown : Applied.Closed;
            _lastCloseAt = Time.realtimeSinceStartup;
            // Discord is refreshed only if the gate was Open, the one state in which the
            // transpiled check offered the join secret.
            if (wasOpen) RefreshDiscord();
        }
    }

    /// <summary>
    /// Holds the restart until the server confirms the room close, so run objects are destroyed
    /// the persistent way; gives up after <see cref="GiveUpSeconds"/>.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.RestartScene))]
    internal static class GateDeferDestroyRunObjects
    {
        /// <summary>
        /// Real time of the first deferral for the current restart, -1 when none.
        /// </summary>
        private static float _deferSince = -1f;
        /// <summary>
        /// Once set, the current restart is no longer deferred; both fields are cleared when a call
        /// sees no host restart in progress.
        /// </summary>
        private static bool _gaveUp;
        /// <summary>Short enough that a server that never answers cannot hang the restart.</summary>
        private const float GiveUpSeconds = 3f;

        /// <summary>
        /// Each call that returns false skips RestartScene for that call. A call more than
        /// GiveUpSeconds after the first deferral lets it run instead.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(RunManager __instance, bool __runOriginal)
        {
            // Honours a veto from an earlier prefix.
            if (!__runOriginal) return false;
            try
            {
                // Outside an active, unfinished host restart, the deferral state is reset and the
                // original runs.
                if (!Net.IsHost || __instance == null || !__instance.restarting || __instance.restartingDone)
                {
                    _deferSince = -1f;
                    _gaveUp = false;
                    return true;
                }
                // Only the game over and the return to the lobby menu defer.
                if ((!__instance.gameOver && !(!__instance.lobbyJoin && SemiFunc.RunIsLobbyMenu()))
                    || _gaveUp) return true;
                // Without a room, a running message queue or persistent-object support, there is
                // nothing to wait for.
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || !PhotonNetwork.IsMessageQueueRunning || !PhotonNetwork.PersistentObjectsSupported())
                    return true;

                // The restart goes ahead once both the library flag and the room's own open flag
                // show the room closed.
                bool serverConfirmed = PhotonNetwork.persistentObjectsRoomClosed && !room.IsOpen;
                if (serverConfirmed) return true;

                float now = Time.realtimeSinceStartup;
                if (_deferSince < 0f)
                {
                    _deferSince = now;
                    // The close is requested only when the room still reads open or no close
                    // request is pending; otherwise this call only waits.
                    if (room.IsOpen || PhotonNetwork.persistentObjectsCloseRequest == null)
                    {
                        // Route through SetRoomOpen so the close request is issued.
                        GateController.ReCloseForPersistence();
                        Log.Info("restart deferred: closing the room through SetRoomOpen so run objects are destroyed the persistent way");
                    }
                    else Log.Debug("restart deferred: waiting for the server to confirm the room close");
                }
                // Example: first deferral at 10.0 s; a call at 12.0 s still defers, and a call at
                // 13.1 s gives up and lets the restart run.
                if (now - _deferSince > GiveUpSeconds)
                {
                    _gaveUp = true;
                    Log.Warn("the server did not confirm the room close in time; restarting anyway (voice objects will be re-created)");
                    return true;
                }
                return false; // defer until the server confirms the close
            }
            catch (Exception e)
            {
                Log.Warn("restart deferral failed: " + e.GetBaseException().Message);
                // A failure in the deferral never blocks the restart.
                return true;
            }
        }
    }

    /// <summary>
    /// Lets the host offer the Discord join secret mid run: the single RunIsLobbyMenu call in
    /// RefreshDiscordRichPresence is replaced by a check that also allows it while the gate is open.
    /// </summary>
    [HarmonyPatch(typeof(DiscordManager), nameof(DiscordManager.RefreshDiscordRichPresence))]
    internal static class GateDiscordJoinSecret
    {
        /// <summary>
        /// If either lookup yields null, the transpiler leaves the method unchanged and logs a
        /// warning.
        /// </summary>
        private static readonly MethodInfo RunIsLobbyMenu =
            AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.RunIsLobbyMenu));

        private static readonly MethodInfo Replacement =
            AccessTools.Method(typeof(GateDiscordJoinSecret), nameof(JoinSecretAllowed));

        /// <summary>
        /// The IL is patched only when exactly one call to RunIsLobbyMenu is found; zero or several
        /// leave it as is. The replacement is a parameterless static method returning bool, like
        /// the call it replaces, so the evaluation stack is unchanged.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            List<CodeInstruction> gate = new List<CodeInstruction>();
            foreach (CodeInstruction ci in code)
                if (RunIsLobbyMenu != null && ci.Calls(RunIsLobbyMenu)) gate.Add(ci);
            if (gate.Count == 1 && Replacement != null) gate[0].operand = Replacement;
            else Log.Warn(string.Format("Discord join secret: found {0} RunIsLobbyMenu calls (expected 1); the mid-run Discord Join button stays off", gate.Count));
            return code;
        }

        private static bool JoinSecretAllowed()
        {
            // In the lobby menu the vanilla behaviour is kept; mid run the secret is offered only
            // to the host with the gate Open, not Closing. Any exception hides it.
            try { return SemiFunc.RunIsLobbyMenu() || (Net.IsHost && GateController.IsOpen); }
            catch { return false; }
        }
    }

}
