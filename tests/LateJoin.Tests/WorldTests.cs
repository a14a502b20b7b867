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
    readonly Game g;

    public WorldTests() { g = Game.Hosting(); }

    void HostLevel() { g.StartLevel(); Engine.Run(1f); }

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
        var p = g.Enter(name);
        if (modded) PhotonNetwork.ReceiveEvent(197, new object[] { "JLJ1", (byte)64, null }, p);
        entered?.Invoke();
        Engine.Run(0.5f);
        g.SceneSpawned(p);
        var a = g.Avatar(p, "7656119000000000" + p.ActorNumber);
        Engine.Run(0.5f);
        g.ModulesReady(p);
        Engine.Run(0.5f);
        g.Rpc(p, a, nameof(PlayerAvatar.SpawnRPC), g.Level.transform.position, Quaternion.identity);
        g.AvatarSpawned(p);
        Engine.Run(0.5f);
        g.LoadingDone(p);
        Engine.Run(3f);
        return p;
    }

    static string Show(object a) => a is Array arr ? "[" + string.Join(",", arr.Cast<object>().Select(Show)) + "]" : a?.ToString() ?? "null";

    // The RPCs sent on these objects' views, in order: "Name.Method(args) #actor" (no actor: not to one player).
    static string[] Sent(params Component[] on)
    {
        var ids = on.Select(c => c.GetComponent<PhotonView>().ViewID).ToHashSet();
        return Wire.Log.Where(r => r.Kind == WireKind.Rpc && ids.Contains(r.ViewID))
            .Select(r => $"{r.ViewName}.{r.Method}({string.Join(",", r.Args.Select(Show))}){(r.To != null ? " #" + r.To.ActorNumber : "")}")
            .ToArray();
    }

    // Mod-channel messages to the actor: kind, then the payload.
    static List<(byte Kind, object Payload)> ModMessages(Player p) => Wire.Events(197)
        .Where(r => r.TargetActors != null && r.TargetActors.SequenceEqual(new[] { p.ActorNumber }))
        .Select(r => (Kind: (byte)((object[])r.Content)[1], Payload: ((object[])r.Content)[2])).ToList();

    [Fact]
    public void J24_layout_goes_to_the_joiner_in_order_and_modules_set_live_are_not_replayed()
    {
        HostLevel();
        g.Run.levelsCompleted = 2;
        g.Level.ModulesSpawnedTarget = 3;
        g.Valuables.setupComplete = true;
        var a = Obj<Module>("A", m => m.ModuleConnectionSet(true, false, true, false, true));
        var mega = Obj<Module>("Mega", m => { m.type = Module.Type.Mega; m.ConnectingTopRight = m.ConnectingLeftBot = true; m.ModuleConnectionSetMega(); });
        var late = Obj<Module>("Late");
        Engine.Step();
        var p = Join("Ann", entered: () => late.ModuleConnectionSet(false, true, false, false, false));

        Assert.Equal(new[]
        {
            $"Run Manager.UpdateLevelRPC({g.Levels[0].name},2,False) #2",
            "Level Generator.ModuleAmountRPC(3) #2",
            "A.ModuleConnectionSetRPC(True,False,True,False,True) #2",
            "Mega.ModuleConnectionSetMegaRPC(True,False,False,False,False,False,False,True,False) #2",
            "Valuable Director.VolumesAndSwitchSetupRPC() #2",
            "Level Generator.NavMeshSetupRPC() #2",
        }, Sent(g.Run, g.Level, a, mega, late, g.Valuables).Where(s => !s.Contains("EnemySpawnTarget")));
    }

    [Fact]
    public void J30_world_state_is_replayed_in_step_order_and_a_discovery_seen_live_is_not()
    {
        HostLevel();
        g.Round.haulGoal = 5000; g.Round.totalHaul = 1200;
        var vase = Obj<ValuableObject>("Vase", v => { v.dollarValueSet = true; v.dollarValueCurrent = 300; v.discovered = true; });
        var seen = Obj<ValuableObject>("Seen");
        var gone = Obj<EnemyParent>("Gone", x => x.Spawned = false);
        g.Enemies.enemiesSpawned.Add(gone);
        var tool = Obj<ItemAttributes>("Tool", x => x.value = 40);
        var battery = Obj<ItemBattery>("Battery", x => { x.batteryLifeInt = 3; x.batteryLife = 50f; x.batteryActive = true; });
        var mine = Obj<ItemMine>("Mine", x => x.state = ItemMine.States.Armed);
        var door = Obj<PhysGrabHinge>("Door", x => x.closed = false);
        var box = Obj<ItemValuableBox>("Box");
        g.Round.dollarHaulList.Add(vase.gameObject); g.Round.valuableBoxHaulList.Add(box);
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
        walkieBox.photonView.RPC(nameof(ItemWalkieBox.LinkWalkiesRPC), RpcTarget.All, w1.photonView.ViewID, w2.photonView.ViewID, 1);
        var tv = Obj<FlatScreenTV>("TV", x => x.broken = true);
        var floor = Obj<BreakableFloor>("Floor", x => x.StateSet(BreakableFloor.State.Break));
        var cart = Obj<MineCart>("Cart", x => x.minecartHP = 40);
        int w = w1.photonView.ViewID;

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
    }
}
