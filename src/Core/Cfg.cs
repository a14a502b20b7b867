/*
 * Declares the mod's settings as static BepInEx config entries, and Bind registers each one with a
 * section, key, default and description on the plugin's ConfigFile. Every field stays null until
 * Bind has run, so Bind must come before any code reads a .Value. Readers use the live entries;
 * CatchUpRunner, for example, reads RpcsPerFrame.Value at the start of each stage, so an edit
 * takes effect at the next stage. The section and key strings, not the field names, identify each
 * setting in the file, so renaming one leaves a user's saved value behind and starts again from
 * the default.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace LateJoin.Core
{
    /// <summary>
    /// Static holder with no instance state; every member is assigned together in Bind.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Every one of these defaults to true except Verbose, which defaults to false; each is an
        /// independent switch, and Bind enforces none of the dependencies the descriptions mention.
        /// </summary>
        internal static ConfigEntry<bool> Enabled,
            AllowInTruck, AllowInShop, AllowInLevel, CloseWhenAllExtracted, CloseWhenAllDead,
            SoftClose, KickBlockingJoiner,
            EarlyStartRelease, RejoinKeepsDeath,
            HoldLoadingScreen, StatsCache, BroomBreak, HeadCosmeticsCache, HeadSetupRepair,
            ClownFanout, FloorWithhold, ExtractionReplay, FogTour, VehicleRebuild,
            BlenderPop, PropSwitchGhost, MapToolSync, GrabUpgrades, EnemyTargetCache,
            TumbleRefresh, VoiceMixerRepair, HotbarGuard, AvoidBadServers,
            LoadingWatchdog, GhostRepair, QuietLateRpcs, SpeechSynthGuard, ClientFixes, Verbose,
            IgnorePendingInArenaAndTruck, JoinDiagnostics, JoinRecordFile, DropStreakNotice;
        /// <summary>
        /// MaxLoadingJoiners defaults to 0, which its description defines as no limit. RpcsPerFrame
        /// defaults to 8, and CatchUpRunner.RunStage raises anything below 1 to 1, so 0 or a
        /// negative value still sends one message per frame instead of stalling.
        /// </summary>
        internal static ConfigEntry<int> MaxLoadingJoiners, RpcsPerFrame;
        /// <summary>
        /// Seconds, as floats. BlockingGraceSeconds is meant to be read through the clamped
        /// BlockingGrace property below; Bind sets no range for any of them.
        /// </summary>
        internal static ConfigEntry<float> ReopenDelaySeconds, BlockingGraceSeconds,
            InSceneTimeout, GeneratedTimeout, JoinedTimeout, HoldMaxSeconds;
        /// <summary>
        /// The KeyCode.None default leaves the lock toggle unbound until a user picks a key.
        /// </summary>
        internal static ConfigEntry<KeyCode> LockToggleKey;
        /// <summary>
        /// The field name differs from its config key, SpawnLocation, and the key is what the file
        /// stores.
        /// </summary>
        internal static ConfigEntry<SpawnLocation> Spawn;
        /// <summary>
        /// Stored under the key TimeoutAction with Exclude as the default.
        /// </summary>
        internal static ConfigEntry<TimeoutAction> OnTimeout;
        /// <summary>
        /// Kept as the raw text the user typed; nothing here splits or checks it, and the empty
        /// default refuses no server.
        /// </summary>
        internal static ConfigEntry<string> AvoidServers;

        /// <summary>
        /// Clamps BlockingGraceSeconds to 0 through 12 on every read, matching the at-most-12 limit
        /// in its description: 8 stays 8, 20 becomes 12 and -5 becomes 0. Reading the raw entry
        /// instead would let an edited file go past that cap.
        /// </summary>
        internal static float BlockingGrace => Mathf.Clamp(BlockingGraceSeconds.Value, 0f, 12f);

        /// <summary>
        /// Registers every entry. BepInEx keeps a value already saved under the same section and
        /// key and uses the default only for a new entry, so changing a default here does not
        /// change existing users' files.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // The only entry in the General section.
            Enabled = c.Bind("General", "Enabled", true, "Turn the mod off completely (restart required).");

            AllowInTruck = c.Bind("Join", "AllowInTruck", true,
                "Host: keep the game joinable in the truck between levels.");
            AllowInShop = c.Bind("Join", "AllowInShop", true,
                "Host: keep the game joinable in the shop.");
            AllowInLevel = c.Bind("Join", "AllowInLevel", true,
                "Host: keep the game joinable during a level in progress.");
            CloseWhenAllExtracted = c.Bind("Join", "CloseWhenAllExtracted", true,
                "Host: close the game once every extraction point is done "
                + "(the level is about to end).");
            CloseWhenAllDead = c.Bind("Join", "CloseWhenAllDead", true,
                "Host: close the game while everybody is dead, so a joiner cannot cancel "
                + "the game over.");
            // 0 is the no-limit value; its description also says the game still closes for a stuck
            // build whatever this number is.
            MaxLoadingJoiners = c.Bind("Join", "MaxLoadingJoiners", 0,
                "Host: how many players may be loading in at the same time; 0 = no limit. "
                + "Several can join at once: one who enters while another is still building the "
                + "level only plays a few seconds without fog and music until that one is done. "
                + "The game still closes while a joiner's build looks stuck (frozen, crawling or "
                + "over 45 s), or while everyone is already waiting for one.");
            // The 15 s window is stated only in this description text and Bind passes no value for
            // it, so the text must be kept in step with whatever code enforces that limit.
            SoftClose = c.Bind("Join", "SoftClose", true,
                "Host: when the game closes only because a joiner is loading or every "
                + "extraction is done, first hide and lock the Steam lobby and keep the room "
                + "itself open for up to 15 s, until anyone already let into the Steam lobby "
                + "has arrived. Without this, a friend who clicked Join Game in that moment "
                + "gets a \"game closed\" popup.");
            // A float, so fractions such as 1.5 are accepted; the default is 3.
            ReopenDelaySeconds = c.Bind("Join", "ReopenDelaySeconds", 3f,
                "Host: seconds to wait after a level is fully generated before it becomes "
                + "joinable.");
            // Its description names files under BepInEx/JustLateJoin and ties it to
            // Debug.JoinRecordFile, which is bound further down under the Debug section with the
            // key JoinRecordFile.
            AvoidBadServers = c.Bind("Join", "AvoidBadServers", true,
                "Host: when you create a public lobby and Photon puts it on a game server "
                + "where joining players kept losing their connection in your earlier lobbies "
                + "(see BepInEx/JustLateJoin/servers.txt), ask Photon for another server, up "
                + "to 5 times. The same for the lobby's voice chat server (up to 3 times, 8 s "
                + "apart, see voice-servers.txt). Needs Debug.JoinRecordFile.");
            AvoidServers = c.Bind("Join", "AvoidServers", "",
                "Host: Photon game servers to refuse for a new public lobby and its voice "
                + "chat, whatever their record: address prefixes separated by commas, for "
                + "example 203.0.113 (a whole subnet) or 203.0.113.59 (one server). "
                + "Empty = none.");
            // Offers no way to bind a key combination; one KeyCode only.
            LockToggleKey = c.Bind("Join", "LockToggleKey", KeyCode.None,
                "Host: key that locks/unlocks late joining for the current run. None = no key.");
            // Works with BlockingGraceSeconds, which sets how long a joiner may hold the others'
            // level setup before this kicks it.
            KickBlockingJoiner = c.Bind("Join", "KickBlockingJoiner", true,
                "Host: kick a joiner that never reported its level modules while it alone "
                + "holds other players' level setup (fog, colour grading and music), or once "
                + "it timed out without building the level (it keeps the game closed and "
                + "would stall the next level).");
            // Bound with a default of 8 but read through BlockingGrace, so a value above 12 in the
            // file acts as 12 even though the file still shows the larger number.
            BlockingGraceSeconds = c.Bind("Join", "BlockingGraceSeconds", 8f,
                "Host: seconds a joiner may hold the other players' level setup on its own "
                + "before KickBlockingJoiner removes it (at most 12). A joiner whose scene "
                + "never came up in this level is kicked 40-45 s into it (the others play "
                + "without fog and music until then); one that is still building the level is "
                + "kicked only after it timed out.");
            // When off, its description says the release waits for the joiner's timeout instead.
            EarlyStartRelease = c.Bind("Join", "EarlyStartRelease", true,
                "Host: when only a loading joiner's avatar keeps everyone on the level-start "
                + "loading screen, mark its loading as done after a few seconds (vanilla "
                + "offers 'Press Back to exit' 15 s in). Off = only after the joiner timed out.");

            // Section Spawn, key SpawnLocation; the enum's Truck value is the default.
            Spawn = c.Bind("Spawn", "SpawnLocation", SpawnLocation.Truck,
                "Host: where a late joiner appears. Truck = the level's normal spawn points. "
                + "NearHost = next to the host.");
            RejoinKeepsDeath = c.Bind("Spawn", "RejoinKeepsDeath", true,
                "Host: a player who died in this level and rejoins it stays dead (spectating), "
                + "as if they had never left. Off = they come back alive.");

            // Read once when a joiner's catch-up stage starts: with the default 8 and no empty
            // markers, a stage of 20 messages goes out as 8, 8 and 4 over three frames, since the
            // runner yields only after a full budget.
            RpcsPerFrame = c.Bind("Advanced", "RpcsPerFrame", 8,
                "Host: catch-up messages sent to a joiner per frame. Lower it if the host "
                + "hitches when someone joins.");
            // The three timeout defaults are 120, 120 and 60 seconds, for loading the scene,
            // building the level and finishing the join.
            InSceneTimeout = c.Bind("Advanced", "InSceneTimeoutSeconds", 120f,
                "Host: seconds a joiner may take to load the scene before the timeout action.");
            // Its description says the build phase gets twice this, 240 s at the default; Bind
            // does not apply that doubling, so the text depends on the code that reads this entry.
            GeneratedTimeout = c.Bind("Advanced", "GeneratedTimeoutSeconds", 120f,
                "Host: seconds a joiner may take to build the level after loading the scene. "
                + "The building phase itself gets twice this (it has no progress signal; "
                + "slow machines need up to 2 minutes).");
            JoinedTimeout = c.Bind("Advanced", "JoinedTimeoutSeconds", 60f,
                "Host: seconds a joiner may take to finish joining after the level is built.");
            // Exclude is the default and only stops the wait; Kick removes the joiner as well.
            OnTimeout = c.Bind("Advanced", "TimeoutAction", TimeoutAction.Exclude,
                "Host: Exclude = stop waiting for a stuck joiner. Kick = also kick them.");

            // Vanilla section: host-side work for joiners without the mod, each a separate toggle
            // that can be turned off alone.
            HoldLoadingScreen = c.Bind("Vanilla", "HoldLoadingScreen", true,
                "Host: hold a vanilla joiner's loading screen while catch-up that would look "
                + "odd runs; up to HoldMaxSeconds longer.");
            // The description caps this at 11 s minus the round trip, but Bind sets no cap, so a
            // larger value in the file passes through unchanged here.
            HoldMaxSeconds = c.Bind("Vanilla", "HoldMaxSeconds", 10f,
                "Host: most seconds a vanilla joiner's loading screen is held after its level "
                + "is built. Capped at 11 s minus the round trip (the game offers "
                + "'Press Back to exit' 15 s after that).");
            StatsCache = c.Bind("Vanilla", "StatsCache", true,
                "Host: cache the level-start stats for joiners, so their charging-station "
                + "crystals and charge bar are right.");
            BroomBreak = c.Bind("Vanilla", "BroomBreak", true,
                "Host: show a vanilla joiner the wizard broom of a box that was already "
                + "broken open.");
            HeadCosmeticsCache = c.Bind("Vanilla", "HeadCosmeticsCache", true,
                "Host: cache other players' death-head cosmetics for joiners.");
            HeadSetupRepair = c.Bind("Vanilla", "HeadSetupRepair", true,
                "Host: show a dead player to a vanilla joiner as dead (not a standing ghost "
                + "with a live voice).");
            ClownFanout = c.Bind("Vanilla", "ClownFanout", true,
                "Host: keep clown nose-honk counts exact for vanilla joiners (sends the honk "
                + "to each player separately).");
            FloorWithhold = c.Bind("Vanilla", "FloorWithhold", true,
                "Host: hold back breakable-floor breaks from a joiner that is still loading "
                + "and replay them once it can apply them (no errors, no double break).");
            ExtractionReplay = c.Bind("Vanilla", "ExtractionReplay", true,
                "Host: show a vanilla joiner the map floors and tax counter of extraction "
                + "points that are already done.");
            FogTour = c.Bind("Vanilla", "FogTour", true,
                "Host: reveal the already explored map rooms to a vanilla joiner while its "
                + "loading screen is held.");
            VehicleRebuild = c.Bind("Vanilla", "VehicleRebuild", true,
                "Host: show a vanilla joiner a vehicle that is already wrecked as wrecked.");
            PropSwitchGhost = c.Bind("Vanilla", "PropSwitchGhost", true,
                "Host: where a valuable was taken before a vanilla player joined, show them the "
                + "same empty spot as everyone else instead of the furniture or decor that only "
                + "appears when no valuable spawned there. Done with a short-lived copy of the "
                + "taken valuable, sent only to the joiner behind its loading screen.");
            MapToolSync = c.Bind("Vanilla", "MapToolSync", true,
                "Host: show a joiner the map tool of players who already have their map out "
                + "(otherwise it looks put away until they next open it).");
            BlenderPop = c.Bind("Vanilla", "BlenderPop", true,
                "Host: show a vanilla joiner a blender that already popped as popped.");
            GrabUpgrades = c.Bind("Vanilla", "GrabUpgrades", true,
                "Host: give a vanilla player who rejoins their own grab strength, throw and "
                + "range upgrades.");
            EnemyTargetCache = c.Bind("Vanilla", "EnemyTargetCache", true,
                "Host: cache enemy target registration so a vanilla joiner's enemies know the "
                + "players already here.");
            TumbleRefresh = c.Bind("Vanilla", "TumbleRefresh", true,
                "Host: refresh other players' tumble launch level for a vanilla joiner "
                + "(cosmetic).");
            VoiceMixerRepair = c.Bind("Vanilla", "VoiceMixerRepair", true,
                "Host: make sure a vanilla joiner hears players who joined earlier in the same "
                + "level (re-applies their voice with a hidden revive message).");
            // Off keeps vanilla hotbar handling; on, the host steps in only after a second item
            // goes into a slot that already holds one.
            HotbarGuard = c.Bind("Vanilla", "HotbarGuard", true,
                "Host: watch the hotbar of a joiner without the mod in the level they joined "
                + "into. A late join can skip registering their hotbar slots; then an item put "
                + "into a slot disappears until the next level. Their hotbar works normally "
                + "until the host has proof it is broken (they try to store a second item in a "
                + "slot that already holds one): then the host gives the hidden items back and "
                + "answers no more hotbar requests from them in that level. Off = vanilla "
                + "behaviour.");
            LoadingWatchdog = c.Bind("Vanilla", "LoadingWatchdog", true,
                "Host: re-send the other players' 'loading done' messages (at most twice) to a "
                + "joiner whose loading screen seems stuck.");
            GhostRepair = c.Bind("Vanilla", "GhostRepair", true,
                "Host: when a player's game still uses an object that is already gone for "
                + "everyone else (a leftover copy), remove that copy on their side only.");

            // Bound under section Client with key Fixes, so the file shows it as Fixes under
            // Client, not as ClientFixes.
            ClientFixes = c.Bind("Client", "Fixes", true,
                "Fixes that help this machine when it joins someone else's game late (the "
                + "host does not need them, but they make joining smoother). Restart "
                + "required.");
            // The section string, not its place in Bind after the Client entry, puts this one in
            // Advanced.
            IgnorePendingInArenaAndTruck = c.Bind("Advanced", "IgnorePendingInArenaAndTruck", true,
                "Host: arena game over, crown and race winner, and truck departure ignore late "
                + "joiners who are still loading or timed out.");
            // The Debug section begins here; these entries shape logging and diagnostics.
            QuietLateRpcs = c.Bind("Debug", "QuietLateRpcs", true,
                "Host: do not log the game's 'this PhotonView does not exist' warning for "
                + "messages about an object the host destroyed earlier in this level "
                + "(players' games send them before the destroy reaches them). One summary "
                + "line per level instead.");
            // Described for this machine rather than the host, unlike most entries.
            SpeechSynthGuard = c.Bind("Debug", "SpeechSynthGuard", true,
                "This machine: stop the text-to-speech 'IndexOutOfRangeException: index + "
                + "length > size' error (a bug in the game's speech library) by clamping its "
                + "buffer clear. Restart required.");
            // The only toggle defaulting to false; its key is VerboseLogging, not the field name.
            Verbose = c.Bind("Debug", "VerboseLogging", false,
                "Log every catch-up step.");
            // JoinRecordFile and DropStreakNotice each say they need this, yet each is bound as
            // its own bool; Cfg does not enforce the dependency.
            JoinDiagnostics =
                c.Bind("Debug", "JoinDiagnostics", true,
                    "Host: count what each joiner sends and log one summary line when they "
                    + "leave (time in room, messages received, phases, room state). "
                    + "Restart required for the room-cache tally.");
            // AvoidBadServers in turn needs this file record per its description, a chain from
            // AvoidBadServers through JoinRecordFile to JoinDiagnostics that nothing here checks.
            JoinRecordFile =
                c.Bind("Debug", "JoinRecordFile", true,
                    "Host: also append the join and leave lines to "
                    + "BepInEx/JustLateJoin/joins-YYYYMMDD.log (kept 7 days), so a game "
                    + "restart does not lose them. Needs JoinDiagnostics.");
            // Last entry bound; a new setting needs both a field above and a Bind call here, or
            // its field stays null.
            DropStreakNotice =
                c.Bind("Debug", "DropStreakNotice", true,
                    "Host: show a notice when several new players in a row leave within "
                    + "seconds without sending anything; recreating the lobby usually fixes "
                    + "that room. Needs JoinDiagnostics.");
        }
    }
}
