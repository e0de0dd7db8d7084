using UnityEngine;

namespace BonkTogether;

// One two-bone Bonk arm. Each palm is driven by an arm that remains
// anatomically rooted in that side's body, not by a two-handed IK solve.
internal sealed class TwoHandGrip
{
    private readonly Transform upper, lower, hand;
    private readonly HandPose pose;
    private Vector3 previousBend, previousWorldBend;
    public float ArmClearance { get; private set; }
    public Vector3 Palm => pose.Center;
    public TwoHandGrip(GenericPoseRig rig, bool left)
    {
        upper = rig.Mapped[left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm];
        lower = rig.Mapped[left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm];
        hand = left ? rig.LeftHand : rig.RightHand;
        pose = left ? rig.LeftPose : rig.RightPose;
    }
    // Select the elbow bend by sampling rotations about the shoulder-to-target
    // axis. The cost weighs body clearance, elbow posture and the previous bend.
    public void Solve(Vector3 target, Quaternion wrist, Vector3 pole, BodyEnvelope body, float radius)
    {
        // The palm sits at an offset from the wrist bone, so the wrist is aimed at target minus
        // that offset.
        Vector3 wristTarget = target - pose.Offset(wrist);
        Vector3 shoulder = upper.position;
        Vector3 elbow = lower.position;
        Vector3 currentHand = hand.position;
        float upperLength = Vector3.Distance(shoulder, elbow);
        float lowerLength = Vector3.Distance(elbow, currentHand);
        Vector3 toTarget = wristTarget - shoulder;
        // Clamped strictly inside the reachable band so the law-of-cosines terms below never
        // divide by zero or take the root of a negative.
        float distance = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upperLength - lowerLength) + .0001f, upperLength + lowerLength - .0001f);
        Vector3 axis = toTarget.sqrMagnitude > .000001f ? toTarget.normalized : (currentHand - shoulder).normalized;
        Vector3 preferred = Vector3.ProjectOnPlane(pole - shoulder, axis);
        if (preferred.sqrMagnitude < .000001f) preferred = Vector3.ProjectOnPlane(upper.forward, axis);
        if (preferred.sqrMagnitude < .000001f) preferred = Vector3.Cross(axis, Vector3.up);
        // The elbow's projection along the axis, a length. For example,
        // upper 0.3, lower 0.3 and distance 0.4 give 0.2.
        float elbowAlong = (upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2 * distance);
        preferred.Normalize();
        // Radius of the circle the elbow can lie on. With the example above it is sqrt(0.09 −
        // 0.04) ≈ 0.22.
        float circleRadius = Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - elbowAlong * elbowAlong));
        Vector3 bestElbow = shoulder + axis * elbowAlong;
        Vector3 best = bestElbow + preferred * circleRadius;
        float bestCost = Cost(body.ArmClearance(shoulder, best, radius, .35f), preferred, preferred, best - shoulder);
        Vector3 bestBend = preferred;
        // 36 coarse samples 10° apart, then refinement at 5°, 2.5° and 1.25° around the winner.
        for (int degrees = -180; degrees < 180; degrees += 10)
        {
            Vector3 bend = Quaternion.AngleAxis(degrees, axis) * preferred;
            // Offset from the shoulder. Cost needs the offset, while ArmClearance needs the world
            // point.
            Vector3 candidateElbow = axis * elbowAlong + bend * circleRadius;
            Vector3 candidatePoint = shoulder + candidateElbow;
            float cost = Cost(body.ArmClearance(shoulder, candidatePoint, radius, .35f), bend, preferred, candidateElbow);
            if (cost < bestCost) { bestCost = cost; bestBend = bend; }
        }
        // Sample finer around the winner.
        for (float step = 5; step >= 1.25f; step *= .5f)
        {
            Vector3 center = bestBend;
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 bend = Quaternion.AngleAxis(step * sign, axis) * center;
                Vector3 candidateElbow = axis * elbowAlong + bend * circleRadius;
                Vector3 candidatePoint = shoulder + candidateElbow;
                float cost = Cost(body.ArmClearance(shoulder, candidatePoint, radius, .35f), bend, preferred, candidateElbow);
                if (cost < bestCost) { bestCost = cost; bestBend = bend; }
            }
        }
        // Ease from the previous bend toward the winner when that path stays
        // clear of the body.
        if (relaxed < .99f && previousBend.sqrMagnitude > .5f)
        {
            Vector3 prior = Vector3.ProjectOnPlane(upper.parent.TransformDirection(previousBend), axis).normalized;
            if (prior.sqrMagnitude > .5f)
            {
                // Rate 28 per second. At 1/60 s the blend takes about 37 % of the way to the
                // winner each frame.
                Vector3 candidate = Vector3.Slerp(prior, bestBend, 1 - Mathf.Exp(-28 * delta)).normalized;
                if (body.ArmClearance(shoulder, shoulder + axis * elbowAlong + candidate * circleRadius, radius, .35f) >= .004f - .003f * relaxed)
                    bestBend = candidate;
            }
        }
        // Stored in the shoulder parent's space so the history follows body rotation.
        previousBend = upper.parent.InverseTransformDirection(bestBend);
        previousWorldBend = bestBend;
        Vector3 solvedElbow = shoulder + axis * elbowAlong + bestBend * circleRadius;
        ArmClearance = body.ArmClearance(shoulder, solvedElbow, radius, .35f);
        // Rotates the upper arm onto the solved elbow, then the forearm onto the target. The
        // forearm uses positions read after the upper-arm change.
        upper.rotation = Quaternion.FromToRotation(elbow - shoulder, solvedElbow - shoulder) * upper.rotation;
        lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, wristTarget - lower.position) * lower.rotation;
        hand.rotation = wrist;
    }
    private Vector3 shoulder;
    private float upperLength, lowerLength, relaxed;
    private float delta = 1 / 60f;
    // Cache the fixed two link lengths once per update. The expensive body and
    // hand searches evaluate this cost hundreds of times, so leaving Unity's
    // Distance/magnitude property getters there needlessly dominates their loops.
    public void Prepare(Vector3 up, float relaxation, float seconds = 1 / 60f)
    {
        shoulder = upper.position;
        upperLength = Vector3.Distance(shoulder, lower.position);
        lowerLength = Vector3.Distance(lower.position, hand.position);
        down = -up;
        relaxed = relaxation;
        delta = seconds;
        pose.RefreshScale();
    }
    private float Cost(float clearance, Vector3 bend, Vector3 preferred, Vector3 elbowOffset)
    {
        // Clearance deficiency is added in metres, while posture is a mild
        // radian preference. Collision therefore outweighs any style penalty,
        // and ordinary rotation still cannot chatter between mirrored angles.
        float barrier = .004f - .003f * relaxed - clearance;
        return (barrier > 0 ? 100 + barrier * 1000 : 0) + ElbowStyleCost(elbowOffset) +
            .001f * (1 - Vector3.Dot(bend, preferred)) +
            (previousBend.sqrMagnitude > .5f
                ? relaxed >= .99f
                    ? .0005f * (1 - Vector3.Dot(bend, previousWorldBend))
                    : .004f * (1 - Vector3.Dot(bend, upper.parent.TransformDirection(previousBend)))
                : 0);
    }
    private Vector3 down;
    private float RaisedElbow(Vector3 offset)
    {
        // Measure the bend beyond the forearm instead of against the whole
        // vector: bending the elbow down-forward must not be penalized by the
        // forearm's own projection toward shoulder level.
        return Mathf.Max(0, upperLength * .5f - Vector3.Dot(offset, down)) * relaxed;
    }
    // Beyond a little entry lift, elbow height is the difference between a
    // grabbed desk holding plausible arms and a handstand-like shoulder press.
    private float ElbowStyleCost(Vector3 offset)
    {
        // The elbow is expected to sit at least a fifth of the upper arm below the shoulder. The
        // penalty scales with relaxation, so a tense arm ignores elbow height.
        return Mathf.Max(0, upperLength * .2f - Vector3.Dot(offset, down)) * relaxed * 200 + RaisedElbow(offset) * 2;
    }
    // Clamp the palm target to the arm's reach from the cached shoulder.
    public Vector3 Reachable(Vector3 target, Quaternion wrist)
    {
        Vector3 pivot = pose.Offset(wrist);
        Vector3 toHand = target - pivot - shoulder;
        // Reach is kept 0.5 mm short of full extension, matching the solver's own clamp.
        float maximum = upperLength + lowerLength - .0005f;
        return shoulder + Vector3.ClampMagnitude(toHand, maximum) + pivot;
    }
    // Evaluate sampled arm bends with the same cost as the real solver. The
    // returned value is the raw clearance of the lowest-cost bend.
    public float AvailableClearance(Vector3 target, Quaternion wrist, BodyEnvelope body, float radius, out float poseCost)
    {
        Vector3 wristTarget = target - pose.Offset(wrist);
        float A = upperLength, C = lowerLength;
        Vector3 axis = (wristTarget - shoulder).normalized;
        float distance = Mathf.Clamp(Vector3.Distance(wristTarget, shoulder), Mathf.Abs(A - C) + .0001f, A + C - .0001f);
        float elbowAlong = (A * A + distance * distance - C * C) / (2 * distance);
        float circleRadius = Mathf.Sqrt(Mathf.Max(0, A * A - elbowAlong * elbowAlong));
        Vector3 preferred = Vector3.ProjectOnPlane(Vector3.up, axis).normalized;
        if (preferred.sqrMagnitude < .1f) preferred = Vector3.ProjectOnPlane(Vector3.forward, axis).normalized;
        float best = float.MaxValue, bestRaw = float.MinValue;
        poseCost = 0;
        // Twelve coarse 30° samples with no history term, so this is cheaper than Solve and does
        // not change its state.
        for (int degrees = 0; degrees < 360; degrees += 30)
        {
            Vector3 elbow = axis * elbowAlong + Quaternion.AngleAxis(degrees, axis) * preferred * circleRadius;
            float raw = body.ArmClearance(shoulder, shoulder + elbow, radius, .35f);
            float style = ElbowStyleCost(elbow);
            float barrier = .004f - .003f * relaxed - raw;
            float cost = (barrier > 0 ? 100 + barrier * 1000 : 0) + style;
            if (cost < best) { best = cost; bestRaw = raw; poseCost = style; }
        }
        return bestRaw;
    }
}
