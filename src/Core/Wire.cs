/*
 * Defines a fixed 208-byte binary message and the rules around it. Valid checks every field's
 * range and the cross-field constraints. Encode refuses invalid messages and writes the fields in
 * a fixed order, and TryDecode reads that same order back and validates again. PeerState applies
 * decoded messages from one remote peer: it rejects stale serials, rate-limits with two token
 * buckets, and tracks the peer's current swing, hit and rebound state. Advertisement and
 * TryAdvertisement format and parse a version|session|asset text, and Variant maps a swing number
 * to a per-session index.
 */
using System;
using System.IO;

namespace BonkTogether.Core {
    /// <summary>A versioned packet kind.</summary>
    public enum MessageKind : byte {
        /// <summary>
        /// These byte values travel in the header's kind byte; Valid accepts 1 to 4 through the
        /// shared rules and sends 5 to the separate world-state check.
        /// </summary>
        Snapshot = 1,
        Swing = 2,
        Hit = 3,
        Reaction = 4,
        WorldState = 5
    }

    /// <summary>
    /// Carried as one byte in every message; ValidWorld accepts a value other than None only on a
    /// Hit, with per-action ownership rules.
    /// </summary>
    public enum WorldAction : byte {
        None = 0,
        Npc = 1,
        Coconut = 2,
        Umbrella = 3,
        Basketball = 4,
        BallDisarm = 5
    }

    /// <summary>
    /// A fixed-size value-only message.
    /// </summary>
    public struct Message {
        public MessageKind Kind;
        public bool Equipped;
        public bool LeftHanded;
        public bool PlayerHit;
        public bool Reverse;
        public bool Chained;
        public bool Rebounded;
        /// <summary>
        /// Only valid on an equipped snapshot; kept false on explicit swing entries.
        /// </summary>
        public bool FreshEquip;
        public bool SoftImpact;
        public bool Overhead;
        public bool Preparing;
        /// <summary>
        /// Milliseconds since charging began; Valid allows 0 to 1500 and requires 0 unless
        /// Preparing, which keeps the ushort cast in Encode lossless.
        /// </summary>
        public int ChargeAgeMs;
        public ulong Session;
        public ulong Asset;
        public uint Serial;
        public uint Swing;
        /// <summary>
        /// Milliseconds the sender's swing had already run when sent; PeerState subtracts it from
        /// the receive time to back-date SwingStarted.
        /// </summary>
        public int AgeMs;
        public float X;
        public float Y;
        public float Z;
        /// <summary>
        /// Valid allows a nonzero Target only on a Hit, and only together with PlayerHit.
        /// </summary>
        public ulong Target;
        public ulong Source;
        public ulong SourceSession;
        public float NX;
        public float NY;
        public float NZ;
        public int ImpactAgeMs;
        public byte Tape;
        public float PX;
        public float PY;
        public float PZ;
        public float AX;
        public float AY;
        public float AZ;
        public float Turn;
        public bool HasEntry;
        public float EX;
        public float EY;
        public float EZ;
        public float EAX;
        public float EAY;
        public float EAZ;
        public float EntryTurn;
        public float ENX;
        public float ENY;
        public float ENZ;
        /// <summary>
        /// Packed into 24 bits, so Valid rejects anything above 0xffffff; it must stay zero except
        /// on a Hit that did not strike a player.
        /// </summary>
        public uint SurfaceColor;
        public byte SurfaceKind;

        public WorldAction World;
        public byte Detail;
        public float DX;
        public float DY;
        public float DZ;
        public ulong DialogueHash;
        public ulong ObjectId;
        public byte NpcLine;
        /// <summary>
        /// Stock, Capacity, Revision and CooldownMs belong to WorldState messages; ValidWorld
        /// rejects any nonzero value on other kinds.
        /// </summary>
        public byte Stock;
        public byte Capacity;
        public uint Revision;
        public ushort CooldownMs;
        public bool LowBall;
        public bool LoveSwing;
    }

    /// <summary>
    /// Pure deterministic packet policy, independent of Steam, UI, and Unity object lifetimes.
    /// </summary>
    public sealed class PeerState {
        public readonly ulong Session;
        public readonly ulong Asset;
        /// <summary>
        /// Serial of the last accepted message; Apply requires each new one to be strictly larger,
        /// so duplicates and reordered packets are dropped.
        /// </summary>
        uint serial;
        /// <summary>
        /// Two token buckets share one refill clock. tokens refills at 15 per second up to 30 for
        /// snapshots, swings, hits and reactions, and worldTokens refills at 8 per second up to 32
        /// for WorldState; both start full.
        /// </summary>
        double tokens = 30, worldTokens = 32, lastTokenTime;
        /// <summary>
        /// Starts far in the past so the first swing is never held back by the spacing gate.
        /// </summary>
        double lastSwingAt = -100d;
        public bool Equipped { get; private set; }
        public bool LeftHanded { get; private set; }
        public bool Reverse { get; private set; }
        public bool Chained { get; private set; }
        public uint Swing { get; private set; }
        /// <summary>
        /// Receive time minus the sender's AgeMs: a swing reported 200 ms old at now 10.0 started
        /// at 9.8.
        /// </summary>
        public double SwingStarted { get; private set; }
        public bool HasHit { get; private set; }
        public bool Rebounded { get; private set; }
        public int ImpactAgeMs { get; private set; }
        public byte Tape { get; private set; }
        public Message Rebound { get; private set; }
        public uint ReboundSerial { get; private set; }
        public bool Overhead { get; private set; }
        public bool Preparing { get; private set; }
        public bool LowBall { get; private set; }
        public bool LoveSwing { get; private set; }
        public double ChargeStarted { get; private set; }
        /// <summary>
        /// Last message that carried HasEntry; cleared when a later message without one names a
        /// different swing or is unequipped.
        /// </summary>
        public Message Entry { get; private set; }
        public PeerState(ulong session, ulong asset) { Session = session; Asset = asset; }
        /// <summary>
        /// Returns true when m is accepted and folded into the state. Every false leaves the
        /// properties untouched, though a rejection after the token checks has already spent a
        /// token.
        /// </summary>
        public bool Apply(Message m, double now) {
            if (!Wire.Valid(m)) return false;
            // Invalid, stale or duplicate messages and ones for another session or asset are
            // refused before any refill, so they leave the buckets and their clock unchanged.
            if (m.Session != Session || m.Asset != Asset || m.Serial <= serial) return false;
            // Refills by elapsed seconds, and Max ignores a clock that steps backwards. After 0.5
            // s idle, tokens gains 7.5 and worldTokens 4, each capped.
            tokens = System.Math.Min(30, tokens + System.Math.Max(0, now - lastTokenTime) * 15);
            worldTokens = System.Math.Min(32, worldTokens + System.Math.Max(0, now - lastTokenTime) * 8);
            lastTokenTime = now;
            // World-state messages draw only on their own bucket and carry no swing state, so they
            // advance the serial and stop here.
            if (m.Kind == MessageKind.WorldState) {
                if (worldTokens < 1) return false;
                worldTokens--;
                serial = m.Serial;
                return true;
            }
            if (tokens < 1) return false;
            tokens--;
            // Reactions spend a regular token and advance the serial but change no swing state.
            if (m.Kind == MessageKind.Reaction) { serial = m.Serial; return true; }
            // Later swings must clear about half a full remote swing; the explicit swing for a number
            // a snapshot already announced is the same swing and passes.
            if (m.Kind == MessageKind.Swing && m.Swing < Swing || m.Kind == MessageKind.Swing && m.Swing > Swing && now - lastSwingAt < .45 * .95)
                return false;
            // Uses the same .45 × .95 = 0.4275 s gate as swings, but a snapshot whose AgeMs is 900
            // or more passes, since that swing was already well under way when sent.
            if (m.Kind == MessageKind.Snapshot && m.Swing > Swing && m.AgeMs < 900 && now - lastSwingAt < .45 * .95) return false;
            // A hit must belong to the current equipped swing, be its first hit, and arrive within
            // 1.65 s of the back-dated SwingStarted.
            if (m.Kind == MessageKind.Hit && (!Equipped || m.Swing != Swing || HasHit || now - SwingStarted > 1.65))
                return false;
            // A hit's hand and swing-style tags must match the ones recorded for that swing.
            if (m.Kind == MessageKind.Hit && (m.LeftHanded != LeftHanded
                || m.Reverse != Reverse || m.Chained != Chained || m.Overhead != Overhead || m.LowBall != LowBall || m.LoveSwing != LoveSwing)) return false;
            // An in-flight snapshot tagged for the latest swing must agree with that swing's tags. A stale
            // event for an older swing carries that swing's own tags instead; letting it overwrite would
            // lock the hand sideways for the whole next swing.
            if (m.Kind == MessageKind.Snapshot && m.Equipped && Equipped && m.Swing == Swing && m.AgeMs < 900
                && (m.Reverse != Reverse || m.Chained != Chained || m.LeftHanded != LeftHanded || m.Overhead != Overhead
                || m.LowBall != LowBall || m.LoveSwing != LoveSwing)) return false;
            // From here on the message is accepted; the serial advances before any state changes.
            serial = m.Serial;
            // Only non-hit messages rewrite the equipped state and tags; a hit just marks the
            // swing as having landed.
            if (m.Kind != MessageKind.Hit) {
                Equipped = m.Equipped;
                LeftHanded = m.LeftHanded;
                Reverse = m.Reverse;
                Chained = m.Chained;
                Overhead = m.Overhead;
                LowBall = m.LowBall;
                LoveSwing = m.LoveSwing;
                // A higher swing number starts a fresh swing, so the hit and rebound flags reset
                // for it.
                if (m.Swing > Swing) {
                    Swing = m.Swing;
                    SwingStarted = now - m.AgeMs / 1000.0;
                    HasHit = false;
                    Rebounded = false;
                    // A late snapshot tagged with the new swing is already mid-swing; letting it
                    // set lastSwingAt here would gate the next swing for the whole grace.
                    if (m.AgeMs < 900) lastSwingAt = SwingStarted;
                }
                // An explicit Swing message always restarts the spacing gate and the start time,
                // even for the number a snapshot already announced.
                if (m.Kind == MessageKind.Swing) { lastSwingAt = now; SwingStarted = now - m.AgeMs / 1000.0; }
                // Unequipping pushes SwingStarted 3 s back and sets HasHit, so a later Hit for
                // this swing fails both the HasHit test and the 1.65 s window.
                if (!Equipped) { SwingStarted = now - 3; HasHit = true; }
                Tape = m.Tape;
                if (m.HasEntry) Entry = m;
                else if (Entry.Swing != m.Swing || !Equipped) Entry = default(Message);
            } else HasHit = true;
            // Preparing is taken from every accepted kind, hits included; Valid lets it be true
            // only on equipped snapshots.
            Preparing = m.Preparing;
            // ChargeStarted is back-dated by ChargeAgeMs the same way SwingStarted is by AgeMs,
            // and a new charge clears any rebound.
            if (Preparing) { ChargeStarted = now - m.ChargeAgeMs / 1000.0; Rebounded = false; }
            // Rebound data is kept only when it names the swing now tracked; a rebound tag on
            // another swing number is ignored.
            if (m.Swing == Swing && m.Rebounded) {
                Rebounded = true;
                ImpactAgeMs = m.ImpactAgeMs;
                Rebound = m;
                ReboundSerial = m.Serial;
                // The poster finished its whole swing answering the deflect, so a predecessor that
                // was lost on the unreliable channel must be released as done, or it runs out as a miss.
                if (m.Kind == MessageKind.Snapshot) HasHit = true;
            }
            return true;
        }
    }

    public static class Wire {
        /// <summary>
        /// Sent as one byte after Magic and as the first field of the advertisement; TryDecode and
        /// TryAdvertisement reject any other value.
        /// </summary>
        public const int Version = 9;
        /// <summary>
        /// Exact encoded length: the 8-byte header plus the field writes in Encode add up to 208,
        /// including three trailing zero bytes.
        /// </summary>
        public const int Size = 208;
        public const int Channel = 17491;
        public const double SwingSeconds = .9;
        public const string DiscoveryKey = "bonktogether";
        const int Magic = 1263423298;

        /// <summary>
        /// True unless n is NaN or positive or negative infinity.
        /// </summary>
        public static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
        /// <summary>Full semantic validation before a value crosses a channel.</summary>
        public static bool Valid(Message m) {
            // WorldState messages are checked only by ValidState; every other kind goes through
            // the shared rules below.
            if (m.Kind == MessageKind.WorldState) return ValidState(m);
            // Kind must be 1 to 4, so 0 and unknown bytes fail. Beyond per-field ranges, only a
            // Hit may name a Target or PlayerHit, and only a Reaction names a Source and
            // SourceSession. Entry, overhead, low-ball, love-swing, reverse and chained tags need
            // an equipped, numbered swing, and non-snapshot kinds need a nonzero Swing. Where a
            // message uses a direction (A on rebound, EA with an entry, N on a hit), its squared
            // length must exceed 0.8.
            return ValidWorld(m) && (MessageKind.Snapshot <= m.Kind && m.Kind <= MessageKind.Reaction)
            && m.Session != 0 && m.Asset != 0 && m.Serial != 0 && 0 <= m.AgeMs && m.AgeMs <= 3000
            && Finite(m.X) && Finite(m.Y) && Finite(m.Z) && Math.Abs(m.X) < 100000 && Math.Abs(m.Y) < 100000 && Math.Abs(m.Z) < 100000
            && m.Tape <= 6 && 0 <= m.ImpactAgeMs && m.ImpactAgeMs <= 900
            && Finite(m.PX) && Finite(m.PY) && Finite(m.PZ) && Math.Abs(m.PX) < 2 && Math.Abs(m.PY) < 2 && Math.Abs(m.PZ) < 2
            && Finite(m.AX) && Finite(m.AY) && Finite(m.AZ) && Math.Abs(m.AX) <= 1.01f && Math.Abs(m.AY) <= 1.01f && Math.Abs(m.AZ) <= 1.01f
            && Finite(m.Turn) && Math.Abs(m.Turn) <= 50
            && Finite(m.EX) && Finite(m.EY) && Finite(m.EZ) && Math.Abs(m.EX) < 2 && Math.Abs(m.EY) < 2 && Math.Abs(m.EZ) < 2
            && UnitComponent(m.EAX) && UnitComponent(m.EAY) && UnitComponent(m.EAZ) && UnitComponent(m.ENX)
            && UnitComponent(m.ENY) && UnitComponent(m.ENZ)
            && Finite(m.EntryTurn) && Math.Abs(m.EntryTurn) <= 50
            && m.SurfaceKind <= 4 && m.SurfaceColor <= 0xffffff
            && (m.SurfaceKind == 0 && m.SurfaceColor == 0 || m.Kind == MessageKind.Hit && !m.PlayerHit)
            && (!m.HasEntry || m.Equipped && m.Swing != 0 && m.Kind != MessageKind.Reaction
                && m.EAX * m.EAX + m.EAY * m.EAY + m.EAZ * m.EAZ > .8f)
            && UnitComponent(m.NX) && UnitComponent(m.NY) && UnitComponent(m.NZ)
            && (!m.PlayerHit || m.Kind == MessageKind.Hit)
            && (!m.FreshEquip || m.Kind == MessageKind.Snapshot && m.Equipped)
            && 0 <= m.ChargeAgeMs && m.ChargeAgeMs <= 1500
            && (m.Preparing || m.ChargeAgeMs == 0)
            && (!m.Preparing || m.Equipped && m.Kind == MessageKind.Snapshot && !m.Rebounded
                && (m.Swing == 0 || m.AgeMs >= 900))
            && (!m.Overhead || m.Equipped && m.Swing != 0 && !m.Chained)
            && (!m.LowBall || m.Equipped && m.Swing != 0 && !m.Overhead)
            && (!m.LoveSwing || m.Equipped && m.Swing != 0 && m.Kind != MessageKind.Reaction)
            && (!m.SoftImpact || m.Rebounded)
            && (m.Kind == MessageKind.Hit || m.Target == 0)
            && (m.Kind != MessageKind.Hit || m.PlayerHit == (m.Target != 0) && m.AgeMs >= m.ImpactAgeMs
                && m.NX * m.NX + m.NY * m.NY + m.NZ * m.NZ > .8f)
            && ((m.Kind == MessageKind.Reaction) ? m.Source != 0 && m.SourceSession != 0
                && m.Target == 0 && !m.Rebounded && !m.PlayerHit && !m.Equipped
                : m.Source == 0 && m.SourceSession == 0)
            && (!m.Rebounded || m.Equipped && m.Swing != 0 && m.AgeMs >= m.ImpactAgeMs
                && (m.AX * m.AX + m.AY * m.AY + m.AZ * m.AZ) > .8f)
            && (!m.Reverse && !m.Chained || m.Equipped && m.Swing != 0)
            && (m.Kind == MessageKind.Snapshot || m.Swing != 0 && (m.Equipped || m.Kind == MessageKind.Reaction));
        }
        /// <summary>
        /// Checks the world-action fields for non-state messages: D must be near-unit, state-only
        /// fields must be zero, and an action other than None is accepted only on a Hit.
        /// </summary>
        static bool ValidWorld(Message m) {
            if (!UnitComponent(m.DX) || !UnitComponent(m.DY) || !UnitComponent(m.DZ)) return false;
            if (m.Revision != 0 || m.Stock != 0 || m.Capacity != 0 || m.CooldownMs != 0) return false;
            // An Npc action needs a nonzero DialogueHash, Detail up to 5 and NpcLine up to 63;
            // other actions must leave all three zero.
            if (m.World == WorldAction.Npc) {
                if (m.Detail > 5 || m.NpcLine > 63 || m.DialogueHash == 0) return false;
            } else if (m.NpcLine != 0 || m.DialogueHash != 0 || m.Detail != 0) return false;
            // ObjectId is nonzero exactly when the action is Coconut.
            if ((m.World == WorldAction.Coconut) != (m.ObjectId != 0)) return false;
            // With no action, Detail and the D vector must all be zero.
            if (m.World == WorldAction.None) return m.Detail == 0 && m.DX == 0 && m.DY == 0 && m.DZ == 0;
            if (WorldAction.None < m.World && m.World <= WorldAction.BallDisarm && m.Kind == MessageKind.Hit) {
                // BallDisarm must strike a player Target, and the other actions must not. D must
                // be horizontal, with DY under 0.01 and DX² + DZ² above 0.8, and Umbrella also
                // needs Overhead.
                bool actorOwned = m.World == WorldAction.BallDisarm ? m.PlayerHit && m.Target != 0 : !m.PlayerHit && m.Target == 0;
                if (actorOwned && Math.Abs(m.DY) < .01f && m.DX * m.DX + m.DZ * m.DZ > .8f)
                    return m.World != WorldAction.Umbrella || m.Overhead;
            }
            // Anything not accepted above fails, including action bytes past BallDisarm.
            return false;
        }

        /// <summary>
        /// A world-state message reports one Coconut object with Capacity 1 to 4 and Stock up to
        /// Capacity. CooldownMs is at most 7000 and may be nonzero only when Stock is 0, Detail is
        /// 0 or 1, and the position is bounded. Every swing, hit and entry field must be zero or
        /// false.
        /// </summary>
        static bool ValidState(Message m) {
            return m.Session != 0 && m.Asset != 0 && m.Serial != 0 && m.World == WorldAction.Coconut
                && m.ObjectId != 0 && m.Revision != 0 && 1 <= m.Capacity && m.Capacity <= 4
                && m.Stock <= m.Capacity && m.CooldownMs <= 7000 && (m.Stock == 0 || m.CooldownMs == 0)
                && m.Detail <= 1 && Finite(m.X) && Finite(m.Y) && Finite(m.Z) && Math.Abs(m.X) < 100000
                && Math.Abs(m.Y) < 100000 && Math.Abs(m.Z) < 100000 && !m.Equipped && !m.LeftHanded
                && !m.PlayerHit && !m.Reverse && !m.Chained && !m.Rebounded && !m.FreshEquip && !m.SoftImpact
                && !m.Overhead && !m.Preparing && !m.LowBall && !m.LoveSwing && m.Swing == 0 && m.AgeMs == 0
                && m.Target == 0 && m.Source == 0 && m.SourceSession == 0 && m.NX == 0 && m.NY == 0 && m.NZ == 0
                && m.ImpactAgeMs == 0 && m.Tape == 0 && m.ChargeAgeMs == 0
                && m.PX == 0 && m.PY == 0 && m.PZ == 0 && m.AX == 0 && m.AY == 0 && m.AZ == 0 && m.Turn == 0
                && !m.HasEntry && m.EX == 0 && m.EY == 0 && m.EZ == 0 && m.EAX == 0 && m.EAY == 0 && m.EAZ == 0
                && m.EntryTurn == 0 && m.ENX == 0 && m.ENY == 0 && m.ENZ == 0
                && m.SurfaceKind == 0 && m.SurfaceColor == 0 && m.DX == 0 && m.DY == 0 && m.DZ == 0
                && m.DialogueHash == 0 && m.NpcLine == 0;
        }

        /// <summary>
        /// Throws ArgumentException for anything Valid refuses, so every byte array produced here
        /// passes TryDecode.
        /// </summary>
        public static byte[] Encode(Message m) {
            if (!Valid(m)) throw new ArgumentException("Invalid Bonk Together message");
            using (var stream = new MemoryStream(Size)) using (var w = new BinaryWriter(stream)) {
                // Header: Magic as a 32-bit int, Version and Kind as one byte each, then the
                // boolean flags packed into a ushort. Bit 128 is left clear, and the decoder's
                // mask 0x0f7f rejects it.
                w.Write(Magic); w.Write((byte)Version); w.Write((byte)m.Kind); w.Write((ushort)(
                    (m.Equipped ? 1 : 0) | (m.LeftHanded ? 2 : 0) | (m.PlayerHit ? 4 : 0)
                    | (m.Reverse ? 8 : 0) | (m.Chained ? 16 : 0) | (m.Rebounded ? 32 : 0) | (m.FreshEquip ? 64 : 0)
                    | (m.Overhead ? 256 : 0) | (m.Preparing ? 0x200 : 0)
                    | (m.LowBall ? 0x400 : 0) | (m.LoveSwing ? 0x800 : 0)));
                w.Write(m.Session); w.Write(m.Serial); w.Write(m.Swing); w.Write(m.Asset);
                w.Write(m.AgeMs); w.Write(m.X); w.Write(m.Y); w.Write(m.Z); w.Write(m.Target);
                w.Write(m.Source); w.Write(m.SourceSession); w.Write(m.NX); w.Write(m.NY); w.Write(m.NZ);
                // SoftImpact gets its own byte instead of a flag bit; ChargeAgeMs fits the ushort
                // because Valid caps it at 1500.
                w.Write(m.ImpactAgeMs); w.Write(m.Tape); w.Write((byte)(m.SoftImpact ? 1 : 0)); w.Write((ushort)m.ChargeAgeMs);
                w.Write(m.PX); w.Write(m.PY); w.Write(m.PZ); w.Write(m.AX); w.Write(m.AY); w.Write(m.AZ); w.Write(m.Turn);
                w.Write(m.EX); w.Write(m.EY); w.Write(m.EZ); w.Write(m.EAX); w.Write(m.EAY); w.Write(m.EAZ); w.Write(m.EntryTurn); w.Write(m.SurfaceColor); w.Write(m.SurfaceKind);
                w.Write((byte)(m.HasEntry ? 1 : 0));
                w.Write((byte)m.World); w.Write(m.Detail); w.Write(m.ENX); w.Write(m.ENY); w.Write(m.ENZ);
                w.Write(m.DX); w.Write(m.DY); w.Write(m.DZ); w.Write(m.DialogueHash); w.Write(m.NpcLine); w.Write(m.ObjectId);
                // Three trailing zero bytes bring the total to Size; TryDecode rejects the message
                // if they are not zero.
                w.Write(m.Revision); w.Write(m.Stock); w.Write(m.Capacity); w.Write(m.CooldownMs); w.Write((byte)0); w.Write((ushort)0);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// size must equal Size exactly. Returns false on a wrong length, header, flag,
        /// byte-boolean or padding, or when Valid rejects the result; m may then be partly filled.
        /// </summary>
        public static bool TryDecode(byte[] data, int size, out Message m) {
            m = default(Message);
            if (data == null || size != Size || data.Length < size) return false;
            using (var r = new BinaryReader(new MemoryStream(data, 0, size, false))) {
                // Magic and Version are checked before any field is read.
                if (r.ReadUInt32() != Magic || r.ReadByte() != Version) return false;
                m.Kind = (MessageKind)r.ReadByte(); ushort f = r.ReadUInt16();
                // Rejects any flag bit Encode never sets: bit 7 (128) and bits 12 to 15.
                if ((f & ~0x0f7f) != 0) return false;
                m.Equipped = (f & 1) != 0; m.LeftHanded = (f & 2) != 0; m.PlayerHit = (f & 4) != 0; m.Reverse = (f & 8) != 0;
                m.Chained = (f & 16) != 0; m.Rebounded = (f & 32) != 0; m.FreshEquip = (f & 64) != 0;
                m.Overhead = (f & 0x100) != 0; m.Preparing = (f & 0x200) != 0;
            m.LowBall = (f & 0x400) != 0; m.LoveSwing = (f & 0x800) != 0;
            m.Session = r.ReadUInt64(); m.Serial = r.ReadUInt32(); m.Swing = r.ReadUInt32(); m.Asset = r.ReadUInt64(); m.AgeMs = r.ReadInt32();
                m.X = r.ReadSingle(); m.Y = r.ReadSingle(); m.Z = r.ReadSingle(); m.Target = r.ReadUInt64(); m.Source = r.ReadUInt64(); m.SourceSession = r.ReadUInt64();
                m.NX = r.ReadSingle(); m.NY = r.ReadSingle(); m.NZ = r.ReadSingle(); m.ImpactAgeMs = r.ReadInt32(); m.Tape = r.ReadByte();
                // Byte booleans must be exactly 0 or 1; anything larger fails.
                byte soft = r.ReadByte(); m.ChargeAgeMs = r.ReadUInt16(); if (soft > 1) return false; m.SoftImpact = soft == 1;
                m.PX = r.ReadSingle(); m.PY = r.ReadSingle(); m.PZ = r.ReadSingle(); m.AX = r.ReadSingle(); m.AY = r.ReadSingle(); m.AZ = r.ReadSingle(); m.Turn = r.ReadSingle();
                m.EX = r.ReadSingle(); m.EY = r.ReadSingle(); m.EZ = r.ReadSingle(); m.EAX = r.ReadSingle(); m.EAY = r.ReadSingle(); m.EAZ = r.ReadSingle(); m.EntryTurn = r.ReadSingle(); m.SurfaceColor = r.ReadUInt32(); m.SurfaceKind = r.ReadByte();
                byte entry = r.ReadByte(); if (entry > 1) return false; m.HasEntry = entry == 1;
                m.World = (WorldAction)r.ReadByte(); m.Detail = r.ReadByte();
                m.ENX = r.ReadSingle(); m.ENY = r.ReadSingle(); m.ENZ = r.ReadSingle();
                m.DX = r.ReadSingle(); m.DY = r.ReadSingle(); m.DZ = r.ReadSingle();
                m.DialogueHash = r.ReadUInt64(); m.NpcLine = r.ReadByte(); m.ObjectId = r.ReadUInt64();
                m.Revision = r.ReadUInt32(); m.Stock = r.ReadByte(); m.Capacity = r.ReadByte(); m.CooldownMs = r.ReadUInt16();
                // The padding written by Encode must read back as zeros.
                if (r.ReadByte() != 0 || r.ReadUInt16() != 0) return false;
                // Once the layout has decoded, the same semantic rules as Encode decide the
                // result.
                return Valid(m);
            }
        }

        /// <summary>
        /// Both ids become 16 lowercase hex digits, so a one-digit Version gives 1 + 1 + 16 + 1 +
        /// 16 = 35 characters, the length TryAdvertisement requires.
        /// </summary>
        public static string Advertisement(ulong session, ulong asset) {
            return Version.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + session.ToString("x16") + "|" + asset.ToString("x16");
        }

        /// <summary>
        /// Finite and at most 1.01 in magnitude, a small allowance above exact unit length.
        /// </summary>
        static bool UnitComponent(float value) { return Finite(value) && Math.Abs(value) <= 1.01f; }

        /// <summary>
        /// Maps a swing number to an index in [0, count) for this session; count must be 1 to 64 or
        /// it throws. Because step is coprime with count, consecutive swings visit every index
        /// before repeating.
        /// </summary>
        public static int Variant(uint swing, ulong session, int count) {
            if (count < 1 || 64 < count) throw new ArgumentOutOfRangeException("count");
            // An odd step from session bits 16 and up is raised by 2 until coprime with count.
            // With count 6 and session 0x50003, step is 5 and the offset is 5, so swing 1 gives 10
            // % 6 = 4 and swing 2 gives 15 % 6 = 3.
            int step = (int)((session >> 16) % (uint)count) | 1;
            while (Gcd(step, count) != 1) step += 2;
            return (int)((swing * (ulong)step + (uint)(session % (ulong)count)) % (ulong)count);
        }
        /// <summary>
        /// Euclid's algorithm; Gcd(x, 1) is 1, so with count 1 the first step is always kept.
        /// </summary>
        static int Gcd(int a, int b) { while (b != 0) { int t = a % b; a = b; b = t; } return a; }
        /// <summary>
        /// Accepts only a 35-character text with the current Version, a nonzero hex session and an
        /// asset equal to the given one. session keeps the parsed value even when the asset check
        /// fails and false is returned.
        /// </summary>
        public static bool TryAdvertisement(string text, ulong asset, out ulong session) {
            session = 0;
            // The fixed length assumes a one-digit Version; any other digit count fails here.
            if (text == null || text.Length != 35) return false;
            string[] parts = text.Split('|');
            ulong peerAsset;
            if (parts.Length == 3 && parts[0] == Version.ToString(System.Globalization.CultureInfo.InvariantCulture) && ulong.TryParse(parts[1], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out session)
                && session != 0 && ulong.TryParse(parts[2], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out peerAsset))
                return peerAsset == asset;
            return false;
        }
    }
}
