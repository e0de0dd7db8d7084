/*
 * Attaches a bat mesh to a player avatar and poses the upper body so that both hands hold it,
 * whether the player is idling, preparing or swinging. Pose runs each frame and calls Fit, which
 * bends the torso and shoulders, samples a bat path, searches for a grip point both arms can reach
 * outside the body envelope, then solves the arms and places the mesh. For the local player, Pose
 * also sweeps the bat shaft from the previous frame against the world. If the shaft would
 * penetrate, Pose re-fits toward the last safe placement, and a sweep inside the contact window
 * becomes one hit with sound and events. Begin, Prepare, SetRebound and ReadEntry set the swing
 * state that peers need to replay a remote swing.
 */
using System;
using System.Linq;
using BonkTogether.Core;
using UnityEngine;

namespace BonkTogether
{
    /// <summary>
    /// Owns the bat mesh, its materials and two audio sources, so it must be disposed. It also
    /// changes bone rotations, which Restore undoes.
    /// </summary>
    internal sealed class AvatarBat : IDisposable
    {
        public readonly PlayerController Player;
        public readonly bool Local;
        public readonly bool LeftHanded;
        /// <summary>
        /// Combined with SwingId in Wire.Variant to pick the whoosh, kiss and impact clip variants.
        /// </summary>
        public readonly ulong Epoch;
        /// <summary>
        /// Set in the constructor to 0.9 of Thickness; both scale the mesh and size the collision
        /// and grip geometry.
        /// </summary>
        public readonly float Length;
        public readonly float Thickness;
        private readonly Assets assets;
        private readonly Animator animator;
        private readonly GenericPoseRig rig;
        private readonly Transform bat;
        private readonly GameObject meshObject;
        private readonly Material[] materials;
        private readonly AudioSource swingAudio;
        private readonly AudioSource hitAudio;
        private readonly TwoHandGrip rightGrip;
        private readonly TwoHandGrip leftGrip;
        private BodyEnvelope body;
        private readonly EquipmentFit equipment;
        private readonly BatCollision collision;
        private readonly BatTape tape;
        private readonly BatTrail trail;
        /// <summary>
        /// Bone local rotations captured at the start of each Fit, so that Restore can put the
        /// animator's pose back before the next Fit.
        /// </summary>
        private readonly Quaternion[] original;
        /// <summary>
        /// Indices 3 and 4 hold the right and left shoulder, and the lower indices hold the torso
        /// bones. This layout holds only while the rig has at most three torso bones.
        /// </summary>
        private readonly Quaternion[] safeUpper = new Quaternion[5];
        /// <summary>
        /// Copy of safeUpper taken in Begin, or read from the bones in ReadEntry. The wind-up
        /// blends from it into the new swing's upper-body pose.
        /// </summary>
        private readonly Quaternion[] entryUpper = new Quaternion[5];
        /// <summary>
        /// Starting at -100 makes elapsed time huge before the first swing, so the bat counts as
        /// carried. It also clamps the first frameTime to 0.1 s.
        /// </summary>
        private double started = -100, previousPoseTime = -100;
        /// <summary>
        /// Seconds from swing start to impact; -1 means no rebound this swing.
        /// </summary>
        private double impactAge = -1;
        /// <summary>
        /// applied means bones were changed since the last Restore; hit limits each swing to one
        /// impact; hasPrevious means a safe local placement exists.
        /// </summary>
        private bool applied, hit, hasPrevious;
        /// <summary>
        /// True once the swing sound has played, or once it is suppressed for this swing.
        /// </summary>
        private bool whoosh, disposed;
        /// <summary>
        /// Grip center and bat rotation from the last accepted local frame; collision fallbacks
        /// re-fit to these.
        /// </summary>
        private Vector3 safeCenter;
        private Quaternion safeRotation;
        /// <summary>
        /// Shaft segment from the last accepted frame, used as the start of the next sweep.
        /// </summary>
        private BatSegment previousShaft;
        /// <summary>
        /// Set when the equipment changes; the body envelope is rebuilt only once no swing is
        /// running.
        /// </summary>
        private bool pendingFit;
        /// <summary>
        /// Elapsed swing time at which the whoosh plays, derived from the chosen clip's peak.
        /// </summary>
        private double whooshAt;
        private int whooshIndex;
        /// <summary>
        /// Path and axis of the last pose in avatar-relative, hand-mirrored units; Begin copies
        /// them as the entry of the next swing.
        /// </summary>
        private Vector3 lastPath, lastAxis;
        /// <summary>
        /// Avatar scale at attach time; ScaleChanged compares the current scale against it.
        /// </summary>
        private readonly Vector3 attachedScale;
        public uint ReboundSerial { get; set; }
        public Vector3 ReboundPath { get; private set; }
        public Vector3 ReboundAxis { get; private set; }
        public bool Rebounded => impactAge >= 0;
        /// <summary>
        /// A negative impactAge clamps to 0; for example, 0.2375 s gives 237 ms.
        /// </summary>
        public int ImpactAgeMs => (int)Math.Max(0, impactAge * 1000);
        public bool Constrained { get; private set; }
        public byte TapeColor { get; set; }
        public bool FlourishAllowed { get; set; }
        public double PoseTime { get; private set; }
        public bool Overhead { get; private set; }
        public bool LowBall { get; private set; }
        public bool Preparing { get; private set; }
        public bool SoftImpact { get; private set; }
        public int EnvelopeRefreshes { get; private set; }
        public Vector3 ImpactNormal { get; private set; }
        private readonly double createdAt;
        public event Action<Vector3, bool> OnHit;
        public event Action<BatImpact, PlayerController> OnImpact;
        /// <summary>
        /// Tests the squared difference against 1e-6, so a change below about 0.001 units is
        /// ignored. Returns false once the animator is gone.
        /// </summary>
        public bool ScaleChanged {
            get {
                if (animator)
                {
                    return (animator.transform.lossyScale - attachedScale).sqrMagnitude > 1e-6f;
                }

                return false;
            }
        }
        /// <summary>
        /// False after Dispose, or once the player, its spawn state, the animator or either mapped
        /// hand is missing.
        /// </summary>
        public bool Alive => !disposed && Player && Player.isSpawned && animator && rig.RightHand && rig.LeftHand;
        private bool flourishCancelled;
        /// <summary>
        /// True during the first 0.35 s after creation, if the config option is on, the flourish is
        /// allowed (by default only locally), and neither Prepare nor a fresh Begin has cancelled
        /// it.
        /// </summary>
        internal bool Flourishing(double now)
        {
            return Plugin.Flourish.Value && FlourishAllowed && !flourishCancelled && now - createdAt >= 0 && now - createdAt < 0.35;
        }
        /// <summary>
        /// True once the last swing has run its full length and the bat is neither preparing nor
        /// flourishing.
        /// </summary>
        internal bool SteadyCarry(double now)
        {
            return now - started >= Wire.SwingSeconds && !Preparing && !Flourishing(now);
        }
        /// <summary>
        /// Samples the swing path at a fixed time (0.24 for overhead, 0.315 otherwise) and maps it
        /// as Fit does: from the shoulder midpoint, x mirrored for left-handers, scaled by rig
        /// height. The point is then pushed 0.48 of the bat length along the sampled axis.
        /// </summary>
        internal Vector3 TossTarget(bool overhead)
        {
            BatPath.Sample(overhead ? 0.24 : 0.315, out Vector3 path, out Vector3 axis, false, false, overhead, false);
            Transform root = animator.transform;
            float hand = LeftHanded ? -1 : 1;
            return (rig.Mapped[HumanBodyBones.RightUpperArm].position + rig.Mapped[HumanBodyBones.LeftUpperArm].position) * .5f + (root.right * path.x * hand + root.up * path.y + root.forward * path.z) * rig.Height + (root.right * axis.x * hand + root.up * axis.y + root.forward * axis.z).normalized * Length * .48f;
        }
        internal bool LoveSwing { get; private set; }
        public uint SwingId { get; private set; }
        public bool Reverse { get; private set; }

        public bool Chained { get; private set; }
        public float ArmClearance { get; private set; }
        public float RightArmClearance => rightGrip.ArmClearance;
        public float LeftArmClearance => leftGrip.ArmClearance;
        public float BodyTurn { get; private set; }
        public float CarrySide { get; private set; }
        public float ElbowDrop { get; private set; }
        public float CarryForward { get; private set; }
        public Vector3 Center { get; private set; }
        public Vector3 GripCenter { get; private set; }
        public int AudioRequests { get; private set; }
        public int Contacts { get; private set; }
        public int PlayerContacts { get; private set; }
        public string LastClip { get; private set; }
        public float GripError { get; private set; }
        public float HandOrder { get; private set; }
        public float GripSpan { get; private set; }
        public float HandAlignment { get; private set; }
        public float BodyClearance { get; private set; }
        /// <summary>
        /// Reads the shader of the first material created for this bat.
        /// </summary>
        public string ShaderName => materials[0].shader.name;
        /// <summary>
        /// Throws if the player has no Animator. If building the mesh, materials or audio fails,
        /// Dispose tears down what was made and the exception is rethrown.
        /// </summary>
        public AvatarBat(PlayerController player, Assets resources, bool local, ulong epoch = 0, bool leftHanded = false)
        {
            Player = player; assets = resources; Local = local; Epoch = epoch; LeftHanded = leftHanded;
            createdAt = Time.realtimeSinceStartupAsDouble; FlourishAllowed = local;
            animator = GameAccess.Animator(player);
            if (!animator) throw new InvalidOperationException("Player does not expose an Animator");
            attachedScale = animator.transform.lossyScale;
            rig = new GenericPoseRig(animator, assets);
            original = new Quaternion[rig.Bones.Length];
            rightGrip = new TwoHandGrip(rig, false);
            leftGrip = new TwoHandGrip(rig, true);
            body = new BodyEnvelope(rig, animator);
            equipment = new EquipmentFit(animator);
            collision = new BatCollision(Player.transform);
            try
            {
                materials = BatMaterials.Create();
                meshObject = new GameObject("Bonk Together bat (Modeler)");
                bat = meshObject.transform;
                bat.SetParent(Player.transform, true);
                meshObject.AddComponent<MeshFilter>().sharedMesh = assets.Mesh;
                var renderer = meshObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = materials;
                // Thickness scales with rig height: a height of 1.0 gives clamp(0.8)·1.25 = 1.0
                // and a Length of 0.9, while a height of 2.0 clamps at 1.05, giving 1.3125 and a
                // Length of 1.18125.
                Thickness = Mathf.Clamp(rig.Height * .8f, .5f, 1.05f) * 1.25f;
                Length = Thickness * .9f;
                // Dividing by the parent's x scale keeps the world size equal to Thickness and
                // Length under a scaled player, as long as that scale is uniform.
                bat.localScale = new Vector3(Thickness, Length, Thickness) / Mathf.Abs(Player.transform.lossyScale.x);
                rig.RightPose.Size(Thickness * .016f, rig.Height * .006f); rig.LeftPose.Size(Thickness * .016f, rig.Height * .006f);
                swingAudio = Audio("Swing"); hitAudio = Audio("Contact"); tape = new BatTape(bat, materials[0]); trail = new BatTrail(Player.transform);
                TapeColor = (byte)Plugin.Tape.Value;
            }
            catch { Dispose(); throw; }
            Plugin.Log.LogInfo($"Bat attached to {(local ? "local" : "peer")} avatar; hand={(leftHanded ? "left" : "right")}; bat length {Length}");
        }

        /// <summary>
        /// Creates a fully 3D source under the player, with no doppler and linear fade from 1.5 to
        /// 12 units, and registers it with SFXManager. Dispose unregisters it.
        /// </summary>
        private AudioSource Audio(string name)
        {
            GameObject obj = new GameObject("Bonk Together " + name);
            obj.transform.SetParent(Player.transform, false);
            AudioSource src = obj.AddComponent<AudioSource>();
            src.playOnAwake = false; src.spatialBlend = 1; src.dopplerLevel = 0; src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 1.5f; src.maxDistance = 12;
            MonoSingleton<SFXManager>.I.AddPlayerAudio(src); return src;
        }
        /// <summary>
        /// Does nothing unless Fit has changed bones since the last call. Pose calls it before
        /// every re-fit, so each Fit starts from the animator's pose rather than stacking on the
        /// previous one.
        /// </summary>
        public void Restore()
        {
            if (!applied) return;
            for (int i = 0; i < rig.Bones.Length; i++) if (rig.Bones[i]) rig.Bones[i].localRotation = original[i];
            applied = false;
        }
        /// <summary>
        /// Ignored while a swing is still running. The first call records the start time and drops
        /// the swing correction. For peers, the start is back-dated by the sender's age each call,
        /// clamped to 0–1.5 s; an age of 0.4 puts the start 0.4 s before now.
        /// </summary>
        public void Prepare(double now, double age)
        {
            if (now - started < Wire.SwingSeconds) return;
            if (!Preparing)
            {
                Preparing = true;
                preparationStarted = now;
                hasSwingCorrection = false;
            }
            if (!Local) preparationStarted = now - Math.Min(1.5, Math.Max(0, age));
            flourishCancelled = true;
        }
        public void CancelPreparation() { Preparing = false; }
        /// <summary>
        /// Zero whenever the bat is not preparing.
        /// </summary>
        public double PreparationAge(double now) => Preparing ? Math.Max(0, now - preparationStarted) : 0;
        double preparationStarted;
        /// <summary>
        /// Ids of zero, or not above the current SwingId, are dropped, so repeated or late swing
        /// starts have no effect. The previous pose becomes the entry the wind-up blends from.
        /// </summary>
        public void Begin(uint id, double now, double age, bool sound, bool reverse = false, bool chained = false, bool overhead = false, bool lowBall = false, bool loveSwing = false)
        {
            if (id == 0 || id <= SwingId) return;
            hasEntry = hasPose; entryPath = lastPath; entryAxis = lastAxis; entryTurn = BodyTurn;
            for (int i = 0; i < entryUpper.Length; i++) entryUpper[i] = safeUpper[i];
            // If the last swing rebounded less than 1.1 s ago, its impact normal is kept in
            // avatar-local, hand-mirrored form, so the new swing first recoils away from the
            // surface.
            entryNormal = Rebounded && now - started < 1.1 ? animator.transform.InverseTransformDirection(ImpactNormal) : Vector3.zero;
            entryNormal.x *= LeftHanded ? -1 : 1;
            // Back-dating by age lets a peer join a swing already in progress; clearing impactAge
            // ends any rebound.
            SwingId = id; started = now - age; hit = false;
            impactAge = -1; ReboundSerial = 0; Preparing = false; Overhead = overhead; LoveSwing = loveSwing;
            LowBall = lowBall && !overhead;
            hasSwingCorrection = false;
            // A swing that starts fresh cancels the equip flourish.
            if (age < Wire.SwingSeconds) flourishCancelled = true;
            trail.Clear(); Reverse = reverse; Chained = chained;
            // The clip index is chosen from SwingId and Epoch; the whoosh time comes from the
            // chosen clip's peak.
            whooshIndex = Wire.Variant(SwingId, Epoch, LoveSwing ? assets.Kisses.Length : assets.Whooshes.Length);
            whooshAt = Motion.WhooshStart(LoveSwing ? assets.KissPeaks[whooshIndex] : assets.WhooshPeaks[whooshIndex], Overhead);
            // The whoosh is treated as played if sound is off, or if the swing is already more
            // than 0.18 s past the whoosh point.
            whoosh = !sound || age > whooshAt + .18;
        }

        /// <summary>
        /// Counts the contact and plays the player impact clip for player or NPC hits, or otherwise
        /// an impact variant picked from the swing. Camera shake applies only to the local bat.
        /// </summary>
        public void Contact(Vector3 point, bool player = false)
        {
            if (!Alive) return;
            Contacts++; if (player) PlayerContacts++;
            Play(player ? assets.PlayerImpact : assets.Impacts[Wire.Variant(SwingId, Epoch, assets.Impacts.Length)], true, point);
            if (Local) BonkCameraShake.Kick(Plugin.Shake.Value);
        }
        /// <summary>
        /// Peer bats stay silent unless peer sounds are enabled. The audio source is moved to the
        /// contact point before the one-shot, and the request count and clip name are recorded.
        /// </summary>
        private void Play(AudioClip clip, bool impact, Vector3 point)
        {
            if (!Local && !Plugin.PeerSounds.Value) return;
            AudioSource src = impact ? hitAudio : swingAudio;
            if (!src) return;
            src.transform.position = point;
            src.pitch = 1;
            src.PlayOneShot(clip, Plugin.Volume.Value);
            AudioRequests++;
            LastClip = clip.name;
        }

        /// <summary>
        /// Elapsed time that Motion.Rebound measures the rebound from; it defaults to the impact
        /// time.
        /// </summary>
        double reboundAnchorAge;
        /// <summary>
        /// Body turn at impact; the rebound unwinds it as the rebound weight rises.
        /// </summary>
        float reboundTurn;
        double safeElapsed;
        float safeTurn;
        /// <summary>
        /// carryOffset is the grip center relative to the shoulder midpoint in avatar rotation
        /// space. fitAnchor is where the search starts, and continuityWeight penalises moving away
        /// from it. swingCorrection is how far last frame's solved grip sat from the requested
        /// point.
        /// </summary>
        float continuityWeight; Vector3 carryOffset, fitAnchor, swingCorrection, currentRequested; Vector3 entryPath, entryAxis; float entryTurn; Vector3 entryNormal; bool hasEntry, hasPose, hasCarryOffset;
        bool hasSwingCorrection;
        /// <summary>
        /// Builds the whole pose in one pass. It bends the torso and shoulders, picks a bat path
        /// and axis, and turns them into a requested grip center. It then moves that center until
        /// both hands reach and the bat clears the body, and finally solves the arms and places the
        /// mesh. With constrained set, the given center and rotation are used instead of the
        /// search.
        /// </summary>
        private void Fit(double now, double elapsed, bool constrained = false, Vector3 fixedCenter = default, Quaternion fixedRotation = default)
        {
            if (!Alive || !animator.isInitialized) return;
            // Captured before any change so Restore returns the bones to this frame's animator
            // pose.
            for (int i = 0; i < rig.Bones.Length; i++) original[i] = rig.Bones[i].localRotation;
            bool active = elapsed >= 0 && elapsed < Wire.SwingSeconds;
            float rebound = Rebounded && !Preparing ? Motion.Rebound(elapsed, impactAge, reboundAnchorAge) : 0;
            double recoveryTime = Rebounded ? Math.Min(elapsed, impactAge) : elapsed;
            // A rebounded swing stops driving the pose 0.4 s after impact.
            if (Rebounded && elapsed >= impactAge + .4) active = false;
            float recovery = active ? Mathf.Max(Motion.Recovery(recoveryTime), rebound) : 1;
            // The swing-pose weight: it ramps over 0.18 s while preparing, or over 0.16 s at swing
            // start (immediately when chained), and fades as recovery rises. It is 0 while
            // carrying.
            float presentation = Preparing ? Motion.Smooth((float)(PreparationAge(now) / .18)) : active ? (Chained ? 1 : Motion.Smooth((float)(elapsed / .16))) * (1 - recovery) : 0;
            // A reversed swing plays the frames backward from ChainSeconds; next is clamped to the
            // last sample.
            float frame = active ? Motion.Frame(Reverse ? Math.Max(0, Motion.ChainSeconds - recoveryTime) : recoveryTime) : 0;
            int previous = Mathf.FloorToInt(frame), next = Mathf.Min(previous + 1, assets.Samples - 1);
            // Eases the whole effect in over the first 0.18 s after the bat is attached.
            float enter = Motion.Smooth((float)(now - createdAt) / .18f);
            var frames = LeftHanded ? rig.LeftFrames : rig.Frames;
            for (int i = 0; i < rig.TorsoBones.Length; i++)
            {
                // Applies only the animation's change relative to frame 0, at 12 % of
                // presentation, on top of the current pose.
                Quaternion animated = Quaternion.Slerp(frames[previous][i], frames[next][i], frame - previous) * Quaternion.Inverse(frames[0][i]);
                Quaternion pose = rig.TorsoBones[i].localRotation;
                rig.TorsoBones[i].localRotation = Quaternion.Slerp(pose, animated * pose, presentation * .12f * enter);
            }
            applied = true;
            float orientation = LeftHanded ? -1 : 1;
            Vector3 vertical = animator.transform.up, depth = animator.transform.forward, side = animator.transform.right;
            BodyTurn = active ? Rebounded ? reboundTurn * (1 - rebound) : -Motion.Turn(recoveryTime, Reverse, Chained) * orientation * enter : 0;
            if (Overhead && active && !Rebounded) BodyTurn = 0;
            if (Preparing)
            {
                // While preparing, the turn rises to 18 degrees over 0.18 s, then falls back over
                // the next 0.24 s.
                BodyTurn = 18 * orientation * Motion.Smooth((float)(PreparationAge(now) / .18)) * (1 - Motion.Smooth((float)((PreparationAge(now) - .18) / .24)));
            }
            double wind = Motion.Wind(Overhead);
            // During the wind-up, the turn blends from the entry turn toward the swing's turn.
            if (active && !Rebounded && hasEntry && elapsed < wind) BodyTurn = Mathf.Lerp(entryTurn, BodyTurn, Motion.Smooth((float)(elapsed / wind)));
            // A sine arch over ChainSeconds that drives the forward lean.
            float follow = active ? Mathf.Sin(Mathf.Clamp01((float)(elapsed / Motion.ChainSeconds)) * Mathf.PI) * (1 - recovery) * enter : 0;
            for (int i = 0; i < rig.TorsoBones.Length; i++)
            {
                // With three torso bones the weights sum to 1, so the full BodyTurn is spread
                // across the spine.
                float weight = i == 1 ? .45f : i == 0 ? .3f : .25f;
                Transform bone = rig.TorsoBones[i];
                // Order of rotations: yaw around up, lean around side (18 degrees overhead, 40 for
                // a low ball, 10 otherwise), then a small opposing roll.
                bone.rotation = Quaternion.AngleAxis(BodyTurn * weight, vertical) * Quaternion.AngleAxis((Overhead ? 18 : LowBall ? 40 : 10) * follow * weight, side) * Quaternion.AngleAxis(-BodyTurn * .12f * weight, depth) * bone.rotation;
                // After a rebound, a short lean-back bump lasting 0.18 s after ImpactHold, 3
                // degrees when soft and 7 when hard.
                if (Rebounded) bone.rotation = Quaternion.AngleAxis(-(SoftImpact ? 3 : 7) * Mathf.Sin(Mathf.Clamp01((float)(((elapsed - impactAge) - Motion.ImpactHold) / .18)) * Mathf.PI) * weight, side) * bone.rotation;
            }

            // Each shoulder blends from rest to animated by presentation, then opens outward from
            // 15 degrees up to 40. It is raised up to 25 degrees while preparing or early in an
            // overhead swing.
            for (int a = 0; a < 2; a++)
            {
                bool left = a == 1;
                Transform shoulder = rig.Mapped[left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder];
                Quaternion rest = left ? rig.LeftShoulderRest : rig.RightShoulderRest;
                shoulder.localRotation = Quaternion.Slerp(rest, shoulder.localRotation, presentation);
                float outward = 15 + 25 * presentation;
                shoulder.rotation = Quaternion.AngleAxis(left ? outward : -outward, vertical) * shoulder.rotation;
                float overheadLift = Preparing ? Motion.Smooth((float)((PreparationAge(now) - .18) / .24)) : (Overhead && active ? 1 - Motion.Smooth((float)((elapsed - .12) / .3)) : 0);
                shoulder.rotation = Quaternion.AngleAxis((left ? -25 : 25) * overheadLift, depth) * shoulder.rotation;
            }
            // A constrained fit reuses the last safe upper body, so the torso matches the held bat
            // placement.
            if (constrained && hasPrevious)
            {
                for (int i = 0; i < rig.TorsoBones.Length; i++) rig.TorsoBones[i].localRotation = safeUpper[i];
                rig.Mapped[HumanBodyBones.RightShoulder].localRotation = safeUpper[3];
                rig.Mapped[HumanBodyBones.LeftShoulder].localRotation = safeUpper[4];
                BodyTurn = safeTurn;
            }
            else if (active && !Rebounded && hasEntry && elapsed < wind)
            {
                // Blends the upper body from the pose captured at swing start into the swing pose
                // over the wind-up.
                float blend = Motion.Smooth((float)(elapsed / wind));
                for (int i = 0; i < rig.TorsoBones.Length; i++) rig.TorsoBones[i].localRotation = Quaternion.Slerp(entryUpper[i], rig.TorsoBones[i].localRotation, blend);
                Transform right = rig.Mapped[HumanBodyBones.RightShoulder], left = rig.Mapped[HumanBodyBones.LeftShoulder];
                right.localRotation = Quaternion.Slerp(entryUpper[3], right.localRotation, blend);
                left.localRotation = Quaternion.Slerp(entryUpper[4], left.localRotation, blend);
            }

            // Idle bob of 0.006 rig heights.
            float breath = Mathf.Sin((float)now * 1.8f) * .006f;
            // A negative time is passed whenever no swing is active.
            BatPath.Sample(active ? elapsed : -1, out Vector3 path, out Vector3 axis, Reverse, Chained, Overhead, LowBall);
            if (Preparing)
            {
                BatPath.Prepare(PreparationAge(now), out path, out axis);
            }
            else if (!active && Flourishing(now))
            {
                BatPath.Equip(now - createdAt, ref path, ref axis);
            }
            // Wind-up bridge: after an impact, the first 0.08 s recoil 0.1 along the stored
            // normal, then the path moves to the sampled point at the wind-up end, and the axis
            // turns from the entry axis.
            if (active && !Rebounded && hasEntry && elapsed < wind)
            {
                BatPath.Sample(wind, out Vector3 endPath, out Vector3 endAxis, Reverse, Chained, Overhead, LowBall);
                float delay = entryNormal.sqrMagnitude > .5f ? .08f : 0;
                Vector3 recoil = entryPath + entryNormal * .1f;
                float t = Motion.Smooth((float)((elapsed - delay) / (wind - delay)));
                path = elapsed < delay ? Vector3.Lerp(entryPath, recoil, Motion.Smooth((float)(elapsed / delay))) : Vector3.Lerp(delay > 0 ? recoil : entryPath, endPath, t);
                axis = Vector3.Slerp(entryAxis, endAxis, t);
            }
            // Holds the impact path, pushes out along the impact normal (0.105, or 0.055 when
            // soft) as strength ramps over 0.16 s, draws back 0.045, and sinks toward y = -0.1
            // with the axis turning upright as the rebound finishes.
            if (Rebounded && active)
            {
                Vector3 localNormal = animator.transform.InverseTransformDirection(ImpactNormal);
                localNormal.x *= orientation;
                float strength = Motion.Smooth((float)((elapsed - impactAge - Motion.ImpactHold) / .16));
                path = ReboundPath + localNormal * (SoftImpact ? .055f : .105f) * strength;
                path.y = Mathf.Lerp(path.y, -.1f, rebound);
                path.z -= .045f * strength;
                axis = Vector3.Slerp(ReboundAxis, Vector3.up, rebound);
            }
            // Path units are rig heights measured from the shoulder midpoint, with x mirrored for
            // left-handers.
            Vector3 anchor = (rig.Mapped[HumanBodyBones.RightUpperArm].position + rig.Mapped[HumanBodyBones.LeftUpperArm].position) * .5f;
            Vector3 center = anchor + (side * path.x * orientation + vertical * path.y + depth * path.z) * rig.Height + vertical * breath;
            Quaternion rotation = Along(side * axis.x * orientation + vertical * axis.y + depth * axis.z, depth);
            Quaternion rightRaw = Quaternion.identity, leftRaw = Quaternion.identity;
            GripSpan = (rig.RightPose.Width + rig.LeftPose.Width) * .5f + rig.Height * .004f;
            float baseOffset = -.13f * Length + (LeftHanded ? rig.RightPose.Width : rig.LeftPose.Width) * .5f + Thickness * .007f + GripSpan * .5f;
            // Hands sit half a grip span either side of the center; the right hand takes the
            // barrel side unless left-handed.
            Vector3 halfGrip = rotation * Vector3.up * (GripSpan * .5f), rightOffset = LeftHanded ? -halfGrip : halfGrip, leftOffset = -rightOffset;
            Vector3 rightShoulder = rig.Mapped[HumanBodyBones.RightUpperArm].position, leftShoulder = rig.Mapped[HumanBodyBones.LeftUpperArm].position;
            body.Update(Thickness);
            // Clamped to 1/240–0.1 s, so a stall or the first frame does not blow up the decays
            // below.
            float frameTime = Mathf.Clamp((float)(now - previousPoseTime), 1f / 240f, .1f);
            rightGrip.Prepare(vertical, 1 - presentation, frameTime);
            leftGrip.Prepare(vertical, 1 - presentation, frameTime);
            Vector3 requested = center;
            currentRequested = requested;
            bool carrying = !active && !Preparing && !Flourishing(now);
            // Weight 10 keeps the carry point fixed, weight 3 keeps a swing near last frame's
            // correction, and 0 lets the search move freely.
            continuityWeight = carrying ? hasCarryOffset ? 10 : 0 : hasSwingCorrection && !Rebounded ? 3 : 0;
            if (carrying && hasCarryOffset) center = anchor + animator.transform.rotation * carryOffset;
            else if (!carrying && !constrained && hasSwingCorrection && !Rebounded) center += animator.transform.rotation * swingCorrection * Mathf.Exp(-frameTime * 10);
            fitAnchor = center;
            if (!constrained)
            {
                // Alternates reach clamping for each hand with pushing out of the body envelope,
                // stopping once a pass moves less than 1e-5 units or after 32 passes.
                for (int iteration = 0; iteration < 32; iteration++)
                {
                    Vector3 previousCenter = center;
                    rightRaw = rig.RightPose.Wrist(rotation, center + rightOffset, rightShoulder);
                    leftRaw = rig.LeftPose.Wrist(rotation, center + leftOffset, leftShoulder);
                    center += rightGrip.Reachable(center + rightOffset, rightRaw) - (center + rightOffset);
                    center += leftGrip.Reachable(center + leftOffset, leftRaw) - (center + leftOffset);
                    center = body.Push(center, rotation, Length, baseOffset);
                    if ((center - previousCenter).sqrMagnitude < 1e-10f) break;
                }
                float current = ArmScore(center, rotation, rightOffset, leftOffset, rightShoulder, leftShoulder, requested, side * orientation, 1 - presentation);
                // A negative score means a penalty remains; a bounded neighbour search tries to
                // improve it.
                if (current < -.001f)
                {
                    for (int retry = 0; retry < 7 && current < -.001f; retry++)
                    {
                        Vector3 best = center;
                        float bestScore = current;
                        // Coarse steps of 2.5 % of height for the first four rounds, then 0.6 %; a
                        // fixed carry uses 0.1 % and 0.025 %.
                        float step = rig.Height * (carrying && hasCarryOffset ? retry < 4 ? .001f : .00025f : retry < 4 ? .025f : .006f);
                        // Each code below 27 is a 3×3×3 offset; code 13 is the zero offset and is
                        // skipped, leaving 26 directions.
                        for (int code = 0; code < 27; code++)
                        {
                            if (code == 13) continue;
                            // For example, code 5 gives side 5%3-1 = +1, vertical 5/3%3-1 = 0 and
                            // depth 5/9-1 = -1.
                            Vector3 direction = (side * (code % 3 - 1) + vertical * (code / 3 % 3 - 1) + depth * (code / 9 - 1)).normalized;
                            Vector3 candidate = center + direction * step;
                            for (int iteration = 0; iteration < 12; iteration++)
                            {
                                Vector3 previousCenter = candidate;
                                Quaternion rightWrist = rig.RightPose.Wrist(rotation, candidate + rightOffset, rightShoulder);
                                Quaternion leftWrist = rig.LeftPose.Wrist(rotation, candidate + leftOffset, leftShoulder);
                                candidate += rightGrip.Reachable(candidate + rightOffset, rightWrist) - (candidate + rightOffset);
                                candidate += leftGrip.Reachable(candidate + leftOffset, leftWrist) - (candidate + leftOffset);
                                candidate = body.Push(candidate, rotation, Length, baseOffset);
                                if ((candidate - previousCenter).sqrMagnitude < 1e-10f) break;
                            }
                            // Skips the ArmScore call when the continuity penalty alone already
                            // scores no better than the best.
                            if (-Vector3.Distance(candidate, fitAnchor) * continuityWeight <= bestScore) continue;
                            float score = ArmScore(candidate, rotation, rightOffset, leftOffset, rightShoulder, leftShoulder, requested, side * orientation, 1 - presentation);
                            if (score <= bestScore) continue;
                            bestScore = score; best = candidate;
                        }
                        bool escaped = bestScore > current;
                        center = best;
                        current = bestScore;
                        // With no improvement, a coarse round jumps to the fine steps (retry
                        // becomes 4 after the increment), and a fine round ends the search; at
                        // most seven rounds run.
                        if (!escaped)
                        {
                            if (retry >= 4) break;
                            retry = 3;
                        }
                    }
                }
            }
            // The given center and rotation are used as they are; only four reach passes adjust
            // them, with no body push.
            if (constrained)
            {
                center = fixedCenter;
                rotation = fixedRotation;
                halfGrip = rotation * Vector3.up * (GripSpan * .5f);
                rightOffset = LeftHanded ? -halfGrip : halfGrip;
                leftOffset = -rightOffset;
                for (int iteration = 0; iteration < 4; iteration++)
                {
                    rightRaw = rig.RightPose.Wrist(rotation, center + rightOffset, rightShoulder);
                    leftRaw = rig.LeftPose.Wrist(rotation, center + leftOffset, leftShoulder);
                    center += rightGrip.Reachable(center + rightOffset, rightRaw) - (center + rightOffset);
                    center += leftGrip.Reachable(center + leftOffset, leftRaw) - (center + leftOffset);
                }
            }
            Vector3 handle = center - halfGrip, barrel = center + halfGrip;
            Vector3 rightTarget = LeftHanded ? handle : barrel, leftTarget = LeftHanded ? barrel : handle;
            rightRaw = rig.RightPose.Wrist(rotation, center + rightOffset, rightShoulder);
            leftRaw = rig.LeftPose.Wrist(rotation, center + leftOffset, leftShoulder);
            // Elbow hints sit 0.16 out, 0.35 down and 0.08 forward of each shoulder, in rig
            // heights.
            Vector3 rightElbow = rightShoulder + (side * .16f - vertical * .35f + depth * .08f) * rig.Height;
            Vector3 leftElbow = leftShoulder + (-side * .16f - vertical * .35f + depth * .08f) * rig.Height;
            rightGrip.Solve(rightTarget, rightRaw, rightElbow, body, body.RightArmRadius);
            leftGrip.Solve(leftTarget, leftRaw, leftElbow, body, body.LeftArmRadius);
            ArmClearance = Mathf.Min(rightGrip.ArmClearance, leftGrip.ArmClearance);
            bat.SetPositionAndRotation(center - rotation * Vector3.up * baseOffset, rotation);
            GripCenter = center;
            // These measurements feed Pose's checks: a GripError above 0.001, a BodyClearance
            // below -0.01 or an ArmClearance below -0.005 rejects a placement.
            CarryForward = Vector3.Dot(bat.up, depth);
            CarrySide = Vector3.Dot(center - anchor, side) * orientation / rig.Height;
            ElbowDrop = Mathf.Min(Vector3.Dot(rightShoulder - rig.Mapped[HumanBodyBones.RightLowerArm].position, vertical), Vector3.Dot(leftShoulder - rig.Mapped[HumanBodyBones.LeftLowerArm].position, vertical)) / rig.Height;
            rig.RightPose.Fingers(LeftHanded ? handle : barrel, bat.up);
            rig.LeftPose.Fingers(LeftHanded ? barrel : handle, bat.up);
            GripError = Mathf.Max(Vector3.Distance(rightGrip.Palm, LeftHanded ? handle : barrel), Vector3.Distance(leftGrip.Palm, LeftHanded ? barrel : handle));
            HandOrder = Vector3.Dot(LeftHanded ? leftGrip.Palm - rightGrip.Palm : rightGrip.Palm - leftGrip.Palm, bat.up);
            HandAlignment = Mathf.Min(Vector3.Dot(rig.RightPose.AcrossKnuckles, bat.up), Vector3.Dot(rig.LeftPose.AcrossKnuckles, bat.up));
            BodyClearance = body.Clearance(center, rotation, Length, baseOffset);
            // Center is the midpoint between bat-local heights 0.12 and 0.84.
            swingAudio.transform.position = center; Vector3 tip = bat.TransformPoint(0, .84f, 0), handleTop = bat.TransformPoint(0, .12f, 0); Center = (tip + handleTop) * .5f;
        }
        /// <summary>
        /// Higher is better. The clearance shortfall costs 1000 per unit against a margin of 0.004
        /// while swinging, or 0.001 when relaxed; a clearance of -0.002 when relaxed costs 3. Hand
        /// drift costs 100, and distance from the request and from fitAnchor also count.
        /// </summary>
        private float ArmScore(Vector3 center, Quaternion rotation, Vector3 rightOffset, Vector3 leftOffset, Vector3 rightShoulder, Vector3 leftShoulder, Vector3 requested, Vector3 dominant, float relaxed)
        {
            Quaternion rightWrist = rig.RightPose.Wrist(rotation, center + rightOffset, rightShoulder);
            Quaternion leftWrist = rig.LeftPose.Wrist(rotation, center + leftOffset, leftShoulder);
            float rightCandidate, leftCandidate;
            float clearance = Mathf.Min(rightGrip.AvailableClearance(center + rightOffset, rightWrist, body, body.RightArmRadius, out rightCandidate), leftGrip.AvailableClearance(center + leftOffset, leftWrist, body, body.LeftArmRadius, out leftCandidate));
            float drift = Vector3.Distance(rightGrip.Reachable(center + rightOffset, rightWrist), center + rightOffset) + Vector3.Distance(leftGrip.Reachable(center + leftOffset, leftWrist), center + leftOffset);
            // Only while relaxed, penalises a center more than 4 % of height toward the
            // non-dominant side of the requested point.
            float rearCarry = Mathf.Max(0, -rig.Height * .04f - Vector3.Dot(center - requested, dominant)) * relaxed;
            return -Mathf.Max(0, .004f - .003f * relaxed - clearance) * 1000 - rightCandidate - leftCandidate - drift * 100 - (center - requested).sqrMagnitude * .05f - rearCarry * 8 - Vector3.Distance(center, fitAnchor) * continuityWeight;
        }
        private static Quaternion Along(Vector3 up, Vector3 forward)
        {
            Vector3 depth = Vector3.ProjectOnPlane(forward, up);
            // When forward lies almost along up, world right gives the facing instead.
            if (depth.sqrMagnitude < 1e-4f) depth = Vector3.ProjectOnPlane(Vector3.right, up);
            return Quaternion.LookRotation(depth.normalized, up.normalized);
        }
        /// <summary>
        /// Safe to call twice. Audio is unregistered while the reference is non-null, even if Unity
        /// has destroyed the object, and destroyed only while it is alive. The mesh is hidden first
        /// because Destroy is deferred to the end of the frame.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; disposed = true;
            Restore();
            tape?.Dispose(); trail?.Dispose();
            SFXManager manager = UnityEngine.Object.FindFirstObjectByType<SFXManager>();
            foreach (AudioSource source in new[] { swingAudio, hitAudio })
            {
                if (manager && !ReferenceEquals(source, null)) manager.RemovePlayerAudio(source);
                if (source) UnityEngine.Object.Destroy(source.gameObject);
            }
            if (meshObject) { meshObject.SetActive(false); UnityEngine.Object.Destroy(meshObject); }
            if (materials != null) foreach (Material material in materials) if (material) UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Local only, once per swing, within the swing window. It takes the avatar's backward
        /// direction as the normal and records the rebound at the current age in milliseconds.
        /// </summary>
        internal void NativeBallContact(Collider collider, double now)
        {
            double age = now - started;
            if (!Alive || !Local || hit || !collider || age < 0 || age >= Wire.SwingSeconds) return;
            PoseTime = now; hit = true; ImpactNormal = -animator.transform.forward;
            SetRebound((int)(age * 1000), RelativePath(), RelativeAxis());
            Vector3 point = collider.transform.position;
            Contact(point);
            OnHit?.Invoke(point, false);
            OnImpact?.Invoke(new BatImpact { Collider = collider, Point = point, Normal = ImpactNormal }, null);
        }

        /// <summary>
        /// Per-frame entry point. It runs Fit, then for a local swing checks collision and falls
        /// back when needed. It stores the safe and entry state, carry offset, correction, trail
        /// and whoosh for the next frame and the next swing.
        /// </summary>
        public void Pose(double now)
        {
            if (!Alive || !animator.isInitialized) return;
            PoseTime = now;
            if (equipment.Changed(now)) pendingFit = true;
            // The body envelope is rebuilt only between swings, and the stored carry offset is
            // dropped because it was fitted to the old envelope.
            if (pendingFit && now - started >= Wire.SwingSeconds)
            {
                Restore();
                body = new BodyEnvelope(rig, animator);
                hasCarryOffset = false;
                pendingFit = false;
                EnvelopeRefreshes++;
            }
            double elapsed = now - started;
            Fit(now, elapsed);
            BatSegment shaft = Shaft();
            Vector3 candidateCenter = GripCenter;
            Quaternion candidateRotation = bat.rotation;
            bool localSweep = false;
            BatImpact sweepContact = default; float sweepFraction = 0;
            if (Local && elapsed >= 0 && elapsed < Wire.SwingSeconds)
            {
                // Sweeps the shaft, with radius 4 % of thickness, from last frame's segment; the
                // first frame has only an overlap test.
                localSweep = hasPrevious ? collision.Sweep(previousShaft, shaft, Thickness * .04f, out sweepFraction, out sweepContact) : collision.Overlap(shaft, Thickness * .04f, out sweepContact);
                // During the wind-up or after a rebound, the bat first tries to slide away from
                // the contact instead of stopping.
                bool desiredSeparation = localSweep && hasPrevious && (Rebounded || elapsed < Motion.Wind(Overhead)) && Separate(now, elapsed);
                if (localSweep && hasPrevious && !desiredSeparation)
                {
                    Restore();
                    // Re-fits at the sweep's hit fraction between the safe and new placements; if
                    // that still overlaps or breaks the grip, the safe placement is used.
                    Fit(now, elapsed, true, Vector3.Lerp(safeCenter, candidateCenter, sweepFraction), Quaternion.Slerp(safeRotation, candidateRotation, sweepFraction));
                    if (collision.Overlap(Shaft(), Thickness * .04f, out _) || GripError > .001f || BodyClearance < -.01f) { Restore(); Fit(now, safeElapsed, true, safeCenter, safeRotation); }
                }
                bool constrained = localSweep && !hasPrevious || collision.Overlap(Shaft(), Thickness * .04f, out var finalContact) || GripError > .001f || BodyClearance < -.01f || ArmClearance < -.005f;
                Constrained = localSweep || constrained;
                if (constrained)
                {
                    // A failed grip or clearance gets a fresh unconstrained fit, and the safe
                    // placement if that also fails.
                    if (!hasPrevious || GripError > .001f || BodyClearance < -.01f || ArmClearance < -.005f)
                    {
                        Restore(); Fit(now, elapsed);
                        if (hasPrevious && (GripError > .001f || BodyClearance < -.01f || ArmClearance < -.005f)) { Restore(); Fit(now, safeElapsed, true, safeCenter, safeRotation); }
                    }
                }
                // Whatever placement survived becomes the safe state for the next frame.
                previousShaft = Shaft(); safeCenter = GripCenter; safeRotation = bat.rotation; safeElapsed = elapsed; safeTurn = BodyTurn; hasPrevious = true;
                // A hit needs a sweep contact inside the contact window and no earlier hit this
                // swing.
                if (localSweep && !hit && Motion.Contact(elapsed, Overhead))
                {
                    collision.Surface(Shaft(), ref sweepContact);
                    PlayerController hurt = sweepContact.Collider ? sweepContact.Collider.GetComponentInParent<PlayerController>() : null;
                    // The swinging player is never its own victim; NPCs count as players for a
                    // soft rebound and the player clip.
                    if (hurt == Player) hurt = null;
                    bool player = hurt != null || WorldTargets.IsNpc(sweepContact.Collider);
                    hit = true;
                    ImpactNormal = sweepContact.Normal;
                    SetRebound((int)(elapsed * 1000), RelativePath(), RelativeAxis(), 0, -1, player);
                    // Saturated contacts still rebound but play no sound and raise no events.
                    if (sweepContact.Collider && !sweepContact.Saturated)
                    {
                        Contact(sweepContact.Point, player);
                        OnHit?.Invoke(sweepContact.Point, player);
                        OnImpact?.Invoke(sweepContact, hurt);
                    }
                }
            }
            else
            {
                Constrained = false;
                // Outside a local swing, the current placement is stored as safe with no collision
                // test.
                if (Local) { previousShaft = shaft; safeCenter = GripCenter; safeRotation = bat.rotation; safeElapsed = elapsed; safeTurn = BodyTurn; hasPrevious = true; }
            }
            meshObject.SetActive(true);
            lastPath = RelativePath();
            lastAxis = RelativeAxis();
            hasPose = true;
            for (int i = 0; i < rig.TorsoBones.Length; i++) safeUpper[i] = rig.TorsoBones[i].localRotation;
            safeUpper[3] = rig.Mapped[HumanBodyBones.RightShoulder].localRotation;
            safeUpper[4] = rig.Mapped[HumanBodyBones.LeftShoulder].localRotation;
            // Stores the carry offset during steady carry, or in the last part of the flourish
            // after 0.24 s.
            if (SteadyCarry(now) || Flourishing(now) && now - createdAt >= .24)
            {
                Vector3 anchor = (rig.Mapped[HumanBodyBones.RightUpperArm].position + rig.Mapped[HumanBodyBones.LeftUpperArm].position) * .5f;
                carryOffset = Quaternion.Inverse(animator.transform.rotation) * (GripCenter - anchor);
                hasCarryOffset = true;
            }
            // The correction is stored only for frames without a sweep contact or rebound.
            if (!localSweep && !Rebounded)
            {
                swingCorrection = Quaternion.Inverse(animator.transform.rotation) * (GripCenter - currentRequested);
                hasSwingCorrection = true;
            }
            tape.Set(TapeColor);
            // The trail emits only within the contact window, not while preparing or rebounded.
            trail.Tick(bat.TransformPoint(0, .78f, 0), bat.up, now, Plugin.Trails.Value && !Preparing && !Rebounded && Motion.Contact(elapsed, Overhead));
            // Plays the swing sound once per swing, once elapsed time passes whooshAt.
            if (elapsed >= 0 && elapsed < Wire.SwingSeconds && !whoosh && elapsed >= whooshAt)
            {
                whoosh = true;
                Play(LoveSwing ? assets.Kisses[whooshIndex] : assets.Whooshes[whooshIndex], false, GripCenter);
            }
            previousPoseTime = now;
        }

        /// <summary>
        /// Shaft from bat-local height -0.12 to 0.85; sweeps, overlaps and Separate all use this
        /// segment.
        /// </summary>
        private BatSegment Shaft() => new BatSegment(bat.TransformPoint(0, -.12f, 0), bat.TransformPoint(0, .85f, 0));
        /// <summary>
        /// Tries three directions in turn: along the normal, along the normal tilted backward, then
        /// straight back. Each move is 1.1 × frame time in rig heights, clamped to 0.004–0.035; at
        /// 60 fps that is about 0.018 heights.
        /// </summary>
        private bool Separate(double now, double elapsed)
        {
            Vector3 localNormal = Rebounded ? ImpactNormal : animator.transform.TransformDirection(new Vector3(entryNormal.x * (LeftHanded ? -1 : 1), entryNormal.y, entryNormal.z));
            if (localNormal.sqrMagnitude < .5f) return false;
            float remaining = rig.Height * Mathf.Clamp((float)(now - previousPoseTime) * 1.1f, .004f, .035f);
            for (int tries = 0; tries < 3; tries++)
            {
                Vector3 direction = tries == 0 ? localNormal : tries == 1 ? localNormal - animator.transform.forward : -animator.transform.forward;
                Vector3 movement = direction.normalized * remaining;
                // A direction blocked within its first 10 % is skipped.
                if (collision.Translate(previousShaft, movement, Thickness * .04f, out var fraction, out _) && fraction < .1f) continue;
                Restore();
                Fit(now, elapsed, true, safeCenter + movement * Mathf.Min(1, fraction), safeRotation);
                // Accepted only if the path to the re-fitted center is free, the shaft overlaps
                // nothing, the grip and clearances pass, and the bat moved more than 0.002
                // heights.
                if (!collision.Translate(previousShaft, GripCenter - safeCenter, Thickness * .04f, out var underFit, out _) && !collision.Overlap(Shaft(), Thickness * .04f, out _) && GripError < .001f && BodyClearance >= -.01f && ArmClearance >= -.005f && Vector3.Distance(GripCenter, safeCenter) > rig.Height * .002f) return true;
            }
            Restore();
            return false;
        }
        /// <summary>
        /// The inverse of Fit's mapping: grip offset from the shoulder midpoint in avatar space,
        /// divided by rig height, with x mirrored so left- and right-handed values match.
        /// </summary>
        public Vector3 RelativePath()
        {
            Vector3 anchor = (rig.Mapped[HumanBodyBones.RightUpperArm].position + rig.Mapped[HumanBodyBones.LeftUpperArm].position) * .5f;
            Vector3 path = animator.transform.InverseTransformDirection(GripCenter - anchor) / rig.Height;
            return new Vector3(path.x * (LeftHanded ? -1 : 1), path.y, path.z);
        }
        public Vector3 RelativeAxis()
        {
            Vector3 axis = animator.transform.InverseTransformDirection(bat.up);
            return new Vector3(axis.x * (LeftHanded ? -1 : 1), axis.y, axis.z);
        }
        /// <summary>
        /// age and anchorAge are milliseconds since swing start; an anchorAge of -1 anchors the
        /// rebound at the impact itself.
        /// </summary>
        public void SetRebound(int age, Vector3 path, Vector3 axis, float turn = 0, int anchorAge = -1, bool soft = false)
        {
            // A transmitted rebound is the authoritative local result; peer diagnostics or a stale peer anchor
            // must not replace the locally held hands merely through packet delivery order.
            if (Rebounded && Local) return;
            // For example, an age of 250 gives 0.25 s. A local bat keeps its own current turn,
            // while a peer uses the sent turn.
            impactAge = age / 1000.0; ReboundPath = path; ReboundAxis = axis; SoftImpact = soft; reboundAnchorAge = anchorAge < 0 ? impactAge : anchorAge / 1000.0; reboundTurn = Local ? BodyTurn : turn;
            // An impact before the whoosh point cancels the whoosh.
            if (impactAge < whooshAt) whoosh = true;
        }
        /// <summary>
        /// Writes only once a swing has begun and an entry exists; the normal is in avatar-local,
        /// hand-mirrored form.
        /// </summary>
        public void WriteEntry(ref Message message)
        {
            if (!hasEntry || SwingId == 0) return;
            message.HasEntry = true;
            message.EX = entryPath.x; message.EY = entryPath.y; message.EZ = entryPath.z;
            message.EAX = entryAxis.x; message.EAY = entryAxis.y; message.EAZ = entryAxis.z;
            message.EntryTurn = entryTurn;
            message.ENX = entryNormal.x; message.ENY = entryNormal.y; message.ENZ = entryNormal.z;
        }
        public void ReadEntry(Message message)
        {
            // Applies only to the current swing id, so it must follow the matching Begin. Without
            // a prior pose, the entry upper body is read from the bones as they stand.
            if (!message.HasEntry || message.Swing != SwingId) return;
            hasEntry = true;
            entryPath = new Vector3(message.EX, message.EY, message.EZ);
            entryAxis = new Vector3(message.EAX, message.EAY, message.EAZ);
            entryTurn = message.EntryTurn;
            entryNormal = new Vector3(message.ENX, message.ENY, message.ENZ);
            if (!hasPose)
            {
                for (int i = 0; i < rig.TorsoBones.Length; i++) entryUpper[i] = rig.TorsoBones[i].localRotation;
                entryUpper[3] = rig.Mapped[HumanBodyBones.RightShoulder].localRotation;
                entryUpper[4] = rig.Mapped[HumanBodyBones.LeftShoulder].localRotation;
            }
        }
        public void ReadImpactNormal(Vector3 normal) { ImpactNormal = normal; }
    }
}
