// Stand-in for the game's run stats (global namespace): StatsManager's dictionaries and the
// PunManager that syncs them to the other players.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public Dictionary<string, int> stripTheseDictionaries = new Dictionary<string, int>();
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();

    void Awake()
    {
        instance = this;
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
        dictionaryOfDictionaries["playerHealth"] = playerHealth;
        dictionaryOfDictionaries["playerUpgradeHealth"] = playerUpgradeHealth;
        dictionaryOfDictionaries["playerUpgradeStrength"] = playerUpgradeStrength;
        dictionaryOfDictionaries["playerUpgradeThrow"] = playerUpgradeThrow;
        dictionaryOfDictionaries["playerUpgradeRange"] = playerUpgradeRange;
        dictionaryOfDictionaries["playerUpgradeStamina"] = playerUpgradeStamina;
        dictionaryOfDictionaries["playerUpgradeSpeed"] = playerUpgradeSpeed;
        dictionaryOfDictionaries["playerUpgradeExtraJump"] = playerUpgradeExtraJump;
    }

    /// <summary>Gives the player their rows; the master syncs the stats to everyone.</summary>
    public void PlayerAdd(string _steamID, string _playerName)
    {
        foreach (var d in dictionaryOfDictionaries)
            if (d.Key.StartsWith("player") && !d.Value.ContainsKey(_steamID)) d.Value[_steamID] = d.Key == "playerHealth" ? 100 : 0;
        if (SemiFunc.IsMasterClient()) PunManager.instance?.SyncAllDictionaries();
    }

    public int GetPlayerHealth(string _steamID) => playerHealth.TryGetValue(_steamID, out var v) ? v : 100;
    public int GetPlayerMaxHealth(string _steamID) => playerUpgradeHealth.TryGetValue(_steamID, out var v) ? v * 20 : 0;
    public void SetPlayerHealth(string _steamID, int _health, bool _setInShop) => playerHealth[_steamID] = _health;

    public Dictionary<string, Dictionary<string, int>> networkSyncShadow = new Dictionary<string, Dictionary<string, int>>();

    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();

    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();

    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();

    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot, bool sync)

    {

        var d = spot == 0 ? playerInventorySpot1 : spot == 1 ? playerInventorySpot2 : playerInventorySpot3;

        d[_steamID] = string.IsNullOrEmpty(itemName) ? -1 : itemName.GetHashCode();

    }

}

public class PunManager : MonoBehaviourPun
{
    public static PunManager instance;
    void Awake() => instance = this;

    /// <summary>Takes a chunk of the host's dictionaries.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveSyncData(ExitGames.Client.Photon.Hashtable data, bool finalChunk, PhotonMessageInfo _info)
    {
        var sm = StatsManager.instance;
        if (sm == null || data == null) return;
        foreach (var kv in data)
        {
            if (!(kv.Key is string name) || !(kv.Value is ExitGames.Client.Photon.Hashtable values)) continue;
            if (!sm.dictionaryOfDictionaries.TryGetValue(name, out var d)) sm.dictionaryOfDictionaries[name] = d = new Dictionary<string, int>();
            foreach (var v in values) if (v.Key is string k && v.Value is int i) d[k] = i;
        }
    }

    /// <summary>Sends the dictionaries that changed since their last sync to the other players, four
    /// to a chunk, the last one flagged, and keeps a copy of each as sent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncAllDictionaries(bool _excludeSelf = false)
    {
        var sm = StatsManager.instance;
        if (sm == null || !SemiFunc.IsMasterClient()) return;
        var all = sm.dictionaryOfDictionaries.Where(kv => !sm.networkSyncShadow.TryGetValue(kv.Key, out var shadow)
            || shadow.Count != kv.Value.Count || kv.Value.Any(v => !shadow.TryGetValue(v.Key, out var s) || s != v.Value)).ToList();
        foreach (var kv in all) sm.networkSyncShadow[kv.Key] = new Dictionary<string, int>(kv.Value);
        for (int i = 0; i < all.Count; i += 4)
        {
            var chunk = new ExitGames.Client.Photon.Hashtable();
            foreach (var kv in all.Skip(i).Take(4))
            {
                var values = new ExitGames.Client.Photon.Hashtable();
                foreach (var v in kv.Value) values[v.Key] = v.Value;
                chunk[kv.Key] = values;
            }
            photonView.RPC(nameof(ReceiveSyncData), RpcTarget.Others, chunk, i + 4 >= all.Count);
        }
    }
}
