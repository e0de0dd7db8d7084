// Stand-in for Steamworks.NET: an in-memory lobby (local user, owner, members, member data) and P2P
// inboxes by user and channel. The host plays remote members through Host.Steam; a remote's first
// packet raises the P2PSessionRequest_t callback.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
	public struct CSteamID : IEquatable<CSteamID>
	{
		public ulong m_SteamID;
		public CSteamID(ulong id) { m_SteamID = id; }
		public static readonly CSteamID Nil = new CSteamID(0);
		public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
		public override bool Equals(object other) => other is CSteamID id && Equals(id);
		public override int GetHashCode() => m_SteamID.GetHashCode();
		public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
		public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
		public override string ToString() => m_SteamID.ToString();
	}

	public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendUnreliableNoDelay = 1, k_EP2PSendReliable = 2, k_EP2PSendReliableWithBuffering = 3 }

	public struct P2PSessionRequest_t { public CSteamID m_steamIDRemote; }

	/// <summary>The in-memory Steam: who is who, the lobbies and every user's inboxes.</summary>
	internal static class SteamState
	{
		internal sealed class Lobby
		{
			public ulong Owner;
			public readonly List<ulong> Members = new List<ulong>();
			public readonly Dictionary<(ulong member, string key), string> Data = new Dictionary<(ulong, string), string>();
		}
		internal static ulong LocalUser = 76561198000000001;
		internal static readonly Dictionary<ulong, Lobby> Lobbies = new Dictionary<ulong, Lobby>();
		internal static readonly Dictionary<(ulong to, int channel), Queue<(ulong from, byte[] data)>> Inboxes = new Dictionary<(ulong, int), Queue<(ulong, byte[])>>();
		internal static readonly HashSet<(ulong local, ulong remote)> Sessions = new HashSet<(ulong, ulong)>();
		internal static readonly HashSet<ulong> Accepted = new HashSet<ulong>();
		internal static readonly List<Delegate> Listeners = new List<Delegate>();
		internal static Queue<(ulong from, byte[] data)> Inbox(ulong to, int channel)
		{
			if (!Inboxes.TryGetValue((to, channel), out var queue)) Inboxes[(to, channel)] = queue = new Queue<(ulong, byte[])>();
			return queue;
		}
		internal static void Deliver(ulong from, ulong to, byte[] data, int channel)
		{
			Inbox(to, channel).Enqueue((from, data));
			// Listeners run at once, inside the send, where Steamworks.NET runs callbacks only
			// from SteamAPI.RunCallbacks.
			if (to == LocalUser && Sessions.Add((to, from)))
				foreach (Callback<P2PSessionRequest_t>.DispatchDelegate listener in Listeners.OfType<Callback<P2PSessionRequest_t>.DispatchDelegate>().ToArray())
					listener(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(from) });
		}
	}

	public sealed class Callback<T>
	{
		public delegate void DispatchDelegate(T param);
		readonly DispatchDelegate handler;
		Callback(DispatchDelegate handler) { this.handler = handler; SteamState.Listeners.Add(handler); }
		public static Callback<T> Create(DispatchDelegate handler) => new Callback<T>(handler);
		public void Dispose() => SteamState.Listeners.Remove(handler);
	}

	public static class SteamUser
	{
		/// <summary>
		/// Always the fixed SteamState.LocalUser, not an id read from a running Steam client.
		/// </summary>
		public static CSteamID GetSteamID() => new CSteamID(SteamState.LocalUser);
	}

	public static class SteamMatchmaking
	{
		static SteamState.Lobby Find(CSteamID lobby) => SteamState.Lobbies.TryGetValue(lobby.m_SteamID, out var l) ? l : null;
		public static CSteamID GetLobbyOwner(CSteamID lobby) => new CSteamID(Find(lobby)?.Owner ?? 0);
		public static int GetNumLobbyMembers(CSteamID lobby) => Find(lobby)?.Members.Count ?? 0;
		public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index)
		{
			var l = Find(lobby);
			return l != null && index >= 0 && index < l.Members.Count ? new CSteamID(l.Members[index]) : CSteamID.Nil;
		}
		public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key)
			=> Find(lobby) is { } l && l.Data.TryGetValue((member.m_SteamID, key), out string value) ? value : "";
		public static void SetLobbyMemberData(CSteamID lobby, string key, string value)
		{
			if (Find(lobby) is { } l) l.Data[(SteamState.LocalUser, key)] = value;
		}
	}

	public static class SteamNetworking
	{
		public static bool AcceptP2PSessionWithUser(CSteamID remote) => SteamState.Accepted.Add(remote.m_SteamID) || true;
		public static bool CloseP2PChannelWithUser(CSteamID remote, int channel)
		{
			SteamState.Accepted.Remove(remote.m_SteamID);
			SteamState.Sessions.Remove((SteamState.LocalUser, remote.m_SteamID));
			var inbox = SteamState.Inbox(SteamState.LocalUser, channel);
			var kept = inbox.Where(p => p.from != remote.m_SteamID).ToList();
			inbox.Clear();
			foreach (var p in kept) inbox.Enqueue(p);
			return true;
		}
		public static bool IsP2PPacketAvailable(out uint size, int channel = 0)
		{
			var inbox = SteamState.Inbox(SteamState.LocalUser, channel);
			size = inbox.Count > 0 ? (uint)inbox.Peek().data.Length : 0;
			return inbox.Count > 0;
		}
		public static bool ReadP2PPacket(byte[] dest, uint cubDest, out uint size, out CSteamID remote, int channel = 0)
		{
			var inbox = SteamState.Inbox(SteamState.LocalUser, channel);
			size = 0; remote = CSteamID.Nil;
			if (inbox.Count == 0) return false;
			var (from, data) = inbox.Dequeue();
			size = (uint)Math.Min(data.Length, cubDest);
			Array.Copy(data, dest, size);
			remote = new CSteamID(from);
			return true;
		}
		/// <summary>
		/// sendType is ignored: every packet arrives whole and in order, even unreliable ones,
		/// which real Steam may drop or reorder.
		/// </summary>
		public static bool SendP2PPacket(CSteamID remote, byte[] data, uint cubData, EP2PSend sendType, int channel = 0)
		{
			if (remote == CSteamID.Nil) return false;
			byte[] copy = new byte[cubData];
			Array.Copy(data, copy, cubData);
			SteamState.Deliver(SteamState.LocalUser, remote.m_SteamID, copy, channel);
			return true;
		}
	}
}
