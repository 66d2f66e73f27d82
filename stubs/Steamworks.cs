// Stand-in for Steam's client API: lobby data and member counts over a lobby list, and the friends
// list, which the host program (the example) or a test fills.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong steamID)
        {
            m_SteamID = steamID;
        }

        public static explicit operator CSteamID(ulong value) => new CSteamID(value);

        public override string ToString() => m_SteamID.ToString();
    }

    public enum EFriendRelationship
    {
        k_EFriendRelationshipNone,
        k_EFriendRelationshipFriend
    }

    public class Lobby
    {
        public CSteamID Id;
        public int Members;
        public int MemberLimit;
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
    }

    public static class SteamMatchmaking
    {
        // The lobbies Steam lists, in the order it lists them.
        public static readonly List<Lobby> Lobbies = new List<Lobby>();

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            var lobby = Find(steamIDLobby);
            return lobby != null && lobby.Data.TryGetValue(pchKey, out string value) ? value : "";
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => Find(steamIDLobby)?.MemberLimit ?? 0;

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Find(steamIDLobby)?.Members ?? 0;

        private static Lobby Find(CSteamID steamIDLobby) => Lobbies.Find(l => l.Id.m_SteamID == steamIDLobby.m_SteamID);
    }

    public static class SteamFriends
    {
        public static readonly HashSet<ulong> Friends = new HashSet<ulong>();

        public static EFriendRelationship GetFriendRelationship(CSteamID steamIDFriend)
        {
            return Friends.Contains(steamIDFriend.m_SteamID) ? EFriendRelationship.k_EFriendRelationshipFriend : EFriendRelationship.k_EFriendRelationshipNone;
        }
    }
}
