using System;
using System.Collections.Generic;
using UnityEngine;

namespace LateJoin.Host.Steps;

using LateJoin.Core;

// ValuablePropSwitch lights its fuse once per client when the valuable is in
// hand or in the truck. That works at the truck gate, where the host's
// normalisation already lit it for everyone. The FogY truck puts the switch in
// a cabinet that has to be opened, so the normalisation is skipped and the fuse
// never lights on the new client.
//
// The host records the setpoint in syncH/syncT and animates ytarget locally in
// Update. A remote client never runs that: it reaches HandleFuse through the
// host's Type==1 valuable event rescanning everything, which also claims the
// truck valuables of the original clients and snaps them. So this mirrors the
// shake rather than calling HandleFuse from the sync stream.
internal sealed class PropSwitchStep : ICatchUpStep
{
    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 860;
    public string Name => "Map.PropSwitches";

    public IEnumerable<Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;
        // Level serial and attempt are captured at Build time, so the Once key below belongs to
        // the attempt that built this action.
        var level = JoinTracker.LevelSerial;
        var attempt = e.Attempt;

        yield return () =>
        {
            var director = ValuableDirector.instance;
            // Returns before Once, so an early return here does not use up the key.
            if (director == null || !director.setupComplete) return;
            // At most one send per level and join attempt. A new attempt gets a new key.
            if (!e.Once("prop-switches:" + level + ":" + attempt)) return;

            // Inactive switches are included, matching the Include in Key so both count the same
            // set.
            var switches = UnityEngine.Object.FindObjectsByType<ValuablePropSwitch>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var views = new List<int>();
            var indices = new List<int>();
            var states = new List<byte>();
            var pos = new List<float>();
            var byModule = new Dictionary<Module, ValuablePropSwitch[]>();

            foreach (var sw in switches)
            {
                if (sw == null || !sw.SetupComplete || sw.ValuableParent == null || sw.PropParent == null) continue;
                // A switch whose module can't be identified is still sent, with view 0 and index
                // -1; its position is still in pos.
                Key(sw, byModule, out var view, out var index);
                var p = sw.transform.position;
                views.Add(view);
                indices.Add(index);
                // 1 when the prop parent is active, otherwise 0.
                states.Add((byte)(sw.PropParent.activeSelf ? 1 : 0));
                pos.Add(p.x); pos.Add(p.y); pos.Add(p.z);
            }
            if (views.Count == 0) return;

            var lvl = RunManager.instance != null && RunManager.instance.levelCurrent != null ? RunManager.instance.levelCurrent.name : "";
            // Parallel arrays: entry i of views, indices and states and floats 3i..3i+2 of pos
            // describe the same switch.
            if (ModChannel.Send(ModChannel.Kind.PropSwitches,
                    new object[] { lvl, views.ToArray(), indices.ToArray(), states.ToArray(), pos.ToArray() }, e.Player))
                Log.Debug($"sent {views.Count} prop switch states to {e.Name}");
        };
    }

    // Index the switch by its module's PhotonView. Two bundles can carry the
    // same index in their own frames, so the view is required too.
    private static void Key(ValuablePropSwitch sw, Dictionary<Module, ValuablePropSwitch[]> cache, out int view, out int index)
    {
        // Defaults mean "not found". view stays 0 on every early return.
        view = 0; index = -1;

        var module = sw.GetComponentInParent<Module>(true);
        if (module == null) return; // without its module there is no way to find the same switch on the client
        var pv = module.GetComponent<Photon.Pun.PhotonView>();
        if (pv == null || pv.ViewID == 0) return;

        // The cache lists each module's switches once per send instead of once per switch.
        if (!cache.TryGetValue(module, out var all))
            cache[module] = all = module.GetComponentsInChildren<ValuablePropSwitch>(true);
        // The index is the switch's position among all of its module's switches, inactive ones
        // included.
        index = Array.IndexOf(all, sw);
        if (index < 0) return;
        // Set last, so a nonzero view always comes with an index of 0 or more.
        view = pv.ViewID;
    }
}
