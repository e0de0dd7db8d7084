/*
 * Connects bat hits to world objects and to local player movement. Install patches
 * PlayerMovementController.MovePlayer so that its single CharacterController.Move call goes
 * through Move, which adds umbrella-launch recoil for the controller launched by the static
 * current instance. Describe classifies what an outgoing swing touched into a world action on the
 * message. Hit applies a local or received message to NPCs, coconut stock, umbrella launches or
 * the basketball. WorldTargets resolves colliders to NPCs, residents, palms and umbrellas, and
 * BonkNpcTarget proxies give collider-less NPCs a fixed box for hit tests.
 */
using BonkTogether.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BonkTogether;

internal sealed class WorldInteractions : IDisposable
{
    internal readonly BatBasketball Basketball;
    internal readonly CoconutSync Stocks;
    private readonly CoconutDrops coconuts;
    private readonly NpcBonks npcs;
    private bool dialogueMismatch;
    private CharacterController launched;
    private PlayerMovementController launchMovement;
    private double launchStarted;
    private Vector3 recoil;
    private double launchUntil;
    /// <summary>
    /// The instance the static Move patch reads. It is set first in the constructor and cleared
    /// only by that same instance's Dispose.
    /// </summary>
    private static WorldInteractions current;
    private static Harmony movementPatch;
    internal static int NativeLaunchMoves { get; private set; }

    /// <summary>
    /// Installs at most once. A failed patch is undone before the exception propagates, so a later
    /// retry starts from a clean state.
    /// </summary>
    internal static void Install()
    {
        if (movementPatch != null)
            return;
        movementPatch = new Harmony("example.ontogether.bonktogether.launch");
        try
        {
            movementPatch.Patch(AccessTools.Method(typeof(PlayerMovementController),
                        "MovePlayer"), transpiler: new HarmonyMethod(typeof(WorldInteractions),
                        nameof(Movement)));
        }
        catch
        {
            Uninstall();
            throw;
        }
    }

    internal static void Uninstall()
    {
        movementPatch?.UnpatchSelf();
        movementPatch = null;
    }

    /// <summary>
    /// Replaces each virtual call to CharacterController.Move with a static call to Move, which
    /// takes the controller and motion in the same stack order. The count is checked only after
    /// every instruction has been yielded, so the exception surfaces while Harmony reads the
    /// rewritten body, and Install then rolls back.
    /// </summary>
    private static IEnumerable<CodeInstruction> Movement(IEnumerable<CodeInstruction> instructions)
    {
        var move = AccessTools.Method(typeof(CharacterController), nameof(CharacterController.Move));
        var replacements = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(move))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(WorldInteractions), nameof(Move));
                replacements++;
            }
            yield return instruction;
        }
        if (replacements != 1)
            throw new InvalidOperationException(
                    "Expected one native CharacterController.Move in MovePlayer, found " + replacements);
    }

    /// <summary>
    /// Recoil is a velocity, so it is scaled by deltaTime and added to the game's own motion for
    /// this frame. A sideways collision ends the launch.
    /// </summary>
    private static CollisionFlags Move(CharacterController controller, Vector3 motion)
    {
        var launch = current;
        var impulse = launch != null && launch.launched == controller &&
            launch.LaunchReady(Time.realtimeSinceStartupAsDouble, GameAccess.Ready(GameAccess.LocalPlayer, false));
        if (impulse)
        {
            motion += launch.recoil * Time.deltaTime;
            NativeLaunchMoves++;
        }
        var flags = controller.Move(motion);
        if (impulse && (flags & CollisionFlags.Sides) != 0)
            launch.StopLaunch();
        return flags;
    }

    internal static Vector3 LaunchDirection(Vector3 direction, uint swing)
    {
        // The uint subtraction wraps for remainders 0..2, and the int cast brings the result back
        // to -3..3 degrees; swing 8 gives 1 - 3 = -2. The player is sent opposite to the swing
        // direction.
        var flick = (int)(swing % 7 - 3);
        return Quaternion.AngleAxis(flick, Vector3.up) * -direction.normalized;
    }

    private double lastLaunch = -100;

    public WorldInteractions(BonkRoot root)
    {
        current = this;
        try
        {
            coconuts = new CoconutDrops();
            npcs = new NpcBonks();
            Basketball = new BatBasketball(root);
            Stocks = new CoconutSync(root.Network, coconuts);
            foreach (var npc in Object.FindObjectsByType<NPCTextController>(FindObjectsSortMode.None))
            {
                // Both loops share a cap of 16 targets. An NPC whose parent already has a collider
                // gets no proxy.
                if (WorldTargets.Npcs.Count >= 16)
                    break;
                var parent = npc.transform.parent;
                if (!parent || parent.GetComponentInChildren<Collider>())
                    continue;
                // Layer 2 is Unity's Ignore Raycast layer. Proxy capsules stay disabled, so
                // physics queries never see them, and they are matched through their fixed Bounds
                // instead.
                var target = new GameObject("Bonk Together NPC target") { layer = 2 };
                target.transform.SetParent(parent, false);
                var proxy = target.AddComponent<BonkNpcTarget>();
                proxy.Npc = npc;
                var capsule = target.AddComponent<CapsuleCollider>();
                capsule.enabled = false;
                proxy.Collider = capsule;
                WorldTargets.Npcs.Add(proxy);
            }
            var dialogueTemplate = Object.FindFirstObjectByType<NPCTextController>();
            if (!dialogueTemplate)
                throw new InvalidOperationException("Native NPC speech template is unavailable");
            foreach (var animator in Object.FindObjectsByType<Animator>(FindObjectsSortMode.None))
            {
                // These named models become residents with roles 4 and 5, above the 0..3 range
                // that Describe accepts from tagged NPCs.
                var role = animator.name == "MD_Yogini"
                    ? 4
                    : animator.name == "MD_PumpkinBoy"
                        ? 5 : -1;
                if (role < 0 || WorldTargets.Npcs.Count >= 16)
                    continue;
                var character = new GameObject("Bonk Together resident target") { layer = 2 };
                character.transform.SetParent(animator.transform, false);
                var proxy = character.AddComponent<BonkNpcTarget>();
                WorldTargets.Npcs.Add(proxy);
                var resident = character.AddComponent<BonkResident>();
                proxy.Resident = resident;
                var capsule = character.AddComponent<CapsuleCollider>();
                capsule.enabled = false;
                proxy.Collider = capsule;
                resident.Initialize(role, dialogueTemplate);
            }
        }
        catch
        {
            // Dispose tolerates fields left null when construction failed partway.
            Dispose();
            throw;
        }
    }

    public void Describe(Collider collider, PlayerController actor, ref Message message)
    {
        if (!collider)
            return;
        // A player hit becomes a world action only when the struck player owns the ball.
        if (message.PlayerHit)
        {
            var target = GameAccess.FindPlayer(message.Target);
            if (target && BatBasketball.OwnerIs(target))
                message.World = WorldAction.BallDisarm;
            else
                return;
        }
        var npc = WorldTargets.Npc(collider);
        var resident = WorldTargets.Resident(collider);
        if (npc && NpcBonks.Role(npc) is >= 0 and < 4)
        {
            var role = NpcBonks.Role(npc);
            message.World = WorldAction.Npc;
            message.Detail = (byte)role;
            message.NpcLine = (byte)Math.Max(0, npcs.Choose(role, message.Swing, message.Session));
            message.DialogueHash = npcs.Bank.Hash;
        }
        else if (resident)
        {
            message.World = WorldAction.Npc;
            message.Detail = (byte)resident.Role;
            message.NpcLine = (byte)Math.Max(0, npcs.Choose(resident.Role, message.Swing, message.Session));
            message.DialogueHash = npcs.Bank.Hash;
        }
        else if (Plugin.Basketball.Value && BatBasketball.IsBall(collider))
            message.World = WorldAction.Basketball;
        else if (message.Overhead && WorldTargets.Shade(collider))
            message.World = WorldAction.Umbrella;
        else if (WorldTargets.Palm(collider))
        {
            message.World = WorldAction.Coconut;
            // The key is derived from scene, name and position, so clients compute the same id for
            // the same palm.
            message.ObjectId = WorldTargets.PalmKey(collider);
        }

        if (message.World == WorldAction.None)
            return;
        // Facing is flattened to the horizontal plane before it is sent as DX and DZ.
        var forward = Vector3.ProjectOnPlane(GameAccess.Animator(actor).transform.forward, Vector3.up).normalized;
        message.DX = forward.x;
        message.DZ = forward.z;
    }

    /// <summary>
    /// Coconut, umbrella and ball actions run for both local and received messages. A ball disarm
    /// applies only on the targeted player's client, and only for someone else's message.
    /// </summary>
    public void Hit(Message message, Collider collider, PlayerController actor, bool local, double now)
    {
        var hit = new Vector3(message.X, message.Y, message.Z);
        var direction = new Vector3(message.DX, 0, message.DZ);
        var localPlayer = GameAccess.LocalPlayer;
        // NPC reactions play only within 12 m of the local player; 144 is that distance squared.
        if (message.World == WorldAction.Npc && (!localPlayer ||
                    (hit - localPlayer.transform.position).sqrMagnitude > 144))
            return;
        if (message.World == WorldAction.Npc)
        {
            // A received message may resolve no collider, so the nearest NPC or resident whose
            // role equals Detail is looked up at the hit point.
            if (!collider)
                collider = WorldTargets.Near(hit, c => WorldTargets.IsNpc(c) && (WorldTargets.Npc(c)
                            ? NpcBonks.Role(WorldTargets.Npc(c)) : WorldTargets.Resident(c).Role) == message.Detail);
            var tagged = WorldTargets.Npc(collider);
            // Mismatched banks would index different lines, so the warning is logged once and
            // every such hit is skipped.
            if (message.DialogueHash != npcs.Bank.Hash)
            {
                if (!dialogueMismatch)
                {
                    dialogueMismatch = true;
                    Plugin.Log.LogWarning("NPC dialogue differs from a peer. Their replies are skipped. Share the same dialogue.json to synchronize lines.");
                }
                return;
            }
            if (tagged && NpcBonks.Role(tagged) == message.Detail)
                npcs.Hit(tagged, message.NpcLine, now);
            var resident = WorldTargets.Resident(collider);
            if (resident && resident.Role == message.Detail)
                npcs.Hit(resident, message.NpcLine, now);
            return;
        }

        if (message.World == WorldAction.Coconut)
        {
            Stocks.Hit(message, collider, now);
            return;
        }

        if (message.World == WorldAction.Umbrella && local && Plugin.UmbrellaLaunch.Value && now - lastLaunch > 2 &&
            WorldTargets.Shade(collider) && actor == GameAccess.LocalPlayer && GameAccess.Ready(actor, false))
        {
            var movement = actor.GetComponentInChildren<PlayerMovementController>();
            var controller = actor.GetComponentInChildren<CharacterController>();
            if (movement && controller && controller.enabled)
            {
                var settings = ScriptableSingleton<GameSettings>.I;
                var gravity = Mathf.Max(0.1f, settings.FallAcceleration);
                var bounce = Mathf.Max(1, settings.BounceMovement);
                var fall = Mathf.Max(1, settings.FallSpeed);
                // The ascent takes bounce / g and reaches height bounce² / 2g. The descent is free
                // fall if that height is within the distance needed to reach terminal speed;
                // otherwise it accelerates for fall / g and covers the rest at terminal speed.
                // With g 10, bounce 10 and fall 20: rise 5, terminal 20, flight 1 + 1 = 2 s.
                var rise = bounce * bounce / (2 * gravity);
                var terminal = fall * fall / (2 * gravity);
                var flight = bounce / gravity + (rise <= terminal
                    ? Mathf.Sqrt(2 * rise / gravity) : fall / gravity + (rise - terminal) / fall);
                lastLaunch = launchStarted = now;
                launched = controller;
                launchMovement = movement;
                // The launch may last the flight time plus 3 s, kept within 3..25 s. Its speed
                // spreads LaunchDistance over the flight, so a distance of 10 over 2 s gives 5,
                // clamped to 2..80.
                launchUntil = now + Mathf.Clamp(flight + 3, 3, 25);
                recoil = LaunchDirection(direction, message.Swing) *
                    Mathf.Clamp(Plugin.LaunchDistance.Value / Mathf.Max(1, flight), 2, 80);
                AccessTools.Field(typeof(PlayerMovementController), "_isBounceMove").SetValue(movement, true);
                var animator = collider.GetComponentInParent<PurrNet.NetworkAnimator>();
                if (animator)
                {
                    movement.PlayUmbrellaAnim(animator);
                    return;
                }
            }
        }
        else if (message.World == WorldAction.Basketball)
            Basketball.Hit(hit, direction, message.Overhead, now);
        else if (message.World == WorldAction.BallDisarm && !local && localPlayer &&
                message.Target == GameAccess.PlayerId(localPlayer))
            Basketball.Disarm(hit, direction, now);
    }

    /// <summary>
    /// LaunchReady also runs here, so a launch times out even on frames where MovePlayer makes no
    /// Move call.
    /// </summary>
    public void Tick(double now, bool ready)
    {
        Stocks.Tick(now);
        coconuts.Tick(now);
        npcs.Tick(now);
        Basketball.Tick(now, ready);
        foreach (var target in WorldTargets.Npcs)
        {
            if (target && target.Resident)
                target.Resident.Tick(now);
        }
        LaunchReady(now, ready);
    }

    private void StopLaunch()
    {
        launched = null;
        launchMovement = null;
        recoil = Vector3.zero;
    }

    /// <summary>
    /// Ends the launch when input is not ready, the option is off, time is up, or the controller is
    /// gone or disabled. The landing check waits 0.2 s so that the still-grounded take-off does not
    /// end the launch at once.
    /// </summary>
    private bool LaunchReady(double now, bool ready)
    {
        if (!ready || !Plugin.UmbrellaLaunch.Value || now >= launchUntil || !launched ||
            !launched.enabled || now - launchStarted > 0.2 && launchMovement &&
            launchMovement.SpeedY <= 0 && launched.isGrounded)
        {
            StopLaunch();
            return false;
        }
        return true;
    }

    public void CancelInput() => Basketball.Cancel();

    public void Dispose()
    {
        launched = null;
        if (ReferenceEquals(current, this))
            current = null;
        Stocks?.Dispose();
        coconuts?.Dispose();
        npcs?.Dispose();
        Basketball?.Dispose();
        foreach (var target in WorldTargets.Npcs)
        {
            if (!target)
                continue;
            // Each target is deactivated first because Destroy takes effect only at the end of the
            // frame.
            target.gameObject.SetActive(false);
            Object.Destroy(target.gameObject);
        }
        WorldTargets.Npcs.Clear();
    }
}

internal static class WorldTargets
{
    private static readonly Collider[] nearby = new Collider[32];
    internal static readonly List<BonkNpcTarget> Npcs = [];

    /// <summary>
    /// Checks the proxy first, then walks up to a resident model by name and searches its children,
    /// inactive ones included.
    /// </summary>
    internal static BonkResident Resident(Collider collider)
    {
        if (!collider)
            return null;
        var target = collider.GetComponent<BonkNpcTarget>();
        if (target && target.Resident)
            return target.Resident;
        for (var transform = collider.transform; transform; transform = transform.parent)
        {
            if (transform.name is not ("MD_Yogini" or "MD_PumpkinBoy"))
                continue;
            return transform.GetComponentInChildren<BonkResident>(true);
        }
        return null;
    }

    internal static bool IsNpc(Collider collider) => Npc(collider) || Resident(collider);

    /// <summary>
    /// Tries the proxy, then the collider's parents and children. As a last step it checks only the
    /// parent and grandparent, below the root, for the NPC tag.
    /// </summary>
    public static NPCTextController Npc(Collider collider)
    {
        if (!collider)
            return null;
        var proxy = collider.GetComponent<BonkNpcTarget>();
        if (proxy)
            return proxy.Npc;
        var npc = collider.GetComponentInParent<NPCTextController>();
        if (!npc)
            npc = collider.GetComponentInChildren<NPCTextController>(true);
        for (var transform = collider.transform.parent; !npc && transform && transform != collider.transform.root;
             transform = transform.parent)
        {
            if (transform.CompareTag("NPC"))
            {
                npc = transform.GetComponentInChildren<NPCTextController>(true);
                break;
            }
            if (transform == collider.transform.parent.parent)
                break;
        }
        return npc;
    }

    public static bool Palm(Collider collider) => collider && collider.name.ToLowerInvariant().Contains("palm");

    /// <summary>
    /// Hashes scene, name and position in whole centimetres with an FNV-1a style loop over each
    /// UTF-16 character. Id 0 marks a non-palm and is rejected by the stock, so a zero hash becomes
    /// 1.
    /// </summary>
    public static ulong PalmKey(Collider collider)
    {
        if (!Palm(collider))
            return 0;
        var position = collider.transform.position;
        var source = collider.gameObject.scene.name + "|" + collider.name + "|" +
            Mathf.RoundToInt(position.x * 100).ToString(CultureInfo.InvariantCulture) + "|" +
            Mathf.RoundToInt(position.y * 100).ToString(CultureInfo.InvariantCulture) + "|" +
            Mathf.RoundToInt(position.z * 100).ToString(CultureInfo.InvariantCulture);
        var id = 14695981039346656037UL;
        foreach (var character in source)
        {
            id ^= character;
            id *= 1099511628211UL;
        }
        return id == 0 ? 1 : id;
    }

    public static bool Shade(Collider collider)
    {
        if (!collider)
            return false;
        for (var transform = collider.transform; transform; transform = transform.parent)
            if (transform.CompareTag("Umbrella"))
                return true;
        return false;
    }

    public static bool HittableTrigger(Collider collider) => IsNpc(collider) || Shade(collider);

    public static Collider Near(Vector3 point, Func<Collider, bool> match)
    {
        var found = Physics.OverlapSphereNonAlloc(point, 0.18f, nearby, ~0,
                QueryTriggerInteraction.Collide);
        // A query that fills all 32 buffer slots may have missed colliders and is treated as
        // having no result.
        if (found == nearby.Length)
            return null;
        Collider target = null;
        var best = float.MaxValue;
        for (var i = 0; i < found; i++)
        {
            if (!match(nearby[i]))
                continue;
            var distance = (nearby[i].bounds.ClosestPoint(point) - point).sqrMagnitude;
            if (distance >= best)
                continue;
            best = distance;
            target = nearby[i];
        }
        // When no live collider matches, proxy boxes within 0.18 m are tried, because their
        // disabled capsules never appear in overlap results.
        if (!target)
        {
            foreach (var npc in Npcs)
            {
                if (npc && npc.Available && npc.Bounds.SqrDistance(point) < 0.18f * 0.18f && match(npc.Collider))
                    return npc.Collider;
            }
        }
        return target;
    }

    /// <summary>
    /// Bounds.Expand grows the size, so radius * 2 pads each side by radius. A proxy counts when
    /// the shaft starts inside the padded box or the shaft's ray hits it within the shaft length;
    /// the proxy whose unpadded box is nearest the shaft midpoint wins.
    /// </summary>
    public static bool VirtualContact(BatSegment shaft, float radius, out BatImpact impact)
    {
        impact = default;
        var best = float.MaxValue;
        foreach (var npc in Npcs)
        {
            if (!npc || !npc.Available)
                continue;
            var bounds = npc.Bounds;
            bounds.Expand(radius * 2);
            var ray = new Ray(shaft.A, (shaft.B - shaft.A).normalized);
            if (!bounds.Contains(shaft.A) && !(bounds.IntersectRay(ray, out var distance) &&
                !(distance > Vector3.Distance(shaft.A, shaft.B))))
                continue;
            var point = (shaft.A + shaft.B) * 0.5f;
            var closest = npc.Bounds.ClosestPoint(point);
            var sqr = (closest - point).sqrMagnitude;
            if (sqr >= best)
                continue;
            var normal = (point - npc.Bounds.center).normalized;
            // A midpoint at the box centre gives a zero vector, so forward is used as the normal
            // instead.
            if (normal.sqrMagnitude < 0.5f)
                normal = Vector3.forward;
            best = sqr;
            impact = new BatImpact { Collider = npc.Collider, Point = closest, Normal = normal };
        }
        // Unity's bool conversion makes this true only when some proxy produced an impact.
        return impact.Collider;
    }
}

internal sealed class BonkNpcTarget : MonoBehaviour
{
    public NPCTextController Npc;
    public BonkResident Resident;
    public Collider Collider;
    public bool Available => Npc && Npc.gameObject.activeInHierarchy ||
        Resident && Resident.gameObject.activeInHierarchy;
    /// <summary>
    /// The box is 0.65 m wide and 1.3 m tall with its centre 0.65 m up, so it spans from the
    /// transform's position to 1.3 m above it.
    /// </summary>
    public Bounds Bounds => new(transform.position + Vector3.up * 0.65f, new Vector3(0.65f, 1.3f, 0.65f));
}
