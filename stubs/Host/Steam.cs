// Stand-in for the other players on Steam: the host joins the local user to a lobby and plays remote
// members through the in-memory Steam: adds and removes them, sets their member data, sends packets as
// them and reads the packets they were sent.
using System.Collections.Generic;
using System.Linq;
using Steamworks;

namespace Host
{
	public static class Steam
	{
		public static ulong LocalUser => SteamState.LocalUser;

		/// <summary>Joins the local user to a lobby owned by the given member, as the game's lobby code names it.</summary>
		public static void JoinLobby(ulong lobby, ulong owner)
		{
			var state = new SteamState.Lobby { Owner = owner };
			state.Members.Add(LocalUser);
			if (owner != LocalUser) state.Members.Add(owner);
			SteamState.Lobbies[lobby] = state;
			MonoSingleton<MultiplayerManager>.I.LobbyCode = lobby.ToString();
		}
		/// <summary>Takes the local user out of the lobby the game's lobby code names.</summary>
		public static void LeaveLobby()
		{
			MultiplayerManager manager = MonoSingleton<MultiplayerManager>.I;
			if (ulong.TryParse(manager.LobbyCode, out ulong lobby)) RemoveMember(lobby, LocalUser);
			manager.LobbyCode = "";
		}
		public static void AddMember(ulong lobby, ulong member) { if (!SteamState.Lobbies[lobby].Members.Contains(member)) SteamState.Lobbies[lobby].Members.Add(member); }
		/// <summary>A member leaves: their data goes, and ownership passes to the longest-standing member left.</summary>
		public static void RemoveMember(ulong lobby, ulong member)
		{
			SteamState.Lobby state = SteamState.Lobbies[lobby];
			state.Members.Remove(member);
			foreach (var key in state.Data.Keys.Where(k => k.member == member).ToList()) state.Data.Remove(key);
			if (state.Owner == member) state.Owner = state.Members.Count > 0 ? state.Members[0] : 0;
		}
		public static void SetMemberData(ulong lobby, ulong member, string key, string value) => SteamState.Lobbies[lobby].Data[(member, key)] = value;
		public static string MemberData(ulong lobby, ulong member, string key) => SteamMatchmaking.GetLobbyMemberData(new CSteamID(lobby), new CSteamID(member), key);
		/// <summary>A packet from a remote member to the local user.</summary>
		public static void SendAs(ulong from, byte[] data, int channel) => SteamState.Deliver(from, LocalUser, data, channel);
		/// <summary>Takes every packet the local user sent to a remote member on a channel.</summary>
		public static List<byte[]> Received(ulong member, int channel)
		{
			var packets = new List<byte[]>();
			var inbox = SteamState.Inbox(member, channel);
			while (inbox.Count > 0) packets.Add(inbox.Dequeue().data);
			return packets;
		}
		public static bool Accepted(ulong member) => SteamState.Accepted.Contains(member);
	}
}
