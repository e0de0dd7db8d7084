// Stand-in for PurrNet: PlayerID with value equality, SyncVar<T>.value, the identity members a network
// behaviour carries (owner, isOwner, isSpawned), and NetworkAnimator.
using System;
using UnityEngine;

namespace PurrNet
{
	public readonly struct PlayerID : IEquatable<PlayerID>
	{
		public readonly ulong id;
		public PlayerID(ulong id) { this.id = id; }
		public bool Equals(PlayerID other) => id == other.id;
		public override bool Equals(object other) => other is PlayerID p && Equals(p);
		public override int GetHashCode() => id.GetHashCode();
		public static bool operator ==(PlayerID a, PlayerID b) => a.id == b.id;
		public static bool operator !=(PlayerID a, PlayerID b) => a.id != b.id;
		public override string ToString() => "PlayerID:" + id;
	}

	public sealed class SyncVar<T>
	{
		public T value { get; set; }
		public SyncVar(T initial = default) { value = initial; }
	}

	public class NetworkIdentity : MonoBehaviour
	{
		public PlayerID? owner { get; set; }
		public bool isSpawned { get; set; } = true;
		/// <summary>The local player's id, set by the host.</summary>
		public static PlayerID? LocalPlayer { get; set; }
		public bool isOwner => owner.HasValue && LocalPlayer.HasValue && owner.Value == LocalPlayer.Value;
	}

	public class NetworkBehaviour : NetworkIdentity { }

	public sealed class NetworkAnimator : NetworkBehaviour
	{
		/// <summary>The triggers set through this animator, in order.</summary>
		public readonly System.Collections.Generic.List<string> Triggers = new System.Collections.Generic.List<string>();
		public void SetTrigger(string name) { Triggers.Add(name); GetComponent<Animator>()?.SetTrigger(name); }
	}
}
