// Stand-in for the Steam client library (Steamworks): this machine's Steam id, friends and the
// lobby the game opens beside the Photon room. Stand-in API: SteamClient.Start, Lobby.Create and
// Lobby.AddMember (which fires OnLobbyMemberJoined).
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator ulong(SteamId id) => id.Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public bool Equals(SteamId o) => o.Value == Value;
        public override bool Equals(object o) => o is SteamId s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
        /// <summary>
        /// The name is made up from the id, unlike Facepunch.Steamworks, which returns the friend's
        /// Steam persona name.
        /// </summary>
        public string Name => "steam" + Id.Value;
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }
        /// <summary>
        /// The argument becomes this machine's Steam id, and Start cannot fail. The real
        /// SteamClient.Start takes the app id, reads the user's id from the running Steam client
        /// and throws if it cannot initialise.
        /// </summary>
        public static void Start(ulong steamId) { SteamId = steamId; IsValid = steamId != 0; }
        public static void Shutdown() { IsValid = false; SteamId = default; }
    }

    public static class SteamMatchmaking
    {
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        internal static void MemberJoined(Lobby lobby, Friend friend) => OnLobbyMemberJoined?.Invoke(lobby, friend);
    }
}

namespace Steamworks.Data
{
    public enum LobbyKind { Private, FriendsOnly, Public }

    /// <summary>A lobby handle; its state lives in the stand-in's registry under its id.</summary>
    public struct Lobby
    {
        sealed class State
        {
            internal SteamId Owner;
            internal readonly List<Friend> Members = new List<Friend>();
            internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            internal bool Joinable = true;
            internal LobbyKind Kind = LobbyKind.Public;
        }
        static readonly Dictionary<ulong, State> States = new Dictionary<ulong, State>();
        static ulong _next = 109775240000000000;

        public SteamId Id;
        public Lobby(SteamId id) { Id = id; }
        State S => States.TryGetValue(Id.Value, out var s) ? s : null;

        public static Lobby Create(SteamId owner)
        {
            var lobby = new Lobby(++_next);
            States[lobby.Id.Value] = new State { Owner = owner };
            lobby.S.Members.Add(new Friend(owner));
            return lobby;
        }

        public void AddMember(SteamId member)
        {
            var f = new Friend(member);
            S.Members.Add(f);
            SteamMatchmaking.MemberJoined(this, f);
        }

        public IEnumerable<Friend> Members => S?.Members.ToArray() ?? Array.Empty<Friend>();
        public Friend Owner => new Friend(S?.Owner ?? default);
        public bool IsOwnedBy(SteamId k) => S != null && S.Owner.Value == k.Value;
        public string GetData(string key) => S != null && S.Data.TryGetValue(key, out var v) ? v : "";
        public bool SetData(string key, string value) { if (S == null) return false; S.Data[key] = value; return true; }
        /// <summary>This machine leaves the lobby.</summary>
        public void Leave() => S?.Members.RemoveAll(f => f.Id.Value == SteamClient.SteamId.Value);
        public bool SetJoinable(bool b) { if (S == null) return false; S.Joinable = b; return true; }
        public bool SetPrivate() => SetKind(LobbyKind.Private);
        public bool SetFriendsOnly() => SetKind(LobbyKind.FriendsOnly);
        public bool SetPublic() => SetKind(LobbyKind.Public);
        bool SetKind(LobbyKind k) { if (S == null) return false; S.Kind = k; return true; }
        /// <summary>Stand-in API: whether the lobby can be joined, and its type.</summary>
        public bool Joinable => S?.Joinable ?? false;
        public LobbyKind Kind => S?.Kind ?? LobbyKind.Private;
    }
}
