using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using LateJoin.Core;
using UnityEngine;

namespace LateJoin.Client;

/// <summary>
/// Brings a late joiner's valuable prop switches to the state the host has. The host sends the level name and,
/// per switch, the view of its module, its index in that module, whether the prop side is shown and its position;
/// once this client's valuable volume setup is done, each switch is found and set with SetValuableActive.
/// </summary>
internal static class PropSwitchSync
{
    private const float Tolerance = 0.05f;

    internal static void Init()
    {
        ModChannel.Register(ModChannel.Kind.PropSwitches, OnSwitches);
    }

    private static void OnSwitches(object payload)
    {
        if (!ClientState.MaybeLate) return;
        // The payload is five parallel arrays, with positions packed as x, y, z per switch.
        if (!(payload is object[] p) || p.Length != 5) return;
        if (!(p[0] is string level) || !(p[1] is int[] views) || !(p[2] is int[] indices)
            || !(p[3] is byte[] props) || !(p[4] is float[] pos)) return;
        int n = views.Length;
        // Example: four switches need 4 views, 4 indices, 4 prop bytes and 12 floats. Any length
        // mismatch drops the whole message.
        if (indices.Length != n || props.Length != n || pos.Length != n * 3) return;
        if (Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(Apply(level, views, indices, props, pos, LevelGenerator.Instance));
    }

    private static IEnumerator Apply(string level, int[] views, int[] index, byte[] prop, float[] pos, LevelGenerator lg)
    {
        // Wait up to 30 seconds for our own valuable volume setup, as long as the same level generator is current
        float until = Time.realtimeSinceStartup + 30f;
        while (true)
        {
            if (lg == null || LevelGenerator.Instance != lg) yield break;
            ValuableDirector d = ValuableDirector.instance;
            if (d != null && d.volumeSetupState == ValuableDirector.VolumeSetupState.Done) break;
            if (Time.realtimeSinceStartup > until)
            {
                Log.Debug("client: prop switch states not applied, our volume setup did not finish");
                yield break;
            }
            yield return new WaitForSecondsRealtime(0.25f);
        }
        // Compares level names, so states sent for another level are never applied.
        if (RunManager.instance == null || RunManager.instance.levelCurrent == null
            || RunManager.instance.levelCurrent.name != level) yield break;
        // Caches each module's switches by view id. A missing module is cached as null, so it is
        // looked up only once.
        Dictionary<int, ValuablePropSwitch[]> modules = new Dictionary<int, ValuablePropSwitch[]>();
        ValuablePropSwitch[] loose = null;
        int changed = 0, missing = 0;
        for (int i = 0; i < views.Length; i++)
        {
            Vector3 p = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
            ValuablePropSwitch sw = Resolve(views[i], index[i], p, modules, ref loose);
            if (sw == null) { missing++; continue; }
            if (SetState(sw, prop[i] != 0)) changed++;
        }
        Log.Info($"client: set {changed} valuable prop switches to the host's state" +
                 (missing > 0 ? $" ({missing} not found)" : ""));
    }

    /// <summary>The index-th switch of its module, the match being checked by position. Anything that does not
    /// match is looked up by proximity in the whole level; none found or more than one found gives null.</summary>
    private static ValuablePropSwitch Resolve(int view, int index, Vector3 p, Dictionary<int, ValuablePropSwitch[]> modules, ref ValuablePropSwitch[] loose)
    {
        // A view of 0 goes straight to the proximity search.
        if (view != 0)
        {
            if (!modules.TryGetValue(view, out ValuablePropSwitch[] list))
            {
                PhotonView pv = PhotonView.Find(view);
                Module m = pv != null ? pv.GetComponent<Module>() : null;
                modules[view] = list = m != null ? m.GetComponentsInChildren<ValuablePropSwitch>(true) : null;
            }
            if (list != null && index >= 0 && index < list.Length && Near(list[index], p))
                return list[index];
        }
        // The whole-level scan includes inactive objects and runs at most once per message.
        if (loose == null) loose = Object.FindObjectsByType<ValuablePropSwitch>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        ValuablePropSwitch best = null;
        foreach (ValuablePropSwitch c in loose)
        {
            if (!Near(c, p)) continue;
            // Two switches within tolerance are ambiguous, so no switch is chosen.
            if (best != null) return null;
            best = c;
        }
        return best;
    }

    private static bool Near(ValuablePropSwitch sw, Vector3 p)
        => sw != null && (sw.transform.position - p).sqrMagnitude <= Tolerance * Tolerance;

    /// <summary>Sets the switch to the host's side through SetValuableActive; a switch already on that side, or
    /// one that would hide an active valuable, is left alone.</summary>
    private static bool SetState(ValuablePropSwitch sw, bool hostProp)
    {
        if (sw.ValuableParent == null || sw.PropParent == null) return false;
        // A switch already on the host's side returns false and is not counted as changed.
        if (sw.PropParent.activeSelf == hostProp && sw.ValuableParent.activeSelf == !hostProp) return false;
        if (hostProp && HoldsValuable(sw)) return false;
        // SetValuableActive takes the valuable side, the opposite of the prop byte.
        sw.SetValuableActive(!hostProp);
        return true;
    }

    /// <summary>Whether an active ValuableObject or CosmeticWorldObject sits under the switch.</summary>
    private static bool HoldsValuable(ValuablePropSwitch sw)
    {
        foreach (ValuableObject c in sw.GetComponentsInChildren<ValuableObject>(true))
            if (c != null && c.gameObject.activeSelf) return true;
        foreach (CosmeticWorldObject c in sw.GetComponentsInChildren<CosmeticWorldObject>(true))
            if (c != null && c.gameObject.activeSelf) return true;
        return false;
    }
}
