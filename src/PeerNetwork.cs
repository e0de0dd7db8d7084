/*
 * Finds other players in the current Steam lobby who run a matching build and exchanges encoded
 * messages with them over one Steam P2P channel. It finds them by publishing a session and asset
 * advertisement in lobby member data. Tick drives everything: it notices lobby changes and resets
 * through Leave, re-reads member data every 0.75 s in Refresh, drains incoming packets in Read,
 * and broadcasts the Snapshot delegate's message every 2 s. Peers maps Steam IDs to per-peer
 * state, which screens each incoming message before Received fires. Any exception inside Tick sets
 * Fault, and after that Tick and Broadcast do nothing.
 */
using System;
using System.Collections.Generic;
using BonkTogether.Core;
using Steamworks;
using UnityEngine;

namespace BonkTogether
{
internal sealed class PeerNetwork : IDisposable
{
	internal sealed class Peer { public CSteamID Id; public PeerState State; }
	public event Action<Peer,Message> Received;
	public event Action Reset;
	public event Action Incompatible;
	public readonly Dictionary<ulong,Peer> Peers = new Dictionary<ulong,Peer>();
	public ulong Self { get { return SteamUser.GetSteamID().m_SteamID; } }
	/// <summary>
	/// The lobby owner leads if it is us or a known compatible peer. Otherwise the lowest Steam ID
	/// among us and our peers leads, so every modded member settles on the same leader. Example:
	/// the owner is unmodded, we are 50 and the peers are 30 and 70, so the leader is 30.
	/// </summary>
	public ulong Leader
	{
		get
		{
			ulong self=Self,owner = lobby==CSteamID.Nil?self:SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
			if (owner==self || Peers.ContainsKey(owner)) return owner;
			ulong fallback=self; foreach (ulong id in Peers.Keys) if (id<fallback) fallback=id;
			return fallback;
		}
	}
	/// <summary>
	/// Peers[leader] cannot miss, because Leader only returns Self or a key already in Peers.
	/// </summary>
	public ulong LeaderSession { get { ulong leader=Leader; return leader==Self?Session:Peers[leader].State.Session; } }
	public string Fault { get; private set; }
	public ulong Session { get; private set; }
	private readonly ulong asset;
	private CSteamID lobby;
	private uint serial;
	private bool disposed;
	private double nextRefresh,nextSnapshot;
	/// <summary>
	/// One reused receive buffer of 1 MiB; Read throws on anything larger, and Tick turns that into
	/// a Fault.
	/// </summary>
	private readonly byte[] scratch=new byte[1048576];
	/// <summary>
	/// found and incompatibleNow are rebuilt on every Refresh. incompatible remembers members
	/// already warned about, so the warning and the Incompatible event fire once per member for as
	/// long as they stay mismatched.
	/// </summary>
	private readonly HashSet<ulong> found=new HashSet<ulong>(), incompatible=new HashSet<ulong>(), incompatibleNow=new HashSet<ulong>();
	private readonly List<ulong> removed=new List<ulong>();
	private Callback<P2PSessionRequest_t> requests;
	/// <summary>
	/// Must be assigned before the first Tick that finds a lobby, because Tick and Refresh call it
	/// without a null check.
	/// </summary>
	public Func<Message> Snapshot;
	public PeerNetwork(ulong fingerprint)
	{
		asset=fingerprint;
		// Only members already discovered as compatible peers get their P2P session request
		// accepted; other requests are left unanswered.
		requests=Callback<P2PSessionRequest_t>.Create(delegate(P2PSessionRequest_t request) { if (Peers.ContainsKey(request.m_steamIDRemote.m_SteamID)) SteamNetworking.AcceptP2PSessionWithUser(request.m_steamIDRemote); });
	}
	private static CSteamID CurrentLobby()
	{
		MultiplayerManager manager=MonoSingleton<MultiplayerManager>.I;ulong id;
		if (!manager || !MonoSingleton<MainSceneManager>.I || !ulong.TryParse(manager.LobbyCode,out id)) return CSteamID.Nil;
		return new CSteamID(id);
	}
	public void Tick(double now)
	{
		if (disposed || Fault!=null) return;
		try
		{
			CSteamID active=Plugin.Enabled.Value?CurrentLobby():CSteamID.Nil;
			if (active!=lobby)
			{
				Leave(); lobby=active;
				if (lobby!=CSteamID.Nil)
				{
					// Each lobby join gets a fresh random session ID and restarts the serial. Zero
					// is skipped because Leave uses Session 0 for having no session.
					byte[] random=Guid.NewGuid().ToByteArray(); Session=BitConverter.ToUInt64(random,0); if (Session==0) Session=1; serial=0;
					SteamMatchmaking.SetLobbyMemberData(lobby,Wire.DiscoveryKey,Wire.Advertisement(Session,asset));
					nextRefresh=nextSnapshot=0; Plugin.Log.LogInfo("Bat peer discovery active in current lobby.");
				}
			}
			if (lobby==CSteamID.Nil) return;
			if (now>=nextRefresh) { nextRefresh=now+.75; Refresh(); }
			Read(now);
			if (now>=nextSnapshot) { nextSnapshot=now+2; Broadcast(Snapshot()); }
		}
		catch (Exception error)
		{
			Fault="Multiplayer unavailable; see BepInEx log";
			Plugin.Log.LogError("Bonk Together multiplayer stopped: "+error);
			Leave();
		}
	}
	private void Refresh()
	{
		bool changed=false;found.Clear();incompatibleNow.Clear();
		int count=Math.Min(256,SteamMatchmaking.GetNumLobbyMembers(lobby));CSteamID self=SteamUser.GetSteamID();
		Peer known;
		for (int i=0;i<count;i++)
		{
			CSteamID id=SteamMatchmaking.GetLobbyMemberByIndex(lobby,i);if (id==self) continue;
			string data=SteamMatchmaking.GetLobbyMemberData(lobby,id,Wire.DiscoveryKey);ulong session;
			// Empty data means a member without the mod, and it is ignored quietly. Non-empty data
			// that fails to parse means a protocol or asset mismatch.
			if (!Wire.TryAdvertisement(data,asset,out session))
			{
				if (!string.IsNullOrEmpty(data))
				{
					incompatibleNow.Add(id.m_SteamID);
					if (incompatible.Add(id.m_SteamID))
					{
						Plugin.Log.LogWarning("A lobby member has an incompatible Bonk Together protocol or asset version. No bat packets will be sent to them.");
						if (Incompatible!=null) Incompatible();
					}
				}
				continue;
			}
			found.Add(id.m_SteamID);
			// A new member, or a known one whose session changed because they rejoined, gets fresh
			// state. Any old channel is closed first, and the new peer gets an immediate snapshot.
			if (!Peers.TryGetValue(id.m_SteamID,out known) || known.State.Session!=session)
			{
				if (known!=null) SteamNetworking.CloseP2PChannelWithUser(known.Id,Wire.Channel);
				Peers[id.m_SteamID]=new Peer { Id=id, State=new PeerState(session,asset) };changed=true;
				Send(id,Snapshot());Plugin.Log.LogInfo("Compatible bat peer discovered.");
			}
		}
		// Stale IDs are collected first, because the dictionary cannot be modified while it is
		// being enumerated.
		removed.Clear();
		foreach (KeyValuePair<ulong,Peer> pair in Peers)
			if (!found.Contains(pair.Key)) removed.Add(pair.Key);
		foreach (ulong id in removed) { SteamNetworking.CloseP2PChannelWithUser(Peers[id].Id,Wire.Channel); Peers.Remove(id); }
		if (changed || removed.Count>0) { if (MembersChanged!=null) MembersChanged(); }
		// Members no longer seen as mismatched are forgotten, so they are warned about again if
		// they come back incompatible.
		incompatible.IntersectWith(incompatibleNow);
	}
	public event Action MembersChanged;
	private void Read(double now)
	{
		uint size;
		// At most 32 packets per tick, so a flood cannot stall a frame.
		for (int guard=0;guard<32 && SteamNetworking.IsP2PPacketAvailable(out size,Wire.Channel);guard++)
		{
			if (size>scratch.Length) throw new InvalidOperationException("Steam packet exceeds the bounded receive buffer");
			uint read;CSteamID remote;
			if (!SteamNetworking.ReadP2PPacket(scratch,(uint)scratch.Length,out read,out remote,Wire.Channel)) break;
			Peer peer;Message message;
			// Packets from non-peers, packets that fail to decode and messages the peer state
			// rejects are all dropped silently.
			if (Peers.TryGetValue(remote.m_SteamID,out peer) && Wire.TryDecode(scratch,(int)read,out message) && peer.State.Apply(message,now) && Received!=null) Received(peer,message);
		}
	}
	public void Broadcast(Message message)
	{
		if (disposed || lobby==CSteamID.Nil || Fault!=null) return;
		foreach (Peer peer in Peers.Values) Send(peer.Id,message);
	}
	private void Send(CSteamID peer,Message message)
	{
		// The same message object is restamped for each recipient, so a Broadcast gives every peer
		// its own serial. The serial wraps to 0 after 2^32-1 sends, and the next line throws at
		// that point.
		message.Session=Session;message.Asset=asset;message.Serial=++serial;
		if (serial==0) throw new InvalidOperationException("Bat packet serial exhausted; rejoin the lobby");
		byte[] packet=Wire.Encode(message);
		if (!SteamNetworking.SendP2PPacket(peer,packet,(uint)packet.Length,EP2PSend.k_EP2PSendReliable,Wire.Channel)) Plugin.Log.LogWarning("Steam could not queue a bat packet to a modded peer.");
	}
	private void Leave()
	{
		if (lobby!=CSteamID.Nil || Peers.Count>0)
		{
			// Steam is touched only while the SteamManager exists and is initialised; otherwise
			// only local state is cleared.
			bool steamReady=UnityEngine.Object.FindFirstObjectByType<SteamManager>() && SteamManager.Initialized;
			if (steamReady)
			{
				if (lobby!=CSteamID.Nil) SteamMatchmaking.SetLobbyMemberData(lobby,Wire.DiscoveryKey,"");
				foreach (Peer peer in Peers.Values) SteamNetworking.CloseP2PChannelWithUser(peer.Id,Wire.Channel);
			}
		}
		Peers.Clear();incompatible.Clear();lobby=CSteamID.Nil;Session=0;if (Reset!=null) Reset();
	}
	public void Dispose()
	{
		if (disposed)return;disposed=true;
		// Errors during teardown are logged rather than thrown, so the callback below is still
		// released.
		try { Leave(); } catch (Exception exception) { Plugin.Log.LogWarning("Bat peer teardown: "+exception.Message); }
		if (requests != null) requests.Dispose(); requests=null;
	}
}
}
