/*
 * Hides coconut instances taken from palm trees in the game's instanced coconut renderer, and
 * animates a pooled falling coconut when one is taken. A Harmony prefix on RenderBatches reads the
 * static current instance. While anything is hidden, it copies the matrices whose reveal time has
 * passed into a filtered array and draws only those; otherwise it lets the original method run.
 * Present maps a synced tree state onto up to four nearby instances, sets their reveal times and
 * can launch a drop. Tick must run every frame to refresh the hidden flag and to step drop
 * physics.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BonkTogether
{
    // Draw only the coconuts that are still attached and animate the ones that fall.
    internal sealed class CoconutDrops : IDisposable
    {
        /// <summary>
        /// Read by the static Render prefix. It is set in the constructor, and Dispose clears it
        /// only if it still points at this instance.
        /// </summary>
        static CoconutDrops current;
        /// <summary>
        /// Reads the renderer's private render parameters so the filtered draw uses the same
        /// settings as the original.
        /// </summary>
        static readonly FieldInfo renderParams = AccessTools.Field(typeof(CoconutInstancing), "_renderParams");
        readonly Harmony patch;
        CoconutInstancing native;
        /// <summary>
        /// Parallel arrays indexed by coconut instance. hidden holds the realtime at which an
        /// instance reappears: 0 means visible and PositiveInfinity means hidden until the next
        /// reset. treeIds records which tree last claimed the instance.
        /// </summary>
        Matrix4x4[] filtered; double[] hidden; ulong[] treeIds;
        /// <summary>
        /// previous is the time of the last Tick or Present and is the base for the physics delta.
        /// hasHidden lets the prefix skip filtering when nothing is hidden.
        /// </summary>
        double previous; bool hasHidden;
        public int Active { get; private set; }
        /// <summary>
        /// A fixed pool of twelve falling coconuts, reused rather than grown.
        /// </summary>
        readonly Drop[] drops = new Drop[12];
        /// <summary>
        /// Instance indices chosen by Cluster; only the first count entries are valid.
        /// </summary>
        readonly int[] selected = new int[4];

        public CoconutDrops()
        {
            for (int i = 0; i < drops.Length; i++) drops[i] = new Drop();
            current = this;
            patch = new Harmony("oddity.ontogether.bonktogether.coconuts");
            patch.Patch(AccessTools.Method(typeof(CoconutInstancing), "RenderBatches"), new HarmonyMethod(typeof(CoconutDrops), nameof(Render)));
        }

        /// <summary>
        /// Finds the renderer lazily and fails for batch counts outside 1 to 1023. A new count
        /// reallocates the arrays and drops all hiding state, because old indices no longer line
        /// up.
        /// </summary>
        bool Bind()
        {
            if (!native) native = UnityEngine.Object.FindFirstObjectByType<CoconutInstancing>();
            if (!native || !native.CoconutMesh || native.CoconutBatches.Count < 1 || native.CoconutBatches.Count > 1023) return false;
            int count = native.CoconutBatches.Count;
            if (filtered == null || filtered.Length != count)
            {
                filtered = new Matrix4x4[count];
                hidden = new double[count];
                treeIds = new ulong[count];
                hasHidden = false;
            }
            return true;
        }

        /// <summary>
        /// Returning true runs the original RenderBatches and returning false skips it. For
        /// example, with 10 instances and 3 hidden, visible is 7 and seven matrices are drawn. With
        /// all hidden, nothing is drawn and the original is still skipped.
        /// </summary>
        static bool Render(CoconutInstancing __instance)
        {
            CoconutDrops self = current;
            if (self == null || !Plugin.Coconuts.Value || self.native != __instance || !self.hasHidden || self.filtered == null
                || __instance.CoconutBatches.Count != self.filtered.Length) return true;
            int visible = 0;
            double now = Time.realtimeSinceStartupAsDouble;
            for (int i = 0; i < self.hidden.Length; i++)
                if (now >= self.hidden[i]) self.filtered[visible++] = __instance.CoconutBatches.Matrices[i];
            // Nothing is hidden at this moment, so the original draw is used unchanged.
            if (visible == self.filtered.Length) return true;
            RenderParams value = (RenderParams)renderParams.GetValue(__instance);
            if (visible > 0) Graphics.RenderMeshInstanced(value, __instance.CoconutMesh, 0, self.filtered, visible);
            return false;
        }

        /// <summary>
        /// Picks the instance closest horizontally among those 0.3 to 14 units above the point and
        /// within 4 units sideways. Height is weighted by 0.02: dx 1, dy 5 scores 1 + 0.5 = 1.5. Up
        /// to three more instances within 1.5 of that one are then added in index order.
        /// </summary>
        int Cluster(Vector3 point)
        {
            int nearest = -1;
            float best = float.MaxValue;
            for (int i = 0; i < native.CoconutBatches.Count; i++)
            {
                Vector3 fruit = native.CoconutBatches.Matrices[i].GetColumn(3) - point;
                if (fruit.y < 0.3f || fruit.y > 14f || fruit.x * fruit.x + fruit.z * fruit.z > 16f) continue;
                float score = fruit.x * fruit.x + fruit.z * fruit.z + fruit.y * fruit.y * 0.02f;
                if (score < best) { best = score; nearest = i; }
            }
            if (nearest < 0) return 0;
            selected[0] = nearest;
            int count = 1;
            Vector3 center = native.CoconutBatches.Matrices[nearest].GetColumn(3);
            for (int i = 0; i < native.CoconutBatches.Count && count < 4; i++)
                if (i != nearest && Vector3.Distance(native.CoconutBatches.Matrices[i].GetColumn(3), center) < 1.5f) selected[count++] = i;
            // Orders the cluster by instance index, so the nearest instance does not always come
            // first.
            Array.Sort(selected, 0, count);
            return count;
        }

        public bool Present(Collider palm, BonkTogether.Core.Message state, double now, bool emit)
        {
            if (!Plugin.Coconuts.Value || !WorldTargets.Palm(palm) || !Bind()) return false;
            int cluster = Cluster(new Vector3(state.X, state.Y, state.Z));
            if (cluster == 0) return false;
            // Example: capacity 4 and stock 1 give taken 3, so three cluster members are hidden.
            int taken = state.Capacity - state.Stock;
            // Clears this tree's previous hiding first, so a restock reveals its instances again.
            for (int i = 0; i < hidden.Length; i++) if (treeIds[i] == state.ObjectId) hidden[i] = 0;
            for (int i = 0; i < Math.Min(taken, cluster); i++)
            {
                treeIds[selected[i]] = state.ObjectId;
                // With stock left, the instances stay hidden until the next state. With stock 0,
                // they return after the cooldown.
                hidden[selected[i]] = state.Stock > 0 ? double.PositiveInfinity : now + state.CooldownMs / 1000d;
            }
            hasHidden = true;
            if (!emit || taken < 1) return true;

            // A slot is free if it has no object, is inactive, or is at least 4 seconds old.
            Drop drop = null; foreach (Drop item in drops) if (!item.Object || !item.Object.activeSelf || now - item.Started >= 4) { drop = item; break; }
            if (drop == null) return false; // Every drop is busy; skip the cue instead of allocating.
            if (!drop.Object)
            {
                drop.Object = new GameObject("Bonk Together falling coconut");
                drop.Object.AddComponent<MeshFilter>().sharedMesh = native.CoconutMesh;
                drop.Object.AddComponent<MeshRenderer>().sharedMaterial = native.ToonInstanceMat;
            }
            Matrix4x4 source = native.CoconutBatches.Matrices[selected[(taken - 1) % cluster]];
            Vector3 position = source.GetColumn(3);
            if (taken > cluster) position += Vector3.right * .15f;
            drop.Object.transform.SetPositionAndRotation(position, source.rotation);
            drop.Scale = source.lossyScale; drop.Object.transform.localScale = drop.Scale; drop.Object.SetActive(true);
            drop.Started = now; drop.Bounced = false;
            // Revision modulo 31 picks one of 31 evenly spaced headings, so the same revision
            // gives the same direction on every peer.
            float angle = state.Revision % 31 / 31f * Mathf.PI * 2;
            drop.Velocity = new Vector3(Mathf.Cos(angle) * .65f, 0, Mathf.Sin(angle) * .65f);
            // Resets the delta base so the first Tick measures from spawn.
            previous = now;
            return true;
        }

        public void Tick(double now)
        {
            // Capping the step at 0.05 s keeps a long frame from moving a drop too far in one
            // raycast step.
            float delta = Mathf.Clamp((float)(now - previous), 0, .05f);
            previous = now; Active = 0; hasHidden = false;
            if (hidden != null) for (int i = 0; i < hidden.Length; i++)
            {
                // Turning the option off reveals every instance immediately.
                if (!Plugin.Coconuts.Value) hidden[i] = 0;
                if (now < hidden[i]) hasHidden = true;
            }
            foreach (Drop drop in drops)
            {
                if (!drop.Object || !drop.Object.activeSelf) continue;
                float age = (float)(now - drop.Started);
                if (age > 4 || !Plugin.Coconuts.Value || !native) { drop.Object.SetActive(false); continue; }
                Active++;
                drop.Velocity += Vector3.down * (9.8f * delta);
                Vector3 p = drop.Object.transform.position, step = drop.Velocity * delta;
                // Casts along this frame's step plus 0.06 and ignores triggers and players. On a
                // hit, the drop is lifted 0.07 off the surface and reflected, keeping 32% of its
                // speed on the first bounce and 12% after that.
                if (step.sqrMagnitude > 0 && Physics.Raycast(p, step.normalized, out RaycastHit hit, step.magnitude + .06f, ~0, QueryTriggerInteraction.Ignore)
                    && !hit.collider.GetComponentInParent<PlayerController>())
                {
                    drop.Object.transform.position = hit.point + hit.normal * .07f;
                    drop.Velocity = Vector3.Reflect(drop.Velocity, hit.normal) * (drop.Bounced ? .12f : .32f);
                    drop.Bounced = true;
                }
                else drop.Object.transform.position = p + step;
                drop.Object.transform.Rotate(new Vector3(80, 35, 20) * delta, Space.Self);
                drop.Object.transform.localScale = Scale(drop, age);
            }
        }

        /// <summary>
        /// Full size until 3.5 seconds, then shrinks linearly to zero at 4. Example: age 3.75 gives
        /// half scale.
        /// </summary>
        static Vector3 Scale(Drop drop, float age) => drop.Scale * Mathf.Clamp01((4 - age) / .5f);

        /// <summary>
        /// Removes the render patch and destroys every pooled drop object.
        /// </summary>
        public void Dispose()
        {
            patch.UnpatchSelf();
            if (ReferenceEquals(current, this)) current = null;
            foreach (Drop drop in drops) if (drop.Object) { drop.Object.SetActive(false); UnityEngine.Object.Destroy(drop.Object); }
        }

        sealed class Drop
        {
            public GameObject Object;
            public Vector3 Velocity, Scale;
            public double Started;
            public bool Bounced;
        }
    }
}
