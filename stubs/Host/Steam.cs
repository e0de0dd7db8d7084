// Stand-in for the other players on Steam: the host joins the local user to a lobby and plays remote
// members through the in-memory Steam: adds and removes them, sets their member data, sends packets as
// them and reads the packets they were sent.
using System.Collections.Generic;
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
		public static void LeaveLobby() => MonoSingleton<MultiplayerManager>.I.LobbyCode = "";
		public static void AddMember(ulong lobby, ulong member) { if (!SteamState.Lobbies[lobby].Members.Contains(member)) SteamState.Lobbies[lobby].Members.Add(member); }
		public static void RemoveMember(ulong lobby, ulong member) => SteamState.Lobbies[lobby].Members.Remove(member);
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
