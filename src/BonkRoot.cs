/*
 * Attaches a bat to the local avatar, turns the equip, swing and hand keys into charged or queued
 * swings, and mirrors each peer's bat from network messages. Update restores poses and resets
 * state on a scene or player change. It then ticks settings, the network and pending impacts
 * before handing input to TickAttack, while LateUpdate ticks world interactions, applies reaction
 * poses and poses the local and remote bats. A local hit runs through LocalImpact and
 * RegisterImpact into a broadcast Hit, and Reaction acks from victims are matched back to pending
 * impacts in TryConfirm. Any exception in either loop sets error, which stops both loops for good.
 */
using Steamworks;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BonkTogether
{
    /// <summary>
    /// An order of -1000 makes Unity call this component's event functions before those of scripts
    /// left at the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class BonkRoot : MonoBehaviour
    {
        /// <summary>
        /// Both are assigned in Awake; the null-forgiving initialiser only quiets nullable checks.
        /// If Awake throws, error is set and Update and LateUpdate return before touching them.
        /// </summary>
        private Assets assets = null!;
        private PeerNetwork network = null!;
        /// <summary>
        /// Tracks press, hold and release of the swing key; every path that stops an attack cancels
        /// it.
        /// </summary>
        private BonkTogether.Core.AttackGesture gesture = new BonkTogether.Core.AttackGesture();
        /// <summary>
        /// Keyed by the peer's m_SteamID. EnsureRemote builds entries lazily and replaces stale
        /// ones, and Reconcile drops those whose peer left.
        /// </summary>
        private readonly Dictionary<ulong, AvatarBat> remotes = new Dictionary<ulong, AvatarBat>();
        /// <summary>
        /// Scratch list shared by TickImpacts and Reconcile, so entries are collected first and
        /// removed after the dictionary enumeration ends.
        /// </summary>
        private readonly List<ulong> removed = new List<ulong>();
        /// <summary>
        /// Peer id to the realtime after which attaching its bat may be retried. A non-empty map
        /// also shows the GUI warning.
        /// </summary>
        private readonly Dictionary<ulong, double> failed = new Dictionary<ulong, double>();
        private AvatarBat? local;
        private PlayerController? lastPlayer;
        /// <summary>
        /// desired is the player's equip choice, and active means a local bat was actually built.
        /// sceneChanged is set by the scene event and consumed in the next Update. flourishNext
        /// marks the next equip after a selection as fresh, and shuttingDown keeps Shutdown to one
        /// run and halts both loops.
        /// </summary>
        private bool desired, active, sceneChanged, flourishNext, shuttingDown;
        /// <summary>
        /// lastSwing starts at -100, so now - lastSwing is at least 100 seconds until the first
        /// swing.
        /// </summary>
        private double nextConstraintSnapshot, nextPreparationSnapshot, lastSwing = -100.0;
        /// <summary>
        /// Raised once per StartSwing. Zero means no swing yet, which LocalImpact, Receive and
        /// SnapshotAt all test for.
        /// </summary>
        private uint swing;
        private BonkTogether.Core.SwingSequence sequence = new BonkTogether.Core.SwingSequence();
        private double nextReconcile;
        /// <summary>
        /// A non-null error halts the loops and is drawn by OnGUI. notice holds the ready reason
        /// shown while the bat is selected but not active.
        /// </summary>
        private string? error, notice;
        private GUIStyle? hintStyle, controlsStyle;
        private BonkTogether.Core.EquipHint equipHint = new BonkTogether.Core.EquipHint();
        private BatSettings? settings;
        private WorldInteractions? world;
        private BatEffects? effects;
        private SceneryResponse? scenery;
        /// <summary>
        /// Realtime deadlines: the version banner shows until compatibilityUntil (set 4 s ahead),
        /// and the counter fades out toward counterUntil (set 5 s ahead).
        /// </summary>
        private double compatibilityUntil;
        private double counterUntil;
        /// <summary>
        /// playerBonks is raised only after bonks in the same call, so it never exceeds bonks and
        /// the ulong difference in CounterState cannot wrap. countedSession and countedSwing name
        /// the last counted swing.
        /// </summary>
        private ulong bonks, playerBonks, countedSession;
        private uint countedSwing;

        internal bool BatEquipped => active && local != null;
        internal PeerNetwork? Network => network;
        internal AvatarBat? LocalBat => local;

        /// <summary>
        /// Dereferences local without a check, so callers must only use it while a bat exists.
        /// </summary>
        internal Vector3 BallTossTarget(bool overhead) => local!.TossTarget(overhead);

        /// <summary>
        /// Creates interactions on first use. Code that should act only when interactions already
        /// exist uses the nullable world field instead.
        /// </summary>
        private WorldInteractions World
        {
            get
            {
                if (world == null) world = new WorldInteractions(this);
                return world;
            }
        }

        internal BatSettings? Settings => settings;

        /// <summary>
        /// Drops any queued swing and any charge before the settings UI takes the input.
        /// </summary>
        internal void SettingsOpened()
        {
            sequence.CancelQueue();
            CancelAttack();
        }

        /// <summary>
        /// Unlike CancelAttack, this keeps a preparation pose and calls Prepare with zero elapsed
        /// instead of cancelling it.
        /// </summary>
        internal void BasketAimStarted(double now)
        {
            gesture.Cancel();
            sequence.CancelQueue();
            if (local != null) local.Prepare(now, 0);
        }

        /// <summary>
        /// Preparing is read before CancelPreparation clears it. A snapshot goes out only when a
        /// charge was showing, and its false Preparing makes peers' ApplyPeerState cancel that
        /// pose.
        /// </summary>
        private void CancelAttack()
        {
            gesture.Cancel();
            world?.CancelInput();
            bool wasCharging = local?.Preparing == true;
            local?.CancelPreparation();
            if (wasCharging && network != null) network.Broadcast(Snapshot());
        }

        /// <summary>
        /// alpha is zero when the mod is disabled or no counter key is bound, and value is null
        /// whenever alpha is zero. Others is bonks minus playerBonks.
        /// </summary>
        internal void CounterState(double now, out string? value, out float alpha)
        {
            alpha = Plugin.Enabled.Value && Plugin.CounterKey.Value != KeyCode.None ? MotionFade(counterUntil, now) : 0;
            value = alpha > 0 ? $"<color=#624B53>{bonks}</color> Bonks   ·   <color=#624B53>{playerBonks}</color> Players   ·   <color=#624B53>{bonks - playerBonks}</color> Others" : null;
        }

        /// <summary>
        /// The fade argument runs from 0 at until - 0.75 to 1 at until; with until = 10 and now =
        /// 9.625 it is (9.625 - 9.25) / 0.75 = 0.5.
        /// </summary>
        private static float MotionFade(double until, double now)
            => 1 - BonkTogether.Core.Motion.Smooth((float)((now - (until - 0.75)) / 0.75));

        /// <summary>
        /// Tape colour changes reach peers only through this snapshot.
        /// </summary>
        internal void SettingsChanged()
        {
            if (local != null) local.TapeColor = (byte)Plugin.Tape.Value;
            if (network != null) network.Broadcast(Snapshot());
        }

        /// <summary>
        /// network.Snapshot lets the network build the current state on demand. Reset clears all
        /// peer state, and Incompatible opens a 4-second banner.
        /// </summary>
        private void Awake()
        {
            try
            {
                assets = new Assets();
                network = new PeerNetwork(assets.Fingerprint);
                network.Snapshot = Snapshot;
                network.Received += Receive;
                network.Reset += ClearRemotes;
                network.Incompatible += () => compatibilityUntil = Time.realtimeSinceStartupAsDouble + 4;
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged += SceneChange;
            }
            catch (Exception exception)
            {
                error = "Bat unavailable; see BepInEx log";
                Plugin.Log.LogError("Bat initialization failed: " + exception);
            }
        }

        /// <summary>
        /// Only raises a flag; the reset itself runs at the start of the next Update.
        /// </summary>
        private void SceneChange(UnityEngine.SceneManagement.Scene oldScene, UnityEngine.SceneManagement.Scene newScene)
            => sceneChanged = true;

        private void Update()
        {
            if (error != null || shuttingDown) return;
            try
            {
                double now = Time.realtimeSinceStartupAsDouble;
                // Poses from the previous LateUpdate are undone first; LateUpdate poses them again
                // after the game's animation.
                local?.Restore();
                foreach (AvatarBat visual in remotes.Values) visual.Restore();
                foreach (ReactionPose pose in reactions.Values) pose.Restore();
                // A new scene starts unequipped: the selection is dropped, the bat stowed and
                // every peer bat and retry entry cleared.
                if (sceneChanged)
                {
                    sceneChanged = false;
                    desired = false;
                    SetActive(false);
                    ClearRemotes();
                    failed.Clear();
                }
                PlayerController? player = GameAccess.LocalPlayer;
                // A different or vanished local player also unequips, but keeps peer bats.
                if (player != lastPlayer)
                {
                    desired = false;
                    SetActive(false);
                    lastPlayer = player;
                    failed.Clear();
                }
                // settings is created the first time the player is ready and kept from then on.
                bool ready = GameAccess.Ready(player, settings?.OwnsLock == true);
                if (ready && settings == null) settings = new BatSettings(this);
                settings?.Tick(active, equipHint.Alpha(now), ready);
                network.Tick(now);
                TickImpacts(now);
                // The counter key works only with the mod enabled, a player present, settings
                // closed and no text field focused.
                if (Plugin.Enabled.Value && player != null && (settings == null || !settings.Open)
                    && !GameAccess.Typing() && Input.GetKeyDown(Plugin.CounterKey.Value))
                {
                    counterUntil = now + 5;
                }
                // A keybind is only a candidate: an input field may be focused.
                if (player != null && (settings == null || !settings.CapturedInput) && !GameAccess.Typing() && Input.GetKeyDown(Plugin.EquipKey.Value)
                    && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                {
                    // Shift plus the equip key toggles the settings panel instead of the bat, and
                    // does not require the mod to be enabled.
                    if (settings != null && ready) settings.SetOpen(!settings.Open);
                }
                else if (Plugin.Enabled.Value && player != null && (settings == null || !settings.CapturedInput) && !GameAccess.Typing() && Input.GetKeyDown(Plugin.EquipKey.Value))
                {
                    // A plain equip press closes settings and flips the selection.
                    settings?.SetOpen(false);
                    Select(!desired, now);
                }
                // Ready is checked again here, after this frame's key handling.
                bool wanted = Plugin.Enabled.Value && desired && GameAccess.Ready(player, settings?.OwnsLock == true);
                // The hand key flips handedness only while the bat is wanted and settings are
                // closed.
                if (wanted && (settings == null || !settings.Open) && Input.GetKeyDown(Plugin.HandKey.Value))
                    Plugin.Handedness.Value = Plugin.Handedness.Value == BatHandedness.Left ? BatHandedness.Right : BatHandedness.Left;
                // A handedness mismatch or a scale change stows the bat; the next line rebuilds it
                // in the same frame when it is still wanted.
                if (local != null && (local.LeftHanded != (Plugin.Handedness.Value == BatHandedness.Left) || local.ScaleChanged)) SetActive(false);
                if (wanted != active) SetActive(wanted);
                // Attacks need an active bat, a focused window, settings closed and not capturing
                // input, and no text field in use.
                bool allowed = active && Application.isFocused
                               && (settings == null || (!settings.Open && !settings.CapturedInput))
                               && !GameAccess.Typing();
                // Press and release count only when the pointer is off settings and off UI, but
                // held does not check this. So a release over UI reads as not held on the next
                // frame, and TickAttack cancels the charge.
                bool pointer = (settings == null || !settings.BlocksPointer(Input.mousePosition))
                               && (UnityEngine.EventSystems.EventSystem.current == null
                                   || !UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject());
                // While the basketball takes the attack, the charge and queue are dropped instead
                // of ticked.
                bool ballAttack = world != null && world.Basketball.CapturesAttack;
                if (ballAttack)
                {
                    gesture.Cancel();
                    sequence.CancelQueue();
                }
                else TickAttack(now,
                    Input.GetKeyDown(Plugin.SwingKey.Value) && pointer,
                    Input.GetKey(Plugin.SwingKey.Value),
                    Input.GetKeyUp(Plugin.SwingKey.Value) && pointer,
                    allowed);
                // Reconcile runs at most once every 0.3 s.
                if (now >= nextReconcile)
                {
                    nextReconcile = now + 0.3;
                    Reconcile(now);
                }
            }
            catch (Exception exception)
            {
                // Fail sets error, so neither loop runs again.
                Fail("Bat stopped; see BepInEx log", exception);
            }
        }

        /// <summary>
        /// All key states arrive as flags; when the bat cannot attack, the queue and any charge are
        /// dropped.
        /// </summary>
        internal void TickAttack(double now, bool down, bool held, bool up, bool allowed)
        {
            if (!allowed || !active || local == null)
            {
                sequence.CancelQueue();
                CancelAttack();
                return;
            }

            // A queued follow-up whose time has come starts here before new input is read.
            if (sequence.Tick(now)) StartSwing(now);
            // Every press also opens a loose basketball attack window.
            if (down)
            {
                World.Basketball.BeginLooseAttack(now);
                gesture.Press(now);
            }
            // A release may or may not produce a swing; if the key is no longer held without a
            // counted release, the charge is cancelled.
            if (gesture.Holding && up)
            {
                if (gesture.Release(now, out bool overhead, out double anticipation))
                    SwingKind(now, overhead, anticipation);
            }
            else if (gesture.Holding && !held) CancelAttack();
            // The charge pose is shown only once the current swing's window since sequence.Started
            // has passed. Charge snapshots are throttled to one per 0.1 s.
            if (gesture.Holding && now - sequence.Started >= BonkTogether.Core.Wire.SwingSeconds)
            {
                local.Prepare(now, now - gesture.Started);
                if (now >= nextPreparationSnapshot)
                {
                    nextPreparationSnapshot = now + 0.1;
                    network.Broadcast(SnapshotAt(now));
                }
            }
        }

        private void LateUpdate()
        {
            if (error != null || shuttingDown) return;
            try
            {
                double now = Time.realtimeSinceStartupAsDouble;
                // World interactions tick even while the mod is disabled, receiving that as a
                // flag.
                world?.Tick(now, Plugin.Enabled.Value && GameAccess.Ready(lastPlayer, false));
                // Remote victims' reactions always apply; the local player's own reaction applies
                // only with reactions enabled and the player ready.
                if (reactions.Count > 0)
                {
                    ulong localId = GameAccess.PlayerId(lastPlayer);
                    foreach (KeyValuePair<ulong, ReactionPose> pair in reactions)
                        if (pair.Key != localId || (Plugin.Reactions.Value && GameAccess.Ready(lastPlayer, false)))
                            pair.Value.Apply(now);
                }
                // A rebounded bat blocks the swing sequence before this frame's pose.
                if (local != null && local.Rebounded) sequence.Block();
                local?.Pose(now);
                // While a rebound is shown within the swing window and no charge is running, its
                // state is resent at most every 0.1 s.
                if (local != null && local.Rebounded && !local.Preparing && now - lastSwing < BonkTogether.Core.Wire.SwingSeconds && now >= nextConstraintSnapshot)
                {
                    nextConstraintSnapshot = now + 0.1;
                    network.Broadcast(SnapshotAt(now));
                }
                foreach (AvatarBat visual in remotes.Values) visual.Pose(now);
                if (effects != null) effects.Tick(now);
                if (scenery != null) scenery.Tick(now);
            }
            catch (Exception exception)
            {
                Fail("Bat animation stopped; see BepInEx log", exception);
            }
        }

        /// <summary>
        /// finally disposes the network even when Cleanup throws.
        /// </summary>
        private void Fail(string message, Exception exception)
        {
            error = message;
            Plugin.Log.LogError($"{message}: {exception}");
            try { Cleanup(); }
            finally { network?.Dispose(); }
        }

        /// <summary>
        /// The local bat is always torn down first, so passing true while active rebuilds it.
        /// freshEquip is read before flourishNext is reset below.
        /// </summary>
        private void SetActive(bool value)
        {
            world?.CancelInput();
            bool freshEquip = value && flourishNext;
            gesture.Cancel();
            sequence.Cancel();
            // The stow reason is logged only on an active-to-inactive change.
            if (active && !value) Plugin.Log.LogInfo("Bat stowed: " + (GameAccess.ReadyReason(GameAccess.LocalPlayer, false) ?? "selection or scene changed"));
            local?.Dispose();
            local = null;
            active = false;
            if (value)
            {
                // World interactions are created on first equip, and effects only when dust or
                // debris is enabled.
                world ??= new WorldInteractions(this);
                if (Plugin.Dust.Value || Plugin.Debris.Value) effects ??= new BatEffects();
                // LocalPlayer is dereferenced unchecked; in Update, true is passed only when Ready
                // passed for that player.
                local = new AvatarBat(GameAccess.LocalPlayer!, assets, true, network.Session, Plugin.Handedness.Value == BatHandedness.Left);
                local.OnImpact += LocalImpact;
                local.FlourishAllowed = freshEquip;
                flourishNext = false;
                active = true;
            }
            // Peers hear about both equip and stow; FreshEquip is sent only when flourishes are
            // enabled.
            if (network != null)
            {
                var message = Snapshot();
                message.FreshEquip = freshEquip && Plugin.Flourish.Value;
                network.Broadcast(message);
            }
        }

        private BonkTogether.Core.Message Snapshot() => SnapshotAt(Time.realtimeSinceStartupAsDouble);

        /// <summary>
        /// Builds the full state message at a given time. Fields that read local are guarded by
        /// active, since active is set true only together with a new local bat.
        /// </summary>
        private BonkTogether.Core.Message SnapshotAt(double now)
        {
            var m = new BonkTogether.Core.Message
            {
                Kind = BonkTogether.Core.MessageKind.Snapshot,
                Equipped = active,
                LeftHanded = Plugin.Handedness.Value == BatHandedness.Left,
                Swing = swing,
                Reverse = active && local!.Reverse,
                Chained = active && local!.Chained,
                AgeMs = local == null || local.SwingId != swing ? 3000 : (int)Math.Min(3000, Math.Max(0, (now - lastSwing) * 1000)),
                Tape = (byte)Plugin.Tape.Value,
                Overhead = active && local!.Overhead,
                LowBall = active && local!.LowBall,
                Preparing = active && local!.Preparing,
            };
            // Charge age is clamped to 0 through 1500 ms.
            if (m.Preparing) m.ChargeAgeMs = (int)Math.Min(1500, Math.Max(0, local!.PreparationAge(now) * 1000));
            // Entry data is written only for the current swing counter.
            if (active && local!.SwingId == swing) local.WriteEntry(ref m);
            // LoveSwing is sent only after the bat has had a swing, since SwingId 0 means none.
            m.LoveSwing = active && local!.SwingId != 0 && local.LoveSwing;
            // A prepared follow-up keeps its boundary while its approach is
            // still shown; relaying that old boundary would clear it.
            if (active && local!.Rebounded && !m.Preparing) AddRebound(ref m, local);
            return m;
        }

        /// <summary>
        /// Choosing the bat marks the next equip as fresh for the flourish, and records why it may
        /// not be showable yet.
        /// </summary>
        private void Select(bool value, double now)
        {
            desired = value;
            flourishNext = value;
            equipHint.Select(value, now);
            notice = value ? GameAccess.ReadyReason(GameAccess.LocalPlayer, false) : null;
        }

        /// <summary>
        /// A plain swing: not overhead, with zero anticipation.
        /// </summary>
        private void Swing(double now) => SwingKind(now, false, 0);

        /// <summary>
        /// Press may queue the swing instead of starting it; a queued one starts later when
        /// sequence.Tick returns true in TickAttack.
        /// </summary>
        private void SwingKind(double now, bool overhead, double anticipation)
        {
            if (local == null || (settings != null && settings.Open)) return;
            local.CancelPreparation();
            if (sequence.Press(now, overhead, anticipation)) StartSwing(now);
        }

        /// <summary>
        /// Unlike SwingKind, this cancels the whole sequence and the gesture, so the ball swing
        /// starts from a clean state.
        /// </summary>
        internal void CommitBallSwing(double now, bool overhead)
        {
            if (!active || !GameAccess.Ready(lastPlayer, false) || (settings != null && settings.Open)) return;
            gesture.Cancel();
            sequence.Cancel();
            local!.CancelPreparation();
            if (sequence.Press(now, overhead, 0)) StartSwing(now);
        }

        /// <summary>
        /// lastSwing takes the scheduled start, not now, so a late queued swing keeps its timing;
        /// age is the delay in ms.
        /// </summary>
        private void StartSwing(double now)
        {
            lastSwing = sequence.Started;
            swing++;
            // The queued follow-up may be several frames late, by which time
            // the packet has already been sent and the visual only extrapolates.
            int age = (int)Math.Max(0, (now - lastSwing) * 1000);
            // For example, Started = 10.00 and now = 10.05 give age 50, passed to Begin as 0.05 s.
            World.Basketball.BeginLooseAttack(now);
            local!.Begin(swing, now, age / 1000.0, true, sequence.Reverse, sequence.Chained,
                sequence.Overhead, !sequence.Overhead && BatBasketball.NearGroundBall(local.Player),
                LoveBoba.Active(local.Player));
            var m = SnapshotAt(now);
            m.Kind = BonkTogether.Core.MessageKind.Swing;
            network.Broadcast(m);
        }

        /// <summary>
        /// World state and reaction acks are handled without needing a peer bat.
        /// </summary>
        private void Receive(PeerNetwork.Peer peer, BonkTogether.Core.Message message)
        {
            if (message.Kind == BonkTogether.Core.MessageKind.WorldState) { World.Stocks.Receive(peer.Id.m_SteamID, message, Time.realtimeSinceStartupAsDouble); return; }
            if (message.Kind == BonkTogether.Core.MessageKind.Reaction) { ConfirmReaction(peer.Id.m_SteamID, message); return; }
            AvatarBat? visual = EnsureRemote(peer);
            if (visual == null) return;
            if (message.FreshEquip) visual.FlourishAllowed = true;
            // Non-hit messages with a swing begin or resync it, using the time since the peer's
            // swing start. The start flag is true only for Swing messages.
            if (message.Kind != BonkTogether.Core.MessageKind.Hit && peer.State.Swing != 0)
                visual.Begin(peer.State.Swing, Time.realtimeSinceStartupAsDouble, Time.realtimeSinceStartupAsDouble - peer.State.SwingStarted, message.Kind == BonkTogether.Core.MessageKind.Swing, peer.State.Reverse, peer.State.Chained, peer.State.Overhead, peer.State.LowBall, peer.State.LoveSwing);
            if (message.Kind == BonkTogether.Core.MessageKind.Hit)
            {
                Vector3 point = new Vector3(message.X, message.Y, message.Z);
                // Hits are shown only within 3.5 m of the sender's avatar (a squared distance
                // under 12.25).
                if ((point - visual.Player.transform.position).sqrMagnitude < 3.5f * 3.5f)
                {
                    // NPC hits count as victims, like player hits.
                    bool victim = message.PlayerHit || message.World == BonkTogether.Core.WorldAction.Npc;
                    visual.Contact(point, victim);
                    SurfaceLook incoming = SurfaceLook.From(message.SurfaceKind, message.SurfaceColor);
                    EmitDust(point, new Vector3(message.NX, message.NY, message.NZ), victim, message.Swing, incoming);
                    if (message.World != BonkTogether.Core.WorldAction.None) World.Hit(message, null, visual.Player, false, Time.realtimeSinceStartupAsDouble);
                    // Scenery deformation is applied only for non-victim, non-basketball hits
                    // within 12 m of the local player.
                    if (!victim && message.World != BonkTogether.Core.WorldAction.Basketball && lastPlayer && Plugin.Deformation.Value && (point - lastPlayer.transform.position).sqrMagnitude <= 12 * 12)
                        Scenery.Hit(SurfaceFeedback.Find(point), new Vector3(message.NX, message.NY, message.NZ), Time.realtimeSinceStartupAsDouble, point);
                    RegisterImpact(peer.Id.m_SteamID, peer.State.Session, message);
                }
            }
            ApplyPeerState(visual, peer);
        }

        /// <summary>
        /// Returns the peer's bat, building or replacing it as needed, or null when it cannot be
        /// shown yet.
        /// </summary>
        private AvatarBat? EnsureRemote(PeerNetwork.Peer peer)
        {
            ulong id = peer.Id.m_SteamID;
            remotes.TryGetValue(id, out AvatarBat? visual);
            PlayerController? player = peer.State.Equipped ? GameAccess.FindPlayer(id) : null;
            // A bat is replaced when it is dead, on another player, rescaled, from an old session
            // or of the wrong hand. An unequipped peer yields a null player, so its bat is removed
            // here too.
            if (visual != null && (!visual.Alive || visual.Player != player || visual.ScaleChanged || visual.Epoch != peer.State.Session || visual.LeftHanded != peer.State.LeftHanded)) { visual.Dispose(); remotes.Remove(id); failed.Remove(id); visual = null; }
            if (player == null) return null;
            Animator? animator = GameAccess.Animator(player);
            // No bat is built until the avatar's animator exists and is initialised.
            if (animator == null || !animator.isInitialized) return null;
            if (failed.TryGetValue(id, out double retry) && Time.realtimeSinceStartupAsDouble < retry) return null;
            if (visual == null)
            {
                try { visual = new AvatarBat(player, assets, false, peer.State.Session, peer.State.LeftHanded); remotes.Add(id, visual); failed.Remove(id); }
                catch (Exception exception)
                {
                    // Only the first failure per peer is logged, with retries every 5 s.
                    if (!failed.ContainsKey(id)) Plugin.Log.LogError("Could not attach peer bat; retrying after avatar setup: " + exception);
                    failed[id] = Time.realtimeSinceStartupAsDouble + 5;
                    return null;
                }
            }
            ApplyPeerState(visual, peer);
            return visual;
        }

        /// <summary>
        /// The rebound pose travels in fields relative to the avatar.
        /// </summary>
        private static void AddRebound(ref BonkTogether.Core.Message m, AvatarBat visual)
        {
            m.Rebounded = true;
            m.ImpactAgeMs = visual.ImpactAgeMs;
            m.SoftImpact = visual.SoftImpact;
            Vector3 path = visual.RelativePath();
            Vector3 axis = visual.RelativeAxis();
            m.Turn = visual.BodyTurn;
            m.PX = path.x; m.PY = path.y; m.PZ = path.z;
            m.AX = axis.x; m.AY = axis.y; m.AZ = axis.z;
            // A Hit message already carries the contact normal in NX through NZ, so it is not
            // overwritten.
            if (m.Kind != BonkTogether.Core.MessageKind.Hit)
            {
                m.NX = visual.ImpactNormal.x; m.NY = visual.ImpactNormal.y; m.NZ = visual.ImpactNormal.z;
            }
        }

        /// <summary>
        /// Pushes tape, charge, entry and rebound from the peer's stored state into its bat.
        /// </summary>
        private static void ApplyPeerState(AvatarBat visual, PeerNetwork.Peer peer)
        {
            visual.TapeColor = peer.State.Tape;
            if (peer.State.Preparing) visual.Prepare(Time.realtimeSinceStartupAsDouble, Time.realtimeSinceStartupAsDouble - peer.State.ChargeStarted);
            else visual.CancelPreparation();
            visual.ReadEntry(peer.State.Entry);
            // A rebound is applied once per serial, and only while the bat shows that same swing.
            if (peer.State.Rebounded && visual.SwingId == peer.State.Swing && visual.ReboundSerial != peer.State.ReboundSerial)
            {
                var rebound = peer.State.Rebound;
                visual.ReadImpactNormal(new Vector3(rebound.NX, rebound.NY, rebound.NZ));
                visual.SetRebound(rebound.ImpactAgeMs, new Vector3(rebound.PX, rebound.PY, rebound.PZ), new Vector3(rebound.AX, rebound.AY, rebound.AZ), rebound.Turn, rebound.AgeMs, rebound.SoftImpact);
                visual.ReboundSerial = peer.State.ReboundSerial;
            }
        }

        private void LocalImpact(BatImpact impact, PlayerController? victim)
        {
            // Two contacts can report one swing.
            if (local!.SwingId == 0 || (countedSession == network.Session && countedSwing == local.SwingId)) return;
            countedSession = network.Session;
            countedSwing = local.SwingId;
            // A counted hit blocks the swing sequence.
            sequence.Block();
            bonks++;
            if (victim) playerBonks++;
            // The message is timed at the pose time of the contact.
            var m = SnapshotAt(local.PoseTime);
            m.Kind = BonkTogether.Core.MessageKind.Hit;
            m.Equipped = true;
            m.Swing = local.SwingId;
            // With no victim, Target is 0; PlayerHit follows Target, so a victim whose id reads 0
            // is not sent as a player hit.
            m.Target = victim ? GameAccess.PlayerId(victim) : 0;
            m.PlayerHit = m.Target != 0;
            m.X = impact.Point.x; m.Y = impact.Point.y; m.Z = impact.Point.z;
            m.NX = impact.Normal.x; m.NY = impact.Normal.y; m.NZ = impact.Normal.z;
            // Bat poses are sent relative to the avatar.
            AddRebound(ref m, local);
            m.Session = network.Session;
            // World.Describe may set m.World, which the checks below rely on.
            World.Describe(impact.Collider, local.Player, ref m);
            bool player = victim || m.World == BonkTogether.Core.WorldAction.Npc;
            // Surface look is sampled only for non-player hits.
            SurfaceLook surface = player ? default : SurfaceFeedback.Describe(impact.Collider, impact.Point);
            if (!player)
            {
                m.SurfaceKind = surface.Kind;
                m.SurfaceColor = surface.Packed;
                if (Plugin.Deformation.Value && m.World != BonkTogether.Core.WorldAction.Basketball)
                    Scenery.Hit(surface.Renderer, impact.Normal, local.PoseTime, impact.Point);
            }
            EmitDust(impact.Point, impact.Normal, player, local.SwingId, surface, local.PoseTime);
            if (m.World != BonkTogether.Core.WorldAction.None) World.Hit(m, impact.Collider, local.Player, true, local.PoseTime);
            RegisterImpact(SteamUser.GetSteamID().m_SteamID, network.Session, m);
            network.Broadcast(m);
        }

        private readonly List<PendingImpact> pendingImpacts = new List<PendingImpact>();
        private readonly List<PendingReaction> pendingReactions = new List<PendingReaction>();
        private readonly Dictionary<ulong, ReactionPose> reactions = new Dictionary<ulong, ReactionPose>();

        /// <summary>
        /// Records player hits so victims' acks can be matched to them; hits without a target or
        /// session are ignored.
        /// </summary>
        private void RegisterImpact(ulong source, ulong session, BonkTogether.Core.Message m)
        {
            if (!m.PlayerHit || m.Target == 0 || session == 0) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // The list holds at most 256 entries, dropping the oldest; each entry lives 2 s.
            if (pendingImpacts.Count >= 256) pendingImpacts.RemoveAt(0);
            var pending = new PendingImpact
            {
                Source = source, Session = session, Victim = m.Target, Swing = m.Swing,
                Point = new Vector3(m.X, m.Y, m.Z),
                Normal = new Vector3(m.NX, m.NY, m.NZ),
                Until = now + 2.0,
            };
            pendingImpacts.Add(pending);
            ulong localId = SteamUser.GetSteamID().m_SteamID;
            // If the local player is the victim within 2 m and a reaction starts, the hit is acked
            // with its source, session and swing.
            if (m.Target == localId && Plugin.Reactions.Value && GameAccess.Ready(lastPlayer, false)
                && (pending.Point - lastPlayer!.transform.position).sqrMagnitude < 2f * 2f
                && StartReaction(localId, pending.Normal, now))
            {
                pending.Reacted = true;
                network.Broadcast(new BonkTogether.Core.Message
                {
                    Kind = BonkTogether.Core.MessageKind.Reaction,
                    Source = source, SourceSession = session, Swing = m.Swing,
                });
            }
            // Acks that arrived before their hit are retried now that the hit is known.
            for (int i = pendingReactions.Count - 1; i >= 0; i--)
                if (TryConfirm(pendingReactions[i].Sender, pendingReactions[i].Message, now))
                    pendingReactions.RemoveAt(i);
        }

        /// <summary>
        /// Reuses one pose per player id; returns whether Begin accepted the reaction.
        /// </summary>
        private bool StartReaction(ulong id, Vector3 normal, double now)
        {
            PlayerController? player = GameAccess.FindPlayer(id);
            if (player == null) return false;
            if (!reactions.TryGetValue(id, out ReactionPose? pose))
            {
                pose = new ReactionPose(player);
                reactions.Add(id, pose);
            }
            return pose.Begin(now, normal);
        }

        /// <summary>
        /// Matches an ack on source, session, swing, victim and expiry. It returns true even when
        /// the reaction already ran, so the ack is consumed.
        /// </summary>
        private bool TryConfirm(ulong victim, BonkTogether.Core.Message ack, double now)
        {
            foreach (PendingImpact pending in pendingImpacts)
            {
                if (pending.Source != ack.Source || pending.Session != ack.SourceSession
                    || pending.Swing != ack.Swing || pending.Victim != victim || now > pending.Until) continue;
                if (!pending.Reacted)
                {
                    pending.Reacted = true;
                    StartReaction(victim, pending.Normal, now);
                }
                return true;
            }
            return false;
        }

        private void ConfirmReaction(ulong victim, BonkTogether.Core.Message ack)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // An ack counts only if it names this client's current session, or a known peer's
            // current session.
            bool local = ack.Source == SteamUser.GetSteamID().m_SteamID && ack.SourceSession == network.Session;
            if (!local && (!network.Peers.TryGetValue(ack.Source, out PeerNetwork.Peer? source)
                || source.State.Session != ack.SourceSession))
                return;
            if (TryConfirm(victim, ack, now)) return;
            // Unmatched acks wait up to 1 s for their hit, with at most 64 held.
            if (pendingReactions.Count >= 64) return;
            pendingReactions.Add(new PendingReaction { Sender = victim, Message = ack, Until = now + 1 });
        }

        /// <summary>
        /// A class, not a struct, so TryConfirm can set Reacted on a list element inside foreach.
        /// </summary>
        private sealed class PendingImpact
        {
            public ulong Source, Session, Victim;
            public uint Swing;
            public Vector3 Point, Normal;
            public double Until;
            public bool Reacted;
        }

        private struct PendingReaction
        {
            public ulong Sender;
            public BonkTogether.Core.Message Message;
            public double Until;
        }

        private void TickImpacts(double now)
        {
            // Expired impacts and acks are pruned each frame.
            for (int i = pendingImpacts.Count - 1; i >= 0; i--) if (now > pendingImpacts[i].Until) pendingImpacts.RemoveAt(i);
            for (int i = pendingReactions.Count - 1; i >= 0; i--) if (now > pendingReactions[i].Until) pendingReactions.RemoveAt(i);
            removed.Clear();
            // The local pose is applied every restore so remote-only poses do
            // not erase it, but its object can still be recycled immediately.
            ulong localId = reactions.Count > 0 && lastPlayer ? GameAccess.PlayerId(lastPlayer) : 0;
            foreach (KeyValuePair<ulong, ReactionPose> pair in reactions)
                if ((pair.Key != localId && !network.Peers.ContainsKey(pair.Key))
                    || pair.Value.Player != GameAccess.FindPlayer(pair.Key)) removed.Add(pair.Key);
            foreach (ulong id in removed) { reactions[id].Restore(); reactions.Remove(id); }
            // Tape colour is reapplied every frame.
            if (local != null) local.TapeColor = (byte)Plugin.Tape.Value;
        }

        private void Reconcile(double now)
        {
            removed.Clear();
            // Bats of peers no longer present are disposed.
            foreach (KeyValuePair<ulong, AvatarBat> pair in remotes) if (!network.Peers.ContainsKey(pair.Key)) removed.Add(pair.Key);
            foreach (ulong id in removed)
            {
                remotes[id].Dispose();
                remotes.Remove(id);
                failed.Remove(id);
            }
            foreach (PeerNetwork.Peer peer in network.Peers.Values)
            {
                AvatarBat? visual = EnsureRemote(peer);
                if (visual != null && peer.State.Swing != 0)
                {
                    // A restored lobby/avatar must not start an old attack.
                    // Snap to its boundary; a newer snapshot may update it.
                    visual.Begin(peer.State.Swing, now, now - peer.State.SwingStarted,
                        false, peer.State.Reverse, peer.State.Chained, peer.State.Overhead,
                        peer.State.LowBall, peer.State.LoveSwing);
                    ApplyPeerState(visual, peer);
                }
            }
        }

        /// <summary>
        /// Also disposes scenery and world interactions, which the lazy properties rebuild on next
        /// use.
        /// </summary>
        private void ClearRemotes()
        {
            foreach (AvatarBat visual in remotes.Values) visual.Dispose();
            remotes.Clear();
            failed.Clear();
            foreach (ReactionPose pose in reactions.Values) pose.Restore();
            reactions.Clear();
            pendingImpacts.Clear();
            pendingReactions.Clear();
            if (scenery != null) { scenery.Dispose(); scenery = null; }
            if (world != null) { world.Dispose(); world = null; }
        }

        private void OnGUI()
        {
            // Styles are built inside OnGUI because GUI.skin may only be used there.
            if (hintStyle == null)
            {
                hintStyle = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 16, alignment = TextAnchor.MiddleCenter, wordWrap = true
                };
                hintStyle.normal.textColor = new Color(1f, 0.96f, 0.86f, 1f);
                controlsStyle = new GUIStyle(hintStyle) { richText = true };
            }
            // An error replaces every other message.
            if (error != null)
            {
                GUI.Box(new Rect(12, 12, 360, 40), error, hintStyle);
                return;
            }
            if (network != null && network.Fault != null) GUI.Box(new Rect(12, 12, 380, 40), network.Fault, hintStyle);
            else if (failed.Count > 0) GUI.Box(new Rect(12, 12, 420, 40), "A peer's bat could not be shown; see the mod log", hintStyle);
            if (Time.realtimeSinceStartupAsDouble < compatibilityUntil)
                GUI.Box(new Rect(12, 62, 500, 42), "Another player uses a different Bonk Together version. Update to the same version to share bats.", hintStyle);
            // Hints show only before settings exist, with hints enabled, the bat selected and the
            // hint still visible.
            if (settings != null || !Plugin.Hints.Value || !desired || !equipHint.Visible(Time.realtimeSinceStartupAsDouble)) return;
            string displayedSwing = KeyNames.Display(Plugin.SwingKey.Value, true);
            Color previous = GUI.color;
            try
            {
                GUI.color = new Color(previous.r, previous.g, previous.b,
                    previous.a * equipHint.Alpha(Time.realtimeSinceStartupAsDouble));
                // The tint fades with the hint alpha, and finally restores the previous GUI
                // colour.
                if (active)
                    GUI.Box(new Rect(12, Screen.height - 58, Mathf.Min(680, Screen.width - 24), 42),
                        BonkTogether.Core.EquipHint.Controls(KeyNames.Display(Plugin.EquipKey.Value, true),
                            displayedSwing, KeyNames.Display(Plugin.HandKey.Value, true), null, false), controlsStyle);
                else if (notice != null) GUI.Box(new Rect(12, Screen.height - 58, 360, 42), notice, hintStyle);
            }
            finally { GUI.color = previous; }
        }

        private void Cleanup()
        {
            local?.Dispose();
            local = null;
            active = false;
            settings?.Dispose();
            settings = null;
            ClearRemotes();
            effects?.Dispose();
            effects = null;
        }

        /// <summary>
        /// Guarded so it runs once whether destruction or quit comes first; the static scene event
        /// is unsubscribed.
        /// </summary>
        private void Shutdown()
        {
            if (shuttingDown) return;
            shuttingDown = true;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= SceneChange;
            Cleanup();
            network?.Dispose();
            assets?.Dispose();
            BatBasketball.Uninstall();
            WorldInteractions.Uninstall();
            foreach (var shake in FindObjectsByType<BonkCameraShake>(FindObjectsSortMode.None)) Destroy(shake);
        }

        private void OnDestroy() { Shutdown(); }
        private void OnApplicationQuit() { Shutdown(); }

        /// <summary>
        /// Created on first use; ClearRemotes and Cleanup reset them to null.
        /// </summary>
        private SceneryResponse Scenery => scenery ??= new SceneryResponse();
        private BatEffects Effects => effects ??= new BatEffects();

        private void EmitDust(Vector3 point, Vector3 normal, bool player, uint swingId,
                              SurfaceLook surface = default, double? frameTime = null)
        {
            // Effects are skipped when dust is off and either the hit is on a player or debris is
            // off. With dust off and debris on, a surface hit still emits. Anything beyond 12 m of
            // the local player is also skipped.
            if ((!Plugin.Dust.Value && (player || !Plugin.Debris.Value)) || !lastPlayer
                || (point - lastPlayer.transform.position).sqrMagnitude > 12 * 12) return;
            Effects.Burst(point, normal, player, swingId, frameTime ?? Time.realtimeSinceStartupAsDouble, surface);
        }
    }
}
