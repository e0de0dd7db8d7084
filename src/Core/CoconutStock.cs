/*
 * Keeps coconut stock for up to 64 palm trees keyed by id. Take is the local harvest path: it
 * refills an empty tree from a seeded roll once its cooldown has passed, removes one coconut and
 * bumps the revision. Apply is the remote path and accepts a received state only when its revision
 * is newer. Snapshot turns a tree back into a world-state message.
 */
using System;
using System.Collections.Generic;

namespace BonkTogether.Core;

internal sealed class CoconutStock
{
    internal sealed class Tree
    {
        public ulong Id;
        public uint Revision;
        public byte Stock;
        public byte Capacity;
        public double Ready;
        public float X, Y, Z;

        /// <summary>
        /// CooldownMs is the remaining wait rounded up to whole milliseconds and clamped to
        /// 0..7000, so a Ready 2.3456 s ahead sends 2346.
        /// </summary>
        public Message Snapshot(double now, bool drop = false) => new()
        {
            Kind = MessageKind.WorldState,
            World = WorldAction.Coconut,
            ObjectId = Id,
            Revision = Revision,
            Stock = Stock,
            Capacity = Capacity,
            CooldownMs = (ushort)Math.Min(7000, Math.Max(0, Math.Ceiling((Ready - now) * 1000))),
            X = X,
            Y = Y,
            Z = Z,
            Detail = (byte)(drop ? 1 : 0)
        };
    }

    internal readonly Dictionary<ulong, Tree> Trees = [];

    public Tree Take(ulong id, ulong seed, double now, float x, float y, float z)
    {
        if (!Trees.TryGetValue(id, out var tree))
        {
            if (id == 0 || Trees.Count >= 64)
                return null;
            tree = new Tree { Id = id };
            Trees.Add(id, tree);
        }
        if (tree.Stock == 0)
        {
            if (now < tree.Ready)
                return null;
            // Multiplication binds first, so only Revision is scaled before the xors. Wrapping
            // arithmetic then mixes the bits, and roll % 4 + 1 gives a refill of 1 to 4.
            var roll = id ^ seed ^ tree.Revision * 0x9E3779B97F4A7C15;
            roll ^= roll >> 30;
            roll *= 0xBF58476D1CE4E5B9;
            roll ^= roll >> 27;
            tree.Capacity = tree.Stock = (byte)(1 + roll % 4);
        }
        if (tree.Revision == uint.MaxValue)
            return null;
        tree.Stock--;
        tree.Revision++;
        // Only a tree that was just emptied waits 7 s; a zero Ready lets the next Take proceed at
        // once.
        tree.Ready = tree.Stock == 0 ? now + 7 : 0;
        tree.X = x;
        tree.Y = y;
        tree.Z = z;
        return tree;
    }

    public bool Apply(Message m, double now)
    {
        if (!Trees.TryGetValue(m.ObjectId, out var tree))
        {
            if (Trees.Count >= 64)
                return false;
            tree = new Tree { Id = m.ObjectId };
            Trees.Add(m.ObjectId, tree);
        }
        // Equal or older revisions are dropped, so repeated or out-of-order messages leave the
        // tree unchanged.
        if (m.Revision <= tree.Revision)
            return false;
        tree.Revision = m.Revision;
        tree.Stock = m.Stock;
        tree.Capacity = m.Capacity;
        tree.Ready = now + m.CooldownMs / 1000.0;
        tree.X = m.X;
        tree.Y = m.Y;
        tree.Z = m.Z;
        return true;
    }
}
