using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BonkTogether
{
    // Opt-in bridge between the bat and Bonk's parented basketball. The menu
    // hold remains the only path for shots, and fighting is unchanged.
    internal sealed class BatBasketball : IDisposable
    {
        private readonly BonkRoot root;
        private static Harmony patch;
        private bool aiming, committed, ending, mouseAim;
        private double began, deadline, disarmUntil;
        private Vector3 disarmDirection;
        private int cameraPriority;
        private uint shotSwing;

        /// <summary>
        /// Starting at -100 means the first hit and first disarm pass their cooldowns.
        /// </summary>
        private double lastHit = -100, lastDisarm = -100;

        internal bool CapturesAttack => aiming || committed;
        internal bool Aiming => aiming;
        /// <summary>
        /// This static view follows the most recently constructed instance.
        /// </summary>
        internal static bool OwnsShot => current != null && current.CapturesAttack;
        private double pickupUntil;

        public BatBasketball(BonkRoot owner)
        {
            root = owner;
            // The newest instance replaces any previous one as the target of the static patches.
            current = this;
            Install();
        }

        internal static void Install()
        {
            // Installing is idempotent. Dispose leaves the patches in place.
            if (patch != null) return;
            patch = new Harmony("oddity.ontogether.bonktogether.basketball");
            try
            {
                patch.Patch(AccessTools.Method(typeof(BasketBallManager), "RandomizeShootingMiniGame"),
                    prefix: new HarmonyMethod(typeof(BatBasketball), nameof(NativeAim)));
                patch.Patch(AccessTools.Method(typeof(BasketBallManager), "ShootBasketBallRoutine"),
                    postfix: new HarmonyMethod(typeof(BatBasketball), nameof(NativeShot)));
                patch.Patch(AccessTools.Method(typeof(BasketBallManager), "CalculateShootForce"),
                    prefix: new HarmonyMethod(typeof(BatBasketball), nameof(NativeRelease)));
                patch.Patch(AccessTools.Method(typeof(BasketballHostManager), "ChangeParented"),
                    prefix: new HarmonyMethod(typeof(BatBasketball), nameof(NativePickup)));
                patch.Patch(AccessTools.Method(typeof(BasketballHostManager), "ChangeBallOwner"),
                    prefix: new HarmonyMethod(typeof(BatBasketball), nameof(NativeOwnership)));
                // Shot selection owns the player's fighting animations too.
                // The Harmony boundary, rather than a speculative Bonk flag,
                // prevents earlier or unrelated application animations.
                foreach (string name in new[] { "SetBasketBallHold", "SetBasketBallShoot" })
                {
                    patch.Patch(AccessTools.Method(typeof(PlayerAnimationController), name),
                        prefix: new HarmonyMethod(typeof(BatBasketball),
                            nameof(NativeAnimation)));
                }
            }
            catch
            {
                // A failure partway through removes the patches already applied before the
                // exception is rethrown.
                Uninstall();
                throw;
            }
        }

        internal static void Uninstall()
        {
            if (patch != null) patch.UnpatchSelf();
            patch = null;
        }

        // ChangeParented also resets layer and velocity. Between release and
        // Bonk's quarter-second renderer reveal, temporarily close only the
        // local setter, leaving every other basketball parent change alone.
        private static bool PickupGrace => current != null && Plugin.Basketball.Value &&
            Time.realtimeSinceStartupAsDouble < current.pickupUntil;
        /// <summary>
        /// Only parenting calls (true) are refused during the grace window. Unparenting always goes
        /// through.
        /// </summary>
        private static bool NativePickup(bool __0) { return !__0 || !PickupGrace; }
        private static bool NativeOwnership(ChangeOwnerType __0, PurrNet.PlayerID __1, ref bool __result)
        {
            // Only ForceChange and Freeze requests for the local player are refused, and only
            // inside the grace window. Every other request falls through to the native method.
            if (!PickupGrace || Host == null || !__1.Equals(Host.localPlayerForced) ||
                __0 != ChangeOwnerType.ForceChange && __0 != ChangeOwnerType.Freeze) return true;
            // Returning false skips the native method, and the caller sees false as its result.
            __result = false;
            return false;
        }

        private static bool NativeAim(BasketBallManager __instance)
        {
            var basketball = current;
            // Without the option or a bat, native aim runs as usual. Past this point, returning
            // false blocks native aim entirely.
            if (basketball == null || !Plugin.Basketball.Value || !basketball.root.BatEquipped) return true;
            if (!__instance.IsBallParentedToMe || Host == null ||
                !Host.IsBallStateBothNone || !GameAccess.Ready(GameAccess.LocalPlayer, false) ||
                basketball.root.Settings != null && basketball.root.Settings.Open) return false;
            // Native retains an empty _isKeyPressed after an early attempt.
            if (basketball.CapturesAttack) return false;
            basketball.aiming = true;
            basketball.began = Time.realtimeSinceStartupAsDouble;
            // Aim gives up 12s after it is accepted. Tick enforces this.
            basketball.deadline = basketball.began + 12;
            basketball.mouseAim = Input.GetMouseButton(0);
            Plugin.Log.LogDebug("Basketball aim accepted. Mouse=" + basketball.mouseAim);
            // The basket camera's priority is saved here so Finish can restore it.
            basketball.cameraPriority = MonoSingleton<MainSceneManager>.I.BasketCamera.Priority;
            basketball.root.BasketAimStarted(basketball.began);
            return true;
        }
        private static bool NativeAnimation(PlayerAnimationController __instance)
        {
            // Only the local main animation controller is blocked, and only while aiming or
            // committed. Other players keep their animations.
            return current == null || !current.CapturesAttack ||
                   __instance != NetworkSingleton<TextChannelManager>.I.MainAnimationController;
        }

        private static void NativeShot(BasketBallManager __instance, ref IEnumerator __result)
        {
            var basketball = current;
            if (basketball == null || !basketball.aiming || !__instance.IsBallParentedToMe) return;
            basketball.aiming = false;
            basketball.committed = true;
            basketball.began = Time.realtimeSinceStartupAsDouble;
            // The committed shot gets a shorter 4s limit. Tick calls StopShot after that.
            basketball.deadline = basketball.began + 4;
            Plugin.Log.LogDebug("Bat basketball shot committed.");
            basketball.root.CommitBallSwing(basketball.began, false);
            // The bat swing id is recorded so that only this swing can drive the release.
            basketball.shotSwing = basketball.root.LocalBat == null ? 0u : basketball.root.LocalBat.SwingId;
            // Bonk waits 0.315s on its main-thread shoot coroutine before
            // choosing force, while _isKeyPressed is already false. Advance
            // part of that fixed wait in local realtime before the vanilla
            // duration. The native coroutine still controls state and power.
            __result = basketball.RunShot(__result);
        }
        private IEnumerator RunShot(IEnumerator native)
        {
            bool first = true;
            try
            {
                while (native.MoveNext())
                {
                    if (first && native.Current is WaitForSeconds)
                    {
                        first = false;
                        // Only the first WaitForSeconds is replaced. It is timed from the commit
                        // time in realtime, so the 0.315s ends at began + 0.315 whatever time
                        // scale or frame rate is running. Every later yield is passed through
                        // unchanged.
                        while (Time.realtimeSinceStartupAsDouble < began + 0.315)
                            yield return null;
                    }
                    else yield return native.Current;
                    // Leaving the loop after any step lets the finally block run Finish. This
                    // happens when StopShot or Finish has already cleared committed, or when the
                    // 4s deadline has passed.
                    if (!committed || Time.realtimeSinceStartupAsDouble > deadline) yield break;
                }
            }
            finally
            {
                // In Unity, any coroutine suspension can outlive the object
                // that started it. When Bonk stops its coroutine from another
                // object, MoveNext is not called again, so leaving locals is
                // harmless. Finish only from this wrapper's own completion or
                // from the live manager using its coroutine handle.
                if (native is IDisposable disposable) disposable.Dispose();
                Finish();
            }
        }

        private static void NativeRelease(BasketBallManager __instance)
        {
            var basketball = current;
            // This acts only at the moment of release: the shot is committed, this client owns the
            // ball, and the ball is no longer parented.
            if (basketball == null || !basketball.committed || !__instance.AmIBallOwner || __instance.IsBallParented) return;
            // Native aim is directional but shares its force formula with a
            // lane release. A held bat may replace the bounded direction for
            // this one verified, locally executed shot only.
            if (basketball.root.BatEquipped && basketball.root.LocalBat.SwingId == basketball.shotSwing)
            {
                __instance.SetBallPosition(basketball.root.BallTossTarget(false));
                basketball.root.LocalBat.NativeBallContact(__instance.BasketBallInstance.GetComponent<Collider>(),
                    Time.realtimeSinceStartupAsDouble);
            }
        }

        internal static bool IgnoreOwnBall(Collider collider)
        {
            var manager = Manager;
            return manager && manager.AmIBallOwner && IsBall(collider) &&
                (manager.IsBallParented || current != null && current.CapturesAttack);
        }

        // Host and label state overrides ordinary collider test results.
        public static bool OwnerIs(PlayerController player)
        {
            var manager = Manager; var host = Host;
            return manager && host && manager.IsBallParented && player &&
                (player.owner != null && host.BallOwnerID.value.Equals(player.owner.Value));
        }

        public static bool IsBall(Collider collider)
        {
            var manager = Manager;
            return collider && manager && manager.BasketBallInstance &&
                collider.transform.IsChildOf(manager.BasketBallInstance.transform);
        }

        // Native Carry chooses pickup before repeatedly invoking whatever
        // punch/bat logic hits arrive. Running the native punch only to
        // observe "fist, no bat" permits it to choose their lane first.
        // Nearby ownership remains known, so an ordinary lane clear does
        // not stop the locally observed ball before a genuine pickup.
        internal static bool NearGroundBall(PlayerController player)
        {
            var manager = Manager;
            if (!Plugin.Basketball.Value || !manager || !manager.BasketBallInstance ||
                manager.IsBallParented || !player) return false;
            Vector3 toBall = manager.BasketBallInstance.transform.position - player.transform.position;
            var animator = GameAccess.Animator(player);
            Transform body = animator.transform;
            // The ball must sit between 0.25 below and 0.6 above the player and within 1.6
            // horizontally. The dot product is not normalized, so the 0.05 forward margin stands
            // for a smaller angle when the ball is further away.
            return toBall.y > -0.25f && toBall.y < 0.6f && Vector3.ProjectOnPlane(toBall, Vector3.up).sqrMagnitude < 1.6f * 1.6f &&
                Vector3.Dot(toBall, body.forward) > 0.05f;
        }

        internal void BeginLooseAttack(double now)
        {
            if (!NearGroundBall(GameAccess.LocalPlayer)) return;
            // The grace window is only opened when there is actually a loose ball in front of the
            // player.
            SuppressPickup(now);
        }

        // Only an observed loose-ball fist lane should stop collection.
        private void SuppressPickup(double now) { pickupUntil = now + 1.1d; }

        internal static BasketBallManager Manager { get {
            // Unity's null check finds the object again after the cached one has been destroyed.
            if (!manager) manager = UnityEngine.Object.FindFirstObjectByType<BasketBallManager>();
            return manager; } }
        internal static BasketballHostManager Host { get {
            if (!hostManager) hostManager = UnityEngine.Object.FindFirstObjectByType<BasketballHostManager>();
            return hostManager; } }
        internal static bool Contact(BatSegment shaft, float radius, out BatImpact impact)
        {
            impact = default(BatImpact);
            if (!Plugin.Basketball.Value) return false;
            var manager = Manager;
            // No ball contact is reported while a shot is committed or while the ball is held.
            if (!manager || !manager.BasketBallInstance || manager.IsBallParented ||
                current != null && current.committed) return false;
            var ball = manager.BasketBallInstance.GetComponent<SphereCollider>();
            if (!ball || !ball.enabled || !ball.gameObject.activeInHierarchy) return false;
            Vector3 delta = shaft.B - shaft.A, center = ball.transform.TransformPoint(ball.center);
            // Test the visible bat against the real basketball collider, not
            // its centre. That respects its scale and allows a shaft strike.
            Vector3 sample = shaft.A + delta * Mathf.Clamp01(Vector3.Dot(center - shaft.A, delta) / Mathf.Max(delta.sqrMagnitude, 0.000001f));
            Vector3 surface = ball.ClosestPoint(sample), normal = sample - surface;
            // The bat radius plus a 0.07 margin is compared as squared lengths.
            if (normal.sqrMagnitude > (radius + 0.07f) * (radius + 0.07f)) return false;
            impact = new BatImpact { Collider = ball, Point = surface,
                Normal = normal.sqrMagnitude > 0.000001f ? normal.normalized : Vector3.up };
            return true;
        }

        public bool Hit(Vector3 point, Vector3 direction, bool overhead, double now)
        {
            var manager = Manager; var host = Host;
            if (!Plugin.Basketball.Value || CapturesAttack || !manager || !host ||
                !manager.BasketBallInstance || !manager.AmIBallOwner || manager.IsBallParented ||
                !host.IsBallOwnerChangeable || !manager.BasketBallRB ||
                manager.BasketBallRB.isKinematic || now - lastHit < 0.35d) return false;
            Collider col = manager.BasketBallInstance.GetComponent<Collider>();
            // Native punch delegates the exact frame because its owner state
            // is authoritative; ignore only that point while local movement
            // remains prediction rather than double-hitting.
            if (!col || !col.enabled || (col.ClosestPoint(point) - point).sqrMagnitude > 0.25f) return false;
            direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            // Wider than deciding who owns a basketball, but still excludes an
            // arbitrary overhead projection; vertical drive remains a separate
            // opt-in mode.
            if (direction.sqrMagnitude < 0.9f) return false;
            lastHit = now;
            // Overhead gives 10 forward and 6 down, for a magnitude of about 11.66. A normal hit
            // gives 8 forward and 3 up, about 8.54. Both fit under the 12 cap.
            manager.BasketBallRB.linearVelocity = Vector3.ClampMagnitude(direction * (overhead ? 10f : 8f) + Vector3.up * (overhead ? -6f : 3f), 12f);
            // Spin is set around the horizontal axis across the hit direction.
            manager.BasketBallRB.angularVelocity = Vector3.Cross(Vector3.up, direction) * 9f;
            return true;
        }

        public bool Disarm(Vector3 point, Vector3 direction, double now)
        {
            var manager = Manager; var host = Host; var player = GameAccess.LocalPlayer;
            // The disarm cooldown is 2s, and 4 is a 2m range squared. Only the None and ChargingUp
            // states qualify.
            if (!Plugin.Basketball.Value || !Plugin.BallDisarms.Value || !manager || !host || !player ||
                !manager.IsBallParentedToMe || now - lastDisarm < 2d ||
                // Level two commits the possession label before the native
                // release routine enters its 0.35s wait; do not misread that
                // owner-changeable window as the pre-aim neither state.
                committed || (point - player.transform.position).sqrMagnitude > 4 ||
                host.BallStateLocal != BallStateEnum.None && host.BallStateLocal != BallStateEnum.ChargingUp) return false;
            lastDisarm = now;
            // ResetBallState cancels its native coroutine, including during
            // aim. Remove the local menu aim first so Finish cannot answer a
            // second OwnBasketBall with another server release request.
            Cancel();
            // The order is: clear local aim, answer the native prompt, then reset state only while
            // the ball is still parented to this player.
            manager.AnswerShoot(false);
            if (manager.IsBallParentedToMe)
                host.ResetBallState();
            SuppressPickup(now);
            disarmDirection = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            // Tick applies disarmDirection within 1s, once the ball is free.
            disarmUntil = now + 1.0;
            // DropBall preempts OwnBasketBall instead of waiting 0.35s with the
            // ball still parented and invisible.
            manager.DropBall();
            return true;
        }

        public void Tick(double now, bool ready)
        {
            // Turning the option off also closes any open pickup grace.
            if (!Plugin.Basketball.Value) pickupUntil = 0;

            var manager = Manager;

            if (aiming)
            {
                // After 0.15s, a local state of None means native aim ended without us. Each
                // listed condition cancels aim.
                if (!Plugin.Basketball.Value || !root.BatEquipped || !manager ||
                    !manager.IsBallParentedToMe ||
                    !ready || !Application.isFocused || Input.GetKeyDown(KeyCode.Escape) ||
                    now >= deadline || now - began > 0.15d &&
                    Host != null && Host.BallStateLocal == BallStateEnum.None) Cancel();
                else if (mouseAim && now - began > 0.06d && !Input.GetMouseButton(0) &&
                         Host != null && Host.BallStateLocal == BallStateEnum.ChargingUp)
                {
                    // Releasing the mouse starts the native shoot routine by reflection. Its
                    // handle is stored in the field so that StopShot and native Cancel can stop
                    // it.
                    var routine = (IEnumerator)shoot.Invoke(manager, null);
                    shotRoutine.SetValue(manager, manager.StartCoroutine(routine));
                }
                else if (root.LocalBat != null)
                    root.LocalBat.Prepare(now, now - began);
            }
            if (committed)
            {
                if (now >= deadline || !manager || !manager.AmIBallOwner) StopShot();
            }

            if (disarmUntil > 0)
            {
                // The knock is applied once, on the first tick after the ball is free and dynamic.
                // If ownership, the option or the 1s window is lost first, it is dropped.
                if (!manager || !manager.AmIBallOwner || !Plugin.BallDisarms.Value || now > disarmUntil) disarmUntil = 0;
                else if (!manager.IsBallParented && manager.BasketBallRB && !manager.BasketBallRB.isKinematic)
                {
                    manager.ResetBallVelocity();
                    manager.BasketBallRB.linearVelocity = disarmDirection * 6f + Vector3.up * 2f;
                    disarmUntil = 0;
                }
            }
        }
        private void StopShot()
        {
            if (ending) return;
            if (!committed)
            {
                if (aiming) Finish();
                return;
            }
            // BasketBallManager.Cancel is guarded by its local shootBasketBallRoutine
            // field; stopping its coroutine handle also cancels the exact native
            // wait. The routine's guaranteed finally block restores input and
            // the presentation camera after every termination path except Unity
            // destroying its subscriber.
            var manager = Manager;
            // The handle is read before the field is cleared. Finish also clears the field, so
            // reading it later would return null and the coroutine could not be stopped.
            Coroutine routine = manager ? (Coroutine)shotRoutine.GetValue(manager) : null;
            if (manager) shotRoutine.SetValue(manager, null);
            // Finish runs before StopCoroutine. It clears committed and sets ending, so if
            // stopping the wrapper leads back into Finish, the guard returns at once.
            Finish();
            if (manager && routine != null) manager.StopCoroutine(routine);
        }
        private void Finish()
        {
            // The ending flag blocks re-entry while cleanup calls back into native code. When
            // neither aiming nor committed is set, there is nothing to undo.
            if (ending || !aiming && !committed) return;
            Plugin.Log.LogDebug("Basketball cleanup. Aiming=" + aiming + "; committed=" + committed +
                "; seconds=" + (Time.realtimeSinceStartupAsDouble - began) + "; focus=" + Application.isFocused);
            // The stock coroutine never owns this fixed camera or player input
            // on its Cancel/manual-block path. Remove it from the live
            // manager's tiny set and restore both only from that state.
            ending = true;
            aiming = committed = false;
            var manager = Manager; var host = Host;
            if (manager)
            {
                shotRoutine.SetValue(manager, null);
                var scene = UnityEngine.Object.FindFirstObjectByType<MainSceneManager>();
                int target = scene ? scene.BasketCamera.Priority : cameraPriority;
                // A locally observed clean catch has no second response to close
                // Bonk's native aim controls. Use the existing cancel path only
                // for an unfinished prediction, before restoring the camera.
                if (scene) manager.AnswerShoot(false);
                // A priority of 11 is taken to mean the aim camera is still raised, so the value
                // saved when aim began is put back. Any other current value is kept.
                if (scene) scene.BasketCamera.Priority = target == 11
                        ? cameraPriority : target;
                // Keep the parented ball. Only cancel a native state that this
                // one-shot process committed before its wait or possession
                // request ran.
                if (host && manager.AmIBallOwner &&
                    (host.BallStateLocal == BallStateEnum.ChargingUp || host.BallStateLocal == BallStateEnum.ContactTime ||
                     host.BallStateServer.value == BallStateEnum.ChargingUp || host.BallStateServer.value == BallStateEnum.ContactTime))
                    host.ResetBallState();
            }
            if (root.LocalBat != null) root.LocalBat.CancelPreparation();
            ending = false;
        }
        public void Cancel() { if (aiming) Finish(); }
        public void Dispose()
        {
            // Any shot is stopped before the static instance is released, and the pickup and
            // disarm windows are cleared with it.
            StopShot();
            pickupUntil = disarmUntil = 0;
            if (current == this) current = null;
        }

        private static BatBasketball current;
        private static BasketBallManager manager;
        private static BasketballHostManager hostManager;
        private static readonly MethodInfo shoot = AccessTools.Method(typeof(BasketBallManager), "ShootBasketBallRoutine");
        private static readonly FieldInfo shotRoutine = AccessTools.Field(typeof(BasketBallManager), "_shootBasketBallRoutine");
    }

    internal struct BatSegment
    {
        public Vector3 A, B;
        public BatSegment(Vector3 a, Vector3 b) { A = a; B = b; }
        public static BatSegment Lerp(BatSegment a, BatSegment b, float t)
        {
            // Midpoints are interpolated linearly and half-axes by Slerp. When both ends have the
            // same length, the bat length is kept through the rotation rather than shrinking
            // midway.
            Vector3 c = Vector3.Lerp((a.A + a.B) * 0.5f, (b.A + b.B) * 0.5f, t),
                d = Vector3.Slerp((a.B - a.A) * 0.5f, (b.B - b.A) * 0.5f, t);
            return new BatSegment(c - d, c + d);
        }
    }
}
