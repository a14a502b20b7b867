/*
 * Checks what a host sends a late joiner so that the joiner's copy of a running level matches the
 * host's, covering layout, world state, enemies, item and valuable states, gimmicks, prop switches
 * and wrecks. Each test sets fields on scene components through Obj and runs Join so the joiner
 * passes every stage. It then compares the ordered RPC strings from Sent, the mod-channel messages
 * from ModMessages or the raw events from Raw with the expected catch-up. Lines without a "#actor"
 * suffix are RPCs not sent to one player, such as changes made live while the joiner enters. Tests
 * use them to show that a change the joiner saw live gets no copy. Several tests then switch one
 * feature off with Boot.Set and join again to show the difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using LateJoin.Example;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace LateJoin.Tests;

// J24 level layout, J30 world, J31 enemies, J32 valuables and sticky states, J38 gimmicks,
// J39 prop switches, J40 wrecks: what a late joiner is sent of the level the host already shows.
public class WorldTests : GameTest
{
    /// <summary>
    /// xUnit builds a new test-class instance for every test, so each test starts from its own
    /// hosting game.
    /// </summary>
    readonly Game g;

    public WorldTests() { g = Game.Hosting(); }

    /// <summary>
    /// The second of engine time lets the level settle before a test adds objects to it.
    /// </summary>
    void HostLevel() { g.StartLevel(); Engine.Run(1f); }

    /// <summary>
    /// Creates the scene component through the game helper and applies set before returning, so the
    /// state is in place before anyone joins.
    /// </summary>
    T Obj<T>(string name, Action<T> set = null) where T : Component
    {
        var c = g.Scene<T>(name);
        set?.Invoke(c);
        return c;
    }

    // A joiner enters (announcing the mod first when modded) while `entered` happens on the host,
    // then goes through every stage as a joining game does.
    Player Join(string name, bool modded = false, Action entered = null)
    {
        // Each joiner's id is the base plus the current player count plus one, so joiners in one
        // test differ; with two players already present the next id ends in 03. A modded joiner
        // announces before the caller's action runs. The 2.5 seconds of engine time let the
        // catch-up finish.
        var p = g.LateJoiner(name, 76561190000000000 + (ulong)g.Room.PlayerCount + 1, entered: q => { if (modded) Announce(q); entered?.Invoke(); });
        Engine.Run(2.5f);
        return p;
    }

    /// <summary>
    /// Formats arrays recursively as bracketed, comma-joined lists and null as "null"; an object
    /// array of 2, "L" and int[] {5,6} shows as "[2,L,[5,6]]".
    /// </summary>
    static string Show(object a) => a is Array arr ? "[" + string.Join(",", arr.Cast<object>().Select(Show)) + "]" : a?.ToString() ?? "null";

    // The RPCs sent on these objects' views, in order: "Name.Method(args) #actor" (no actor: not to one player).
    static string[] Sent(params Component[] on)
    {
        // Lookup set of the views' ids; RPCs on any of them are returned in wire-log order, with a
        // "#actor" suffix only when sent to one player.
        var ids = on.Select(c => c.GetComponent<PhotonView>().ViewID).ToHashSet();
        return Wire.Log.Where(r => r.Kind == WireKind.Rpc && ids.Contains(r.ViewID))
            .Select(r => $"{r.ViewName}.{r.Method}({string.Join(",", r.Args.Select(Show))}){(r.To != null ? " #" + r.To.ActorNumber : "")}")
            .ToArray();
    }

    // Mod-channel messages to the actor: kind, then the payload.
    static List<(byte Kind, object Payload)> ModMessages(Player p) => Wire.Events(197)
        .Where(r => r.TargetActors != null && r.TargetActors.SequenceEqual(new[] { p.ActorNumber }))
        .Select(r => (Kind: (byte)((object[])r.Content)[1], Payload: ((object[])r.Content)[2])).ToList();

    // Raw events of this code sent to the actor alone.
    static List<Hashtable> Raw(byte code, Player p) => Wire.Events(code)
        .Where(r => r.TargetActors != null && r.TargetActors.SequenceEqual(new[] { p.ActorNumber })).Select(r => (Hashtable)r.Content).ToList();

    [Fact]
    public void J24_layout_goes_to_the_joiner_in_order_and_modules_set_live_are_not_replayed()
    {
        HostLevel();
        // levelsCompleted becomes UpdateLevelRPC's second argument and ModulesSpawnedTarget
        // becomes ModuleAmountRPC(3).
        g.Run.levelsCompleted = 2;
        g.Level.ModulesSpawnedTarget = 3;
        g.Valuables.setupComplete = true;
        var a = Obj<Module>("A", m => m.ModuleConnectionSet(true, false, true, false, true));
        // A mega module is replayed through the mega RPC with its nine flags rather than the
        // five-flag one.
        var mega = Obj<Module>("Mega", m => { m.type = Module.Type.Mega; m.ConnectingTopRight = m.ConnectingLeftBot = true; m.ModuleConnectionSetMega(); });
        var late = Obj<Module>("Late");
        Engine.Step();
        // Late's connection is set while Ann enters, and the expected list has no entry for Late
        // at all.
        var p = Join("Ann", entered: () => late.ModuleConnectionSet(false, true, false, false, false));

        // Ann is actor 2. The two broadcasts come from her join, then her level, module count,
        // connections, volume setup and navmesh follow in this order.
        Assert.Equal(new[]
        {
            "Level Generator.ModulesReadyRPC()", "Level Generator.PlayerSpawnedRPC()",
            $"Run Manager.UpdateLevelRPC({g.Levels[0].name},2,False) #2",
            "Level Generator.ModuleAmountRPC(3) #2",
            "A.ModuleConnectionSetRPC(True,False,True,False,True) #2",
            "Mega.ModuleConnectionSetMegaRPC(True,False,False,False,False,False,False,True,False) #2",
            "Valuable Director.VolumesAndSwitchSetupRPC() #2",
            "Level Generator.NavMeshSetupRPC() #2",
        }, Sent(g.Run, g.Level, a, mega, late, g.Valuables));
    }

    [Fact]
    public void J30_world_state_is_replayed_in_step_order_and_a_discovery_seen_live_is_not()
    {
        HostLevel();
        g.Round.haulGoal = 5000; g.Round.totalHaul = 1200;
        var vase = Obj<ValuableObject>("Vase", v => { v.dollarValueSet = true; v.dollarValueCurrent = 300; v.discovered = true; });
        var seen = Obj<ValuableObject>("Seen");
        // An enemy in the spawned list that is not spawned gets a DespawnRPC for the joiner.
        var gone = Obj<EnemyParent>("Gone", x => x.Spawned = false);
        g.Enemies.enemiesSpawned.Add(gone);
        var tool = Obj<ItemAttributes>("Tool", x => x.value = 40);
        // These fields map to BatteryFullPercentChangeRPC(3,False,50,False), followed by
        // BatteryToggleRPC(True).
        var battery = Obj<ItemBattery>("Battery", x => { x.batteryLifeInt = 3; x.batteryLife = 50f; x.batteryActive = true; });
        var mine = Obj<ItemMine>("Mine", x => x.state = ItemMine.States.Armed);
        var door = Obj<PhysGrabHinge>("Door", x => x.closed = false);
        var box = Obj<ItemValuableBox>("Box");
        g.Round.dollarHaulList.Add(vase.gameObject); g.Round.valuableBoxHaulList.Add(box);
        // A screen caught mid-typing sends the initialize RPC, then the page's whole line rather
        // than the partly typed text, then the chat box state.
        var screen = Obj<TruckScreenText>("Truck Screen", t =>
        {
            t.started = t.isTyping = true;
            t.textMesh = t.gameObject.AddComponent<TextMeshProUGUI>();
            t.textMesh.text = "Taxman: Hello cr";
            t.pages.Add(new TruckScreenText.TextPage { textLines = { new TruckScreenText.TextLine { text = "Hello crew" } } });
            t.currentCharIndex = 8;
            t.playerChatBoxState = TruckScreenText.PlayerChatBoxState.Typing;
        });
        var stand = Obj<UpgradeStand>("Stand", x => { x.isBroken = true; x.currentState = UpgradeStand.State.Broken; x.rerollCount = 2; });
        var walkieBox = Obj<ItemWalkieBox>("Walkie Box");
        var w1 = Obj<ItemWalkieTalkie>("Walkie 1");
        var w2 = Obj<ItemWalkieTalkie>("Walkie 2");
        // Linked live before Ann joins: the broadcast appears first and the same link is sent
        // again to her. The expected strings rely on the second walkie's id being w + 1.
        walkieBox.photonView.RPC(nameof(ItemWalkieBox.LinkWalkiesRPC), RpcTarget.All, w1.photonView.ViewID, w2.photonView.ViewID, 1);
        var tv = Obj<FlatScreenTV>("TV", x => x.broken = true);
        // A floor broken before the join is replayed as Break and then BreakPhysical.
        var floor = Obj<BreakableFloor>("Floor", x => x.StateSet(BreakableFloor.State.Break));
        var cart = Obj<MineCart>("Cart", x => x.minecartHP = 40);
        int w = w1.photonView.ViewID;

        // Seen is discovered while Ann enters, so its DiscoverRPC is only the broadcast, whereas
        // Vase, discovered earlier, gets a copy sent to her.
        Join("Ann", entered: () => seen.photonView.RPC(nameof(ValuableObject.DiscoverRPC), RpcTarget.All));

        Assert.Equal(new[]
        {
            $"Walkie Box.LinkWalkiesRPC({w},{w + 1},1)", "Floor.StateSetRPC(Break)", "Seen.DiscoverRPC()",
            "Round Director.StartRoundRPC(5000) #2", "Pun Manager.SyncHaul(1200) #2",
            "Vase.DollarValueSetRPC(300) #2", "Vase.DiscoverRPC() #2", "Gone.DespawnRPC() #2", "Tool.GetValueRPC(40) #2",
            "Battery.BatteryFullPercentChangeRPC(3,False,50,False) #2", "Battery.BatteryToggleRPC(True) #2",
            "Mine.StateSetRPC(2) #2", "Door.OpenImpulseRPC() #2",
            "Vase.AddToDollarHaulListRPC() #2", "Box.AddToExtractionHaulRPC() #2",
            "Truck Screen.InitializeTextTypingRPC() #2", "Truck Screen.MessageSendCustomRPC(,: Hello crew) #2",
            "Truck Screen.PlayerChatBoxStateUpdateRPC(Typing) #2",
            "Stand.SetBrokenRPC() #2", "Stand.StateSetRPC(1) #2", "Stand.SyncRerollCountRPC(2) #2",
            $"Walkie Box.LinkWalkiesRPC({w},{w + 1},1) #2",
            "TV.BrokenOrNotRPC(True) #2", "Floor.StateSetRPC(Break) #2", "Floor.StateSetRPC(BreakPhysical) #2", "Cart.MinecartHPRPC(40) #2",
        }, Sent(g.Round, g.Pun, vase, seen, gone, tool, battery, mine, door, box, screen, stand, walkieBox, w1, w2, tv, floor, cart)
            .Where(s => !s.Contains("ReceiveSyncData") && !s.Contains("ExtractionPoints")));
        // Last, every view sends its full state again: the host's unchanged avatar a second time.
        Assert.Equal(2, Wire.Events(201).Count(r => ((List<object>)r.Content).Skip(2).Any(o => (int)((List<object>)o)[0] == g.Me.photonView.ViewID)));
    }

    [Fact]
    public void J30_a_floor_break_seen_live_after_the_joiners_generation_is_not_replayed()
    {
        HostLevel();
        // Early breaks before Lu arrives. Late breaks after his modules and avatar are ready but
        // before his catch-up reaches floors, so only Early is sent to him.
        var early = Obj<BreakableFloor>("Early Floor", x => x.StateSet(BreakableFloor.State.Break));
        var late = Obj<BreakableFloor>("Late Floor");
        Engine.Step();
        var lu = g.Enter("Lu");
        g.SceneSpawned(lu);
        g.Avatar(lu, "76561190000000009");
        g.ModulesReady(lu);
        g.AvatarSpawned(lu);
        // Lu's level is built: the late floor breaks in front of him before his catch-up reaches the floors.
        Engine.Step();
        late.StateSet(BreakableFloor.State.Break);
        Engine.Run(5f);
        Assert.Equal(new[] { "Early Floor.StateSetRPC(Break) #2", "Early Floor.StateSetRPC(BreakPhysical) #2" },
            Sent(early, late).Where(s => s.EndsWith(" #2")));
    }

    [Fact]
    public void J31_enemy_states_reach_the_joiner_and_the_spawn_target_is_cached_once_per_level()
    {
        Boot.Set("Debug", "VerboseLogging", true);
        g.StartLevel(generate: false);
        // A spawn target of 4 is set before generating, yet the value sent and cached below is 0.
        g.Level.EnemiesSpawnTarget = 4;
        g.Generate();
        g.Level.GenerateDoneApply();
        Engine.Run(1f);
        var parent = Obj<EnemyParent>("Parent");
        g.Enemies.enemiesSpawned.Add(parent);
        var elsa = Obj<EnemyElsa>("Elsa");
        // Big Elsa turns big live during the join, so it appears only as a broadcast; the small
        // one gets TransformBigToSmallRPC(False) in the catch-up.
        var big = Obj<EnemyElsa>("Big Elsa", x => x.isBig = true);
        var bomber = Obj<EnemyBombThrower>("Bomber", x => x.headGrown = true);
        var tick = Obj<EnemyTick>("Tick", x => { x.syncedHealth = 30; x.bloatColliderActive = true; });
        var frozen = Obj<Enemy>("Frozen", x => x.FreezeTimer = 2.5f);
        var bang = Obj<EnemyBang>("Bang", x =>
        {
            // The head RPC carries index 1, the slot of the only non-null head object.
            x.headObjects = new[] { null, new GameObject("head") };
            x.anim = x.gameObject.AddComponent<EnemyBangAnim>();
            x.anim.soundIdleBreaker = new Sound { Pitch = 1.25f };
        });
        var boy = Obj<EnemyBirthdayBoy>("Birthday Boy", x =>
        {
            var balloon = new GameObject("Balloon").AddComponent<BirthdayBoyBalloon>();
            balloon.moveTransform = balloon.transform;
            balloon.transform.position = new Vector3(1, 3, 3);
            balloon.randomSpeed = 0.5f;
            // The dictionary key (1,2,3) and the balloon's current position (1,3,3) become the
            // first two SpawnBalloonRPC arguments, and randomSpeed becomes the last.
            x.balloons[new Vector3(1, 2, 3)] = balloon.gameObject;
        });
        var eye = Obj<EnemyCeilingEye>("Eye", x => x.transform.position = new Vector3(0, 5, 0));
        // The target is sent as the host avatar's view id together with True.
        var shadow = Obj<EnemyShadow>("Shadow", x => x.playerTarget = g.Me);

        Join("Ann", entered: () => big.photonView.RPC(nameof(EnemyElsa.TransformSmallToBigRPC), RpcTarget.All));

        Assert.Equal(new[]
        {
            "Level Generator.ModulesReadyRPC()", "Level Generator.PlayerSpawnedRPC()", "Big Elsa.TransformSmallToBigRPC()",
            "Elsa.TransformBigToSmallRPC(False) #2", "Bomber.HeadGrownSetRPC(True) #2",
            "Tick.UpdateSyncedHealthRPC(30) #2", "Tick.UpdateBloatColliderRPC(True) #2", "Frozen.FreezeRPC(2.5) #2",
            "Bang.SetHeadRPC(1) #2", "Bang.SetVoicePitchRPC(1.25) #2",
            "Birthday Boy.SpawnBalloonRPC((1.00, 2.00, 3.00),(1.00, 3.00, 3.00),(1.00, 1.00, 1.00),0.5) #2",
            "Level Generator.EnemySpawnTargetRPC(0) #2",
            "Eye.UpdatePositionRPC((0.00, 5.00, 0.00),(0.00, 0.00, 0.00, 1.00)) #2",
            $"Shadow.UpdatePlayerTargetRPC({g.Me.photonView.ViewID},True) #2",
        }, Sent(g.Level, parent, elsa, big, bomber, tick, frozen, bang, boy, eye, shadow).Where(s => !s.Contains("ModuleAmount")));

        // Generated twice, cached once: PUN's RPC event in the room cache, for later joiners; its
        // echo on the host itself is dropped.
        var cached = Assert.Single(Wire.Events(200));
        Assert.Single(Logged(), l => l.EndsWith("ignored the host's own cached enemy target echo"));
        Assert.Equal(EventCaching.AddToRoomCache, cached.Caching);
        // Keys 0, 3 and 4 of the cached content hold the view id, the method name and the argument
        // array.
        Assert.Equal(new object[] { g.Level.photonView.ViewID, "EnemySpawnTargetRPC", 0 },
            new[] { ((Hashtable)cached.Content)[(byte)0], ((Hashtable)cached.Content)[(byte)3], ((object[])((Hashtable)cached.Content)[(byte)4])[0] });

        // Off: the next level caches nothing.
        Boot.Set("Vanilla", "EnemyTargetCache", false);
        g.StartLevel(g.Levels[1], generate: false);
        g.Level.EnemiesSpawnTarget = 4;
        g.Generate();
        // With the cache switched off, generating the next level leaves the count of event 200
        // unchanged.
        Assert.Single(Wire.Events(200));
    }

    [Fact]
    public void J32_valuable_and_item_states_reach_the_joiner_and_a_state_set_live_is_not_replayed()
    {
        HostLevel();
        // An extended ladder sends its state and then steps through extension indices 0, 1 and 2,
        // after every other RPC.
        var ladder = Obj<ItemLadder>("Ladder", x => { x.currentState = ItemLadder.States.Extend; x.extensionIndex = 2; });
        var pack = Obj<ItemHealthPack>("Pack", x => x.used = true);
        var spray = Obj<FireExtinguisherValuable>("Extinguisher", x => x.currentState = FireExtinguisherValuable.States.Sprayed);
        var phone = Obj<PhoneValuable>("Phone", x => x.phoneRinging = true);
        var cauldron = Obj<Cauldron>("Cauldron", x => x.cauldronActive = true);
        var hammer = Obj<JackhammerValuable>("Jackhammer", x => x.currentState = JackhammerValuable.States.Active);
        var seen = Obj<JackhammerValuable>("Seen Jackhammer");
        var cocktail = Obj<ValuableCocktail>("Cocktail", x => x.isSpilled = true);
        var dynamite = Obj<ValuableDesertExplosiveTowerDynamite>("Dynamite", x =>
            (x.enemyBangFuse = x.gameObject.AddComponent<EnemyBangFuse>()).standaloneFuseSpeed = 2f);
        // The crystal is held through the host's grabber, so both the crystal and the host player
        // get a zero-gravity RPC.
        var grabber = g.Me.gameObject.AddComponent<PhysGrabber>();
        grabber.playerAvatar = g.Me;
        var crystal = Obj<ValuableDesertZeroGravCrystal>("Crystal", x => x.gameObject.AddComponent<PhysGrabObject>().playerGrabbing.Add(grabber));
        var car = Obj<ItemVehicle>("Car", x => x.grabVisualState = 1);
        var box = Obj<ItemValuableBox>("Box", x => x.activeStickyMessage = ItemValuableBox.Message.Value);
        var rock = Obj<RockSlideRock>("Rock", x => x.gameObject.AddComponent<PhysGrabObject>());
        var horn = Obj<ValuableMusicInstrument>("Horn");
        var cage = Obj<ValuableDesertBirdCage>("Cage");
        int me = g.Me.photonView.ViewID;
        // The rock launch and the freed cage happen before the join, so each appears as a
        // broadcast and again sent to Ann. Seen Jackhammer and Horn change while she enters and
        // get no copy.
        rock.photonView.RPC(nameof(RockSlideRock.LaunchRPC), RpcTarget.All, Vector3.forward, 2f);
        cage.photonView.RPC(nameof(ValuableDesertBirdCage.StateSetRPC), RpcTarget.All, ValuableDesertBirdCage.State.Free);
        Engine.Step();

        Join("Ann", entered: () =>
        {
            seen.photonView.RPC(nameof(JackhammerValuable.SetStateRPC), RpcTarget.All, JackhammerValuable.States.Active);
            horn.photonView.RPC(nameof(ValuableMusicInstrument.SetStateRPC), RpcTarget.All, ValuableMusicInstrument.State.Attached, me);
        });

        Assert.Equal(new[]
        {
            "Rock.LaunchRPC((0.00, 0.00, 1.00),2)", "Cage.StateSetRPC(Free)", "Seen Jackhammer.SetStateRPC(Active)", $"Horn.SetStateRPC(Attached,{me})",
            "Ladder.StateChangeRPC(Extend) #2", "Pack.UsedRPC() #2",
            "Extinguisher.SetStateRPC(Sprayed) #2", "Cage.StateSetRPC(Free) #2", "Phone.SetRingRPC(True) #2", "Cauldron.CookStartRPC() #2",
            "Jackhammer.SetStateRPC(Active) #2", "Cocktail.SpillCocktailRPC() #2", "Dynamite.StandaloneSetupRPC(2) #2", "Rock.LaunchRPC((0.00, 0.00, 1.00),2) #2",
            "Crystal.CrystalZeroGravityAffectRPC(5) #2", $"Crystal.PlayerZeroGravityAffectRPC({me},5) #2",
            "Car.SetStateRPC(0) #2", "Car.SetGrabVisualRPC(1) #2", "Box.ScreenMessageRPC(1,0) #2",
            "Ladder.SetExtensionIndexRPC(0) #2", "Ladder.SetExtensionIndexRPC(1) #2", "Ladder.SetExtensionIndexRPC(2) #2",
        }, Sent(ladder, pack, spray, phone, cauldron, hammer, seen, cocktail, dynamite, crystal, car, box, rock, horn, cage));
    }

    [Fact]
    public void J38_gimmicks_reach_the_joiner_with_clowns_and_brooms_on_the_mod_channel_and_no_broom_break_when_off()
    {
        HostLevel();
        // The Halloween flag stays on through Ann's catch-up, which the tower's state RPCs need;
        // it is turned off before the later run.
        SemiFunc.HalloweenEvent = true;
        var bottle = Obj<BottleTrap>("Bottle", x => x.trapTriggered = true);
        var book = Obj<ChompBookTrap>("Book", x => x.trapTriggered = true);
        WizardBroomValuable Broom(string name) => Obj<WizardBroomValuable>(name, x =>
        {
            x.gameObject.AddComponent<PhysGrabObject>().centerPoint = new Vector3(1, 1, 1);
            x.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
        });
        var (broom, seen) = (Broom("Broom"), Broom("Seen Broom"));
        // The first broom goes off before Ann arrives, so it gets a BreakRPC using its center
        // point; the seen broom gets none.
        broom.TrapActivate();
        // A clown's warning count shows up as TouchNoseRPC and as the [1] list in its mod-channel
        // payload.
        var clown = Obj<ClownTrap>("Clown", x => x.WarningCount = 1);
        var song = new AudioClip();
        // The playing clip is the second in shopMusicClips, which gives RandomClipOnAwakeRPC(1).
        var radio = Obj<ShopRadio>("Radio", x => { x.shopMusicClips = new[] { new AudioClip(), song }; x.shopMusic = new Sound { Sounds = new[] { song } }; });
        var keeper = Obj<ShopKeeper>("Keeper", x => { x.currentState = ShopKeeper.State.Idle; x.onOffSwitchLight = new GameObject("light"); });
        var scene = Obj<AnimatronicScene>("Animatronic", x => { x.active = true; x.activeIndex = 1; x.clips.AddRange(new[] { new AudioClip(), new AudioClip() }); });
        var tower = Obj<ExtractionHalloweenTower>("Tower", x => { x.currentState = ExtractionHalloweenTower.State.Staging; x.stateStartedTime = 12.5f; x.pillarLightCount = 3; });
        // The machine's state changes to RewardIntro while Ann enters, and the expected list then
        // holds two InteractingPlayerSetRPC calls around RewardFetchMasterRPC(7).
        var machine = Obj<CosmeticShopMachine>("Machine", x => { x.interactingPlayer = g.Me; x.interactingRarity = SemiFunc.Rarity.Rare; x.interactingReward = 7; });
        PhotonNetwork.Prefabs["Projectile"] = () => new GameObject("Projectile").AddComponent<PhotonView>().gameObject.AddComponent<SlowProjectile>().gameObject;
        // The projectile's view id is matched later against key 7 of an event-202 room-cache
        // removal.
        int shot = PhotonNetwork.Instantiate("Projectile", Vector3.zero, Quaternion.identity).GetComponent<PhotonView>().ViewID;

        // The seen broom goes off once Ann's level is built, before her catch-up: no break for it.
        var ann = g.LateJoiner("Ann", 76561190000000002, 0.3f, q => { Announce(q); machine.UpdateState(CosmeticShopMachine.State.RewardIntro); });
        seen.TrapActivate();
        Engine.Run(2.5f);
        SemiFunc.HalloweenEvent = false;
        Engine.Run(4f);

        int me = g.Me.photonView.ViewID, bv = broom.photonView.ViewID, cv = clown.photonView.ViewID;
        Assert.Equal(new[]
        {
            $"Machine.InteractingPlayerSetRPC({me},2) #2", "Machine.RewardFetchMasterRPC(7) #2",
            $"Machine.InteractingPlayerSetRPC({me},2) #2", "Keeper.UpdateAwakeColliderRPC() #2",
            "Bottle.TrapStartRPC() #2", "Book.TrapStartRPC() #2", "Broom.BreakRPC(0,(1.00, 1.00, 1.00),2,True) #2",
            "Clown.TouchNoseRPC() #2",
            "Radio.RandomClipOnAwakeRPC(1) #2", "Keeper.WakeUpRPC() #2",
            "Animatronic.ActivateRPC() #2", "Animatronic.NextClipRPC() #2", "Animatronic.NextClipRPC() #2",
            "Tower.HalloweenStateRPC(1,12.5) #2", "Tower.HalloweenPillarLightsRPC(3) #2",
            "Book.TrapStopRPC() #2",
        }, Sent(bottle, book, broom, seen, clown, radio, keeper, scene, tower, machine));
        var mod = ModMessages(ann);
        Assert.All(mod, m => Assert.Equal(4, m.Kind));
        Assert.Equal(new[] { $"[2,{g.Levels[0].name},[{bv},{seen.photonView.ViewID}]]", $"[1,{g.Levels[0].name},[{cv}],[1]]" }, mod.Select(m => Show(m.Payload)));

        // With broom breaks off, Ben gets no RPC on the broom's view.
        Boot.Set("Vanilla", "BroomBreak", false);
        var ben = Join("Ben");
        Assert.DoesNotContain(Sent(broom), s => s.EndsWith("#" + ben.ActorNumber));
        // The projectile ended by itself: its instantiation left the room cache.
        Assert.Contains(Wire.Events(202), r => r.Caching == EventCaching.RemoveFromRoomCache && (int)((Hashtable)r.Content)[(byte)7] == shot);
    }

    [Fact]
    public void J39_a_taken_valuable_gets_a_ghost_for_vanilla_joiners_and_modded_ones_get_switches_and_explored_rooms()
    {
        HostLevel();
        g.Valuables.setupComplete = true;
        var module = Obj<Module>("Module");
        // The switch sits in the module at (3,0,3), with its valuable side active, its prop side
        // inactive and a volume under the valuable side. The room at (4,0,2) is explored and
        // belongs to the module.
        var sw = new GameObject("Switch").AddComponent<ValuablePropSwitch>();
        sw.transform.SetParent(module.transform);
        sw.SetupComplete = true;
        sw.ValuableParent = new GameObject("valuable"); sw.PropParent = new GameObject("prop");
        sw.ValuableParent.transform.SetParent(sw.transform); sw.PropParent.transform.SetParent(sw.transform);
        sw.PropParent.SetActive(false);
        new GameObject("volume").AddComponent<ValuableVolume>().transform.SetParent(sw.ValuableParent.transform);
        sw.transform.position = new Vector3(3, 0, 3);
        var room = new GameObject("Room").AddComponent<RoomVolume>();
        room.transform.position = new Vector3(4, 0, 2);
        room.Module = module; room.Explored = true;
        PhotonNetwork.Prefabs["Vase"] = () => { var go = new GameObject("Vase"); go.AddComponent<PhotonView>(); go.AddComponent<ValuableObject>(); return go; };
        // A room-object valuable spawned at the switch's position and then destroyed stands for a
        // valuable that was taken.
        var vase = PhotonNetwork.InstantiateRoomObject("Vase", new Vector3(3, 0, 3), Quaternion.identity);
        int id = vase.GetComponent<PhotonView>().ViewID;
        PhotonNetwork.Destroy(vase);

        // Vanilla: the ghost, removed when their volumes are ready; a second one's ghost expires.
        var ann = Join("Ann");
        var ghost = Assert.Single(Raw(202, ann));
        // The ghost's event-202 content gives name, position and the destroyed object's view id
        // under keys 0, 1 and 7.
        Assert.Equal(("Vase", new Vector3(3, 0, 3), id), ((string)ghost[(byte)0], (Vector3)ghost[(byte)1], (int)ghost[(byte)7]));
        Assert.Empty(Raw(204, ann));
        // The event-204 removal for the ghost waits until the joiner reports volumes and switches
        // ready.
        g.Rpc(ann, g.Valuables, nameof(ValuableDirector.VolumesAndSwitchReadyRPC));
        Assert.Equal(id, Assert.Single(Raw(204, ann))[(byte)0]);
        var cal = Join("Cal");
        Assert.Single(Raw(202, cal));
        // Cal never reports ready, yet the removal arrives within three seconds.
        Assert.True(Engine.RunUntil(() => Raw(204, cal).Count == 1, 3f));

        // Modded: no ghost; the switch states and explored rooms on the mod channel.
        var bea = Join("Bea", modded: true);
        Assert.Empty(Raw(202, bea));
        Assert.Equal(new[] { (byte)1, (byte)2 }, ModMessages(bea).Select(m => m.Kind).OrderBy(k => k));
        // Kind 1 carries the level name and the explored room's position; kind 2 carries the
        // module's view id, two zero lists and the switch's position.
        Assert.Equal($"[{g.Levels[0].name},[4,0,2]]", Show(ModMessages(bea).First(m => m.Kind == 1).Payload));
        Assert.Equal($"[{g.Levels[0].name},[{module.photonView.ViewID}],[0],[0],[3,0,3]]", Show(ModMessages(bea).First(m => m.Kind == 2).Payload));

        Boot.Set("Vanilla", "PropSwitchGhost", false);
        // With the ghost option off, a vanilla joiner gets no event 202.
        Assert.Empty(Raw(202, Join("Dan")));
    }

    [Fact]
    public void J40_a_wreck_is_rebuilt_for_the_joiner_and_only_named_on_the_mod_channel_when_off()
    {
        HostLevel();
        PhotonNetwork.Prefabs["Cart"] = () =>
        {
            var go = new GameObject("Cart");
            go.AddComponent<PhotonView>();
            // Three destruction states and a battery give the cart both a destruction-state RPC
            // and a battery RPC in the catch-up.
            go.AddComponent<ItemVehicle>().destructionStates = new GameObject[3];
            go.AddComponent<ItemBattery>();
            return go;
        };
        var car = PhotonNetwork.InstantiateRoomObject("Cart", Vector3.zero, Quaternion.identity).GetComponent<ItemVehicle>();
        int id = car.photonView.ViewID;
        // The wreck is left at destruction state 2 and moved, so the rebuild must use its current
        // position.
        car.photonView.RPC(nameof(ItemVehicle.ChangeDestructionStateRPC), RpcTarget.All, 2);
        car.transform.position = new Vector3(5, 0, 5);
        Engine.Step();

        var ann = Join("Ann");
        // Among events 202 and up and RPCs on the car's view, the first four to Ann are the
        // removal, the rebuild, the battery state and the destruction state, in that order.
        Assert.Equal(new[] { "204", "202", "BatteryFullPercentChangeRPC(0,False,0,False)", "ChangeDestructionStateRPC(2)" },
            Wire.Log.Where(r => r.TargetActors != null && r.TargetActors.SequenceEqual(new[] { ann.ActorNumber }) && (r.EventCode >= 202 || r.ViewID == id))
                .Take(4).Select(r => r.Kind == WireKind.Event ? r.EventCode.ToString() : $"{r.Method}({string.Join(",", r.Args)})"));
        Assert.Equal(id, Raw(204, ann)[0][(byte)0]);
        var rebuilt = Raw(202, ann)[0];
        // The rebuilt object keeps the original view id and the wreck's current position.
        Assert.Equal(("Cart", id, new Vector3(5, 0, 5)), ((string)rebuilt[(byte)0], (int)rebuilt[(byte)7], (Vector3)rebuilt[(byte)1]));
        Assert.DoesNotContain(ModMessages(ann), m => m.Kind == 5);

        Boot.Set("Vanilla", "VehicleRebuild", false);
        var ben = Join("Ben");
        Assert.Empty(Raw(204, ben).Concat(Raw(202, ben)));
        // With rebuild off, Ben (actor 3) gets ChangeDestructionStateRPC(1) directly, and the
        // car's id is named only in a kind-5 mod message.
        Assert.Contains("Cart.ChangeDestructionStateRPC(1) #3", Sent(car));
        Assert.Equal($"[{id}]", Show(Assert.Single(ModMessages(ben), m => m.Kind == 5).Payload));
    }
}
