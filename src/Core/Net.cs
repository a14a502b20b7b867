using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoin.Core;

internal static class Net
{
    private const string LoadingReleaseRpc = "LoadingLevelAnimationCompletedRPC";

    // Host only acts when there really is a multiplayer session to repair.
    internal static bool IsHost
        => Plugin.LatePassDone && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && SemiFunc.IsMultiplayer();

    /// <summary>
    /// The same Player instance must still be listed under its actor number and be active; an old
    /// reference whose entry was replaced counts as gone.
    /// </summary>
    internal static bool InRoom(Player p) => p != null && PhotonNetwork.CurrentRoom != null
        && PhotonNetwork.CurrentRoom.Players.TryGetValue(p.ActorNumber, out var q) && ReferenceEquals(q, p) && !p.IsInactive;

    // The Player instance for a room member, or null.
    internal static Player PlayerByActor(int actor)
    {
        var room = PhotonNetwork.CurrentRoom;
        if (room == null) return null;
        // Inactive members, who are kept in the room for a rejoin, count as absent.
        return room.Players.TryGetValue(actor, out var p) && !p.IsInactive ? p : null;
    }

    // Point-to-point send from the host to one other player in the room.
    internal static bool Rpc(PhotonView pv, string method, Player target, params object[] args)
    {
        // Only the host sends, never to itself, and only on a view that already has an ID.
        if (!IsHost || pv == null || pv.ViewID == 0 || !InRoom(target) || target.IsLocal) return false;
        try
        {
            pv.RPC(method, target, args ?? System.Array.Empty<object>());
            Log.Debug($"-> {target.ActorNumber} {pv.name}.{method}({ArgsString(args)})");
            return true;
        }
        catch (System.Exception e) { Log.Warn($"send {method} on {pv.name} to {target.ActorNumber} failed: {e.GetBaseException().Message}"); }
        return false;
    }

    internal static bool Rpc(Component c, string method, Player target, params object[] args)
    {
        if (c == null) return false;
        // Takes either the view itself or any component on the view's GameObject.
        var pv = c as PhotonView ?? c.GetComponent<PhotonView>();
        return Rpc(pv, method, target, args);
    }

    // RPC as if the view's owner called it: ownership is lent to the host at the target for one
    // send and then handed back to the owner.
    // Returns false if the owner is the target or nothing was sent at all.
    internal static bool RpcAsOwner(PhotonView pv, string method, Player target, params object[] args)
    {
        if (!IsHost || pv == null || pv.ViewID == 0 || !InRoom(target))
            return false;

        var owner = pv.Owner;
        var hostActor = PhotonNetwork.LocalPlayer.ActorNumber;
        // With no owner, or the host as owner, a plain send already comes from the owner.
        if (owner == null || owner.ActorNumber == hostActor)
            return Rpc(pv, method, target, args);
        if (owner.ActorNumber == target.ActorNumber)
            return false;   // the joiner's own release

        // The loading-screen release is always sent; anything else only while lending is safe.
        if (method != LoadingReleaseRpc && !LendSafe(pv))
        {
            Log.Info($"not lending {pv.name} to {target.ActorNumber} for {method}: the host has not seen its owner's voice link yet");
            return false;
        }

        try
        {
            // The ownership update goes to the target actor only, so no other client sees the
            // owner change. The RPC must sit between the lend and the hand-back so the target sees
            // the host as owner when the call arrives.
            PhotonNetwork.OwnershipUpdate(new[] { pv.ViewID, hostActor }, target.ActorNumber);
            pv.RPC(method, target, args ?? System.Array.Empty<object>());
            // Ownership goes back to the owner, only at the targeted client.
            PhotonNetwork.OwnershipUpdate(new[] { pv.ViewID, owner.ActorNumber }, target.ActorNumber);
            Log.Debug($"-> {target.ActorNumber} {pv.name}.{method} (as owner {owner.ActorNumber})");
            return true;
        }
        catch (System.Exception e)
        {
            Log.Warn($"owner-send {method} on {pv.name} failed: {e.GetBaseException().Message}");
            // Hand ownership back even after a failed send. A second failure is swallowed so that
            // the first one stays the one reported.
            try { PhotonNetwork.OwnershipUpdate(new[] { pv.ViewID, owner.ActorNumber }, target.ActorNumber); } catch { }
            return false;
        }
    }

    // Lending an avatar's view is only safe once its owner is no longer joining and the host
    // knows the owner's voice link.
    internal static bool LendSafe(PhotonView pv)
    {
        if (pv == null) return false;
        var owner = pv.Owner;
        // Views with no remote owner, or without an avatar, need no guard.
        if (owner == null || owner.IsLocal) return true;
        var av = pv.GetComponent<PlayerAvatar>();
        if (av == null) return true;

        if (JoinTracker.IsPending(owner))
            return false;

        // Either flag is enough: the voice link is fetched, or its view ID is already known.
        return av.voiceChatFetched || av.voiceChatPhotonViewID > 0;
    }

    // Buffered send to every other player.
    internal static bool RpcBufferedOthers(PhotonView pv, string method, params object[] args)
    {
        if (!IsHost || pv == null || pv.ViewID == 0 || string.IsNullOrEmpty(method))
            return false;
        try
        {
            // OthersBuffered keeps the call in the room cache, so players who join later also
            // receive it.
            pv.RPC(method, RpcTarget.OthersBuffered, args ?? System.Array.Empty<object>());
            Log.Debug("-> others (buffered) " + pv.name + "." + method + "(" + ArgsString(args) + ")");
            return true;
        }
        catch (System.Exception e)
        {
            Log.Warn("buffered send " + method + " on " + pv.name + " failed: " + e.GetBaseException().Message);
        }
        return false;
    }

    // Drops the host's own buffered copies of this method on this view.
    internal static bool RemoveHostBuffered(int viewId, string method)
    {
        if (!IsHost || viewId == 0 || string.IsNullOrEmpty(method))
            return false;
        try
        {
            // The actor filter removes only the host's copies; buffered copies from other players
            // stay.
            var ok = PhotonNetwork.RemoveBufferedRPCs(viewId, method, new[] { PhotonNetwork.LocalPlayer.ActorNumber });
            Log.Debug($"removed the host's buffered {method} on view {viewId}: {ok}");
            return ok;
        }
        catch (System.Exception e)
        {
            Log.Warn($"removing buffered {method} on view {viewId} failed: {e.GetBaseException().Message}");
        }
        return false;
    }

    // One copy to every other player the filter does not withhold, then one to the host itself.
    internal static bool TargetedFanout(PhotonView pv, string method, System.Func<Player, bool> withhold, params object[] args)
    {
        // A false return leaves the caller to its normal send. Views in an interest group are
        // never fanned out.
        if (!IsHost || pv == null || pv.ViewID == 0 || pv.Group != 0 || string.IsNullOrEmpty(method))
            return false;
        System.Collections.Generic.List<Player> targets;
        try
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null)
                return false;
            targets = new System.Collections.Generic.List<Player>(room.PlayerCount);
            foreach (var p in room.Players.Values)
            {
                if (p == null || p.IsLocal || p.IsInactive)
                    continue;
                if (withhold == null || !withhold(p))
                    targets.Add(p);
            }
        }
        catch (System.Exception e)
        {
            Log.Warn($"fan-out {method} on {(pv != null ? pv.name : "?")}: target list failed, using the original send: {e.GetBaseException().Message}");
            return false;
        }
        args = args ?? System.Array.Empty<object>();
        var sent = 0;
        foreach (var p in targets)
        {
            // A failing target does not stop the rest; only successful sends are counted.
            try { pv.RPC(method, p, args); sent++; }
            catch (System.Exception e) { Log.Warn($"fan-out {method} on {pv.name} to {p.ActorNumber} failed: {e.GetBaseException().Message}"); }
        }
        // The host's copy goes last, even if every remote send failed, and the method still
        // returns true.
        try { pv.RPC(method, PhotonNetwork.LocalPlayer, args); }
        catch (System.Exception e) { Log.Warn($"fan-out {method} on {pv.name}: local half failed: {e.GetBaseException().Message}"); }
        Log.Debug($"-> fan-out {pv.name}.{method}({ArgsString(args)}) to {sent} of {targets.Count} players + host");
        return true;
    }

    // A raw event to a single player.
    internal static bool RawEvent(byte code, object content, Player target, EventCaching caching = EventCaching.DoNotCache)
    {
        if (!IsHost || !InRoom(target))
            return false;
        try
        {
            // The event is reliable and goes to one actor. By default it is not cached, so players
            // who join later never see it.
            var opts = new RaiseEventOptions { TargetActors = new[] { target.ActorNumber }, CachingOption = caching };
            return PhotonNetwork.NetworkingClient.OpRaiseEvent(code, content, opts, ExitGames.Client.Photon.SendOptions.SendReliable);
        }
        catch (System.Exception e)
        {
            Log.Warn($"raw event {code} to {target.ActorNumber} failed: {e.GetBaseException().Message}");
            return false;
        }
    }

    internal static void Kick(Player p, string why)
    {
        if (!IsHost || !InRoom(p) || p.IsLocal)
            return;
        Log.Warn($"kicking {p.NickName} ({p.ActorNumber}): {why}");
        // Noted before the kick request, so the note exists even if KickPlayer throws.
        JoinDiagnostics.NoteKick(p, why);
        try { NetworkManager.instance?.KickPlayer(p); }
        catch (System.Exception e) { Log.Warn($"kick failed: {e.Message}"); }
    }

    private static string ArgsString(object[] args) => args == null || args.Length == 0
        ? "" : string.Join(", ", System.Array.ConvertAll(args, a => a == null ? "null" : a.ToString()));
}
