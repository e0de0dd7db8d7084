/*
 * Fits a humanoid hand around a cylindrical handle. The constructor gathers each finger's three
 * joints and a fingertip and stores their bind-copy rest rotations. It also derives a hand-local
 * palm frame from the bind knuckle positions: across the knuckles, along the middle finger, and a
 * palm normal. Size must run before the grip point is used. Wrist orients the hand to the bat,
 * Offset turns the grip into a world offset, and Fingers resets the fingers and bends them around
 * the handle axis, then steers the thumb.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BonkTogether;

internal sealed class HandPose
{
	private readonly Transform hand;

	private readonly Transform index;

	private readonly Transform little;

	private readonly Vector3 localNormal;

	private readonly Vector3 localLong;

	private readonly Vector3 knuckles;

	private readonly Quaternion localFrame;

	/// <summary>
	/// Per finger: proximal, intermediate, distal, and the distal's first child as tip; fingers in
	/// the order index, middle, ring, little, thumb.
	/// </summary>
	private readonly Transform[][] fingers = new Transform[5][];

	private readonly Quaternion[][] rest = new Quaternion[5][];

	private Vector3 grip;

	private Vector3 scale;

	private float radius;

	private float pad;

	public Vector3 Center => hand.TransformPoint(grip);

	public Vector3 AcrossKnuckles => (index.position - little.position).normalized;

	/// <summary>
	/// Knuckle spread between the index and little proximal joints plus 1.8 finger pads.
	/// </summary>
	public float Width => Vector3.Distance(index.position, little.position) + pad * 1.8f;

	public HandPose(Dictionary<HumanBodyBones, Transform> mapped, Dictionary<Transform, Transform> bind, bool left)
	{
		string prefix = (left ? "Left" : "Right");
		hand = mapped[left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand];
		Transform parent = bind[hand];
		Vector3[] knucklePoints = new Vector3[4];
		string[] fingerNames = new string[5] { "Index", "Middle", "Ring", "Little", "Thumb" };
		string[] jointNames = new string[3] { "Proximal", "Intermediate", "Distal" };
		for (int i = 0; i < fingerNames.Length; i++)
		{
			fingers[i] = new Transform[4];
			rest[i] = new Quaternion[3];
			for (int j = 0; j < 3; j++)
			{
				// Names such as "LeftIndexProximal" are parsed straight into HumanBodyBones
				// members.
				if (!Enum.TryParse<HumanBodyBones>(prefix + fingerNames[i] + jointNames[j], out var bone) || !mapped.ContainsKey(bone))
				{
					throw new InvalidOperationException("Missing finger joint: " + prefix + fingerNames[i] + jointNames[j]);
				}
				fingers[i][j] = mapped[bone];
				rest[i][j] = bind[mapped[bone]].localRotation;
			}
			Transform distal = fingers[i][2];
			if (distal.childCount == 0)
			{
				throw new InvalidOperationException("Missing fingertip under " + distal.name);
			}
			fingers[i][3] = distal.GetChild(0);
			if (i < 4)
			{
				// The thumb is left out; the four knuckles are taken in the local space of the
				// bind copy of the hand.
				knucklePoints[i] = parent.InverseTransformPoint(bind[fingers[i][0]].position);
			}
		}
		index = fingers[0][0];
		little = fingers[3][0];
		Vector3 across = (knucklePoints[0] - knucklePoints[3]).normalized;
		knuckles = (knucklePoints[0] + knucklePoints[1] + knucklePoints[2] + knucklePoints[3]) * 0.25f;
		// Direction from the hand origin to the middle knuckle, with its across-knuckle part
		// removed.
		localLong = Vector3.ProjectOnPlane(knucklePoints[1], across).normalized;
		// The sign is flipped for the right hand, so the two normals mirror each other.
		localNormal = Vector3.Cross(across, localLong).normalized * (left ? 1 : -1);
		localFrame = Quaternion.LookRotation(localNormal, across);
	}

	public void Size(float handleRadius, float fingerPad)
	{
		radius = handleRadius;
		pad = fingerPad;
		RefreshScale();
		// Moves the knuckle centre along the palm normal by radius plus pad, divided by the hand's
		// X scale to turn a world distance into local units.
		grip = knuckles + localNormal * ((radius + pad) / Mathf.Abs(scale.x));
	}

	public Quaternion Wrist(Quaternion batRotation, Vector3 target, Vector3 armRoot)
	{
		Vector3 up = batRotation * Vector3.up;
		// Maps the palm normal onto the bat's negative forward and the knuckle line toward the
		// bat's up.
		Quaternion wrist = Quaternion.LookRotation(-(batRotation * Vector3.forward), up) * Quaternion.Inverse(localFrame);
		Vector3 offset = Vector3.ProjectOnPlane(Offset(wrist), up);
		Vector3 reach = Vector3.ProjectOnPlane(target - armRoot, up);
		// Then turns the hand about the bat's up axis so the sideways grip offset points the same
		// way as the arm's reach; this is skipped when either one is nearly zero.
		if (offset.sqrMagnitude > 1E-06f && reach.sqrMagnitude > 1E-06f)
		{
			wrist = Quaternion.AngleAxis(Vector3.SignedAngle(offset, reach, up), up) * wrist;
		}
		return wrist;
	}

	public void RefreshScale()
	{
		scale = hand.lossyScale;
	}

	public Vector3 Offset(Quaternion wrist)
	{
		return wrist * Vector3.Scale(grip, scale);
	}

	public void Fingers(Vector3 center, Vector3 axis)
	{
		for (int i = 0; i < 5; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				fingers[i][j].localRotation = rest[i][j];
			}
		}
		Vector3 normal = hand.rotation * localNormal;
		Vector3 along = hand.rotation * localLong;
		for (int finger = 0; finger < 4; finger++)
		{
			Transform[] joints = fingers[finger];
			float segment = 0f;
			for (int joint = 0; joint < 3; joint++)
			{
				segment = Mathf.Max(segment, Vector3.Distance(joints[joint].position, joints[joint + 1].position));
			}
			// Radius the joint targets sit at: the hypotenuse of the padded handle radius and half
			// the longest segment; radius 0.02, pad 0.01 and segment 0.04 give about 0.033.
			float wrap = Mathf.Sqrt((radius + pad * 0.6f) * (radius + pad * 0.6f) + segment * segment * 0.25f);
			for (int joint = 0; joint < 3; joint++)
			{
				Vector3 start = joints[joint].position;
				Vector3 end = joints[joint + 1].position;
				Vector3 foot = center + axis * Vector3.Dot(start - center, axis);
				Vector3 outward = start - foot;
				float distance = Mathf.Max(outward.magnitude, 0.0001f);
				float alongAxis = Vector3.Dot(end - start, axis);
				float chord = Mathf.Sqrt(Mathf.Max(0f, (end - start).sqrMagnitude - alongAxis * alongAxis));
				// The law of cosines on the radial distance, the target radius and the segment's
				// chord across the axis gives how far around the handle the child should land.
				float angle = Mathf.Acos(Mathf.Clamp((distance * distance + wrap * wrap - chord * chord) / (2f * distance * wrap), -1f, 1f)) * Mathf.Rad2Deg;
				float side = Vector3.Dot(Vector3.Cross(axis, outward), along) >= 0f ? 1 : -1;
				Vector3 goal = foot + axis * alongAxis + Quaternion.AngleAxis(angle * side, axis) * outward.normalized * wrap;
				// Joints are bent from base to tip, so each later joint starts from its already
				// moved position.
				joints[joint].rotation = Quaternion.FromToRotation(end - start, goal - start) * joints[joint].rotation;
			}
		}
		Transform[] thumb = fingers[4];
		// The target lies one pad past the index knuckle along the axis, back toward the wrist by
		// radius plus half a pad, and slightly out along the palm normal.
		Vector3 thumbTarget = center + axis * (Vector3.Dot(index.position - center, axis) + pad) - along * (radius + pad * 0.5f) + normal * radius * 0.15f;
		// Five passes of tip-to-base steps, each capped at 25 degrees, pull the thumb tip toward
		// the target.
		for (int pass = 0; pass < 5; pass++)
		{
			for (int joint = 2; joint >= 0; joint--)
			{
				Quaternion turn = Quaternion.FromToRotation(thumb[3].position - thumb[joint].position, thumbTarget - thumb[joint].position);
				thumb[joint].rotation = Quaternion.RotateTowards(Quaternion.identity, turn, 25f) * thumb[joint].rotation;
			}
		}
	}
}
