/*
 * Keeps palm coconut stock consistent across peers, with the current network leader as the only
 * authority. The leader applies hits through CoconutStock.Take and broadcasts snapshots. Other
 * peers accept states only from the leader. During a collection window after a leader change, the
 * leader also accepts Detail 0 states from anyone to rebuild its data. Hits that arrive during
 * that window are queued and replayed one per Tick. After membership or leadership changes, Tick
 * resends every tree's snapshot at one per 0.14 seconds. Every accepted state goes to CoconutDrops
 * for display.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BonkTogether
{
    internal sealed class CoconutSync : IDisposable
    {
        readonly PeerNetwork network; readonly CoconutDrops drops;
        readonly Core.CoconutStock stocks = new Core.CoconutStock();
        readonly Queue<Core.Message> outgoing = new Queue<Core.Message>(), pending = new Queue<Core.Message>();
        ulong leader, epoch; double collectUntil, nextSend; bool changed = true, collecting, enabled = Plugin.Coconuts.Value;
        public CoconutSync(PeerNetwork peers, CoconutDrops visuals) { network = peers; drops = visuals; network.MembersChanged += Changed; }
        void Changed() => changed = true;
        /// <summary>
        /// Finds a collider near the message position whose palm key equals the message's object
        /// id.
        /// </summary>
        Collider Resolve(Core.Message m) => WorldTargets.Near(new Vector3(m.X, m.Y, m.Z), c => WorldTargets.PalmKey(c) == m.ObjectId);
        public void Hit(Core.Message m, Collider collider, double now)
        {
            Election(now); if (network.Leader != network.Self) return;
            // Hits during the collection window are deferred, and any beyond 32 are discarded.
            if (now < collectUntil) { if (pending.Count < 32) pending.Enqueue(m); return; }
            if (!collider) collider = Resolve(m);
            if (!collider || WorldTargets.PalmKey(collider) != m.ObjectId) return;
            Core.CoconutStock.Tree changedTree = stocks.Take(m.ObjectId, network.Session, now, m.X, m.Y, m.Z);
            // A null tree means there is nothing to present or broadcast.
            if (changedTree == null) return;
            Core.Message snap = changedTree.Snapshot(now, true);
            Present(snap, collider, now); network.Broadcast(snap);
        }
        public void Receive(ulong sender, Core.Message m, double now)
        {
            Election(now);
            bool authority = sender == network.Leader;
            // During the window, the leader also takes Detail 0 states from non-leaders, so stock
            // known before the change is recovered.
            bool collectionResponse = network.Leader == network.Self && now < collectUntil && m.Detail == 0;
            if (!authority && !collectionResponse) return;
            Collider collider = Resolve(m);
            if (!collider) return;
            if (stocks.Apply(m, now)) Present(m, collider, now);
        }
        void Present(Core.Message state, Collider palm, double now)
        {
            if (!Plugin.Coconuts.Value) return;
            PlayerController local = GameAccess.LocalPlayer;
            Vector3 point = new Vector3(state.X, state.Y, state.Z);
            // The falling animation plays only for Detail 1 states within 12 units of the local
            // player (144 squared).
            bool visible = state.Detail == 1 && local && (local.transform.position - point).sqrMagnitude <= 144f;
            drops.Present(palm, state, now, visible);
        }
        /// <summary>
        /// Reacts to a new leader or leader session. It clears queued sends, schedules a full
        /// resend and opens a 10.5 second collection window when peers exist. With no peers, the
        /// window ends immediately.
        /// </summary>
        void Election(double now)
        {
            ulong currentLeader = network.Leader, session = network.LeaderSession;
            if (currentLeader == leader && session == epoch) return;
            leader = currentLeader; epoch = session; outgoing.Clear(); changed = true; collecting = network.Self == leader && network.Peers.Count > 0;
            collectUntil = now + (network.Peers.Count > 0 ? 10.5 : 0);
        }
        public void Tick(double now)
        {
            Election(now);
            // The end of the window triggers one more full resend of the now merged state.
            if (collecting && now >= collectUntil) { collecting = false; changed = true; }
            if (enabled != Plugin.Coconuts.Value)
            {
                enabled = Plugin.Coconuts.Value;
                // Re-enabling the option re-presents every known tree so the renderer catches up.
                if (enabled) foreach (Core.CoconutStock.Tree tree in stocks.Trees.Values)
                {
                    Core.Message snap = tree.Snapshot(now, false); Collider palm = Resolve(snap);
                    if (palm) Present(snap, palm, now);
                }
            }
            if (changed)
            {
                changed = false;
                // The leader, or any peer inside the window, queues a snapshot per tree, capped at
                // 64.
                if (network.Self == leader || now < collectUntil) foreach (Core.CoconutStock.Tree tree in stocks.Trees.Values)
                { if (outgoing.Count < 64) outgoing.Enqueue(tree.Snapshot(now, false)); }
            }
            if (now >= nextSend && outgoing.Count > 0)
            {
                nextSend = now + .14;
                // The queued message only names the tree. A fresh snapshot is sent so it carries
                // current stock, and trees no longer known are skipped.
                Core.Message m = outgoing.Dequeue(); if (stocks.Trees.TryGetValue(m.ObjectId, out Core.CoconutStock.Tree tree)) network.Broadcast(tree.Snapshot(now, false));
            }
            if (network.Self == leader && now >= collectUntil && pending.Count > 0)
            {
                Core.Message m = pending.Dequeue();
                // Replays one deferred hit per Tick through Hit, so it passes the usual leader and
                // collider checks again.
                Hit(m, null, now);
            }
        }
        public void Dispose() { network.MembersChanged -= Changed; outgoing.Clear(); pending.Clear(); }
    }
}
