/*
 * Builds a hidden bind-pose copy of a character's skeleton and turns it into a humanoid Avatar. It
 * then drives that copy with each muscle sample in assets.Muscles and records the spine, chest and
 * upper chest local rotations for every sample, plus a mirrored set. Along the way it keeps which
 * original bones map to humanoid bones, the two hands and their HandPose fitters, the shoulder
 * rest rotations and the bind height. The temporary rig and avatar are destroyed in finally
 * blocks, so only arrays and references to the original transforms outlive the constructor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BonkTogether;

internal sealed class GenericPoseRig
{
	public const int ReadyFrame = 0;

	/// <summary>
	/// Original transforms of every humanoid-mapped bone except hips, legs, feet, toes, neck, head,
	/// eyes and jaw.
	/// </summary>
	public readonly Transform[] Bones;

	/// <summary>
	/// Original Spine, Chest and UpperChest transforms in skeleton order; index i is track i in
	/// Frames and LeftFrames.
	/// </summary>
	public readonly Transform[] TorsoBones;

	/// <summary>
	/// Frames[sample][track] is the bind copy's torso local rotation after that sample's muscles
	/// were applied.
	/// </summary>
	public readonly Quaternion[][] Frames;

	/// <summary>
	/// Same tracks with y and z negated, which mirrors each rotation across the bone's local YZ
	/// plane.
	/// </summary>
	public readonly Quaternion[][] LeftFrames;

	public readonly Transform RightHand;

	public readonly Transform LeftHand;

	public readonly HandPose RightPose;

	public readonly HandPose LeftPose;

	public readonly Quaternion RightShoulderRest;

	public readonly Quaternion LeftShoulderRest;

	/// <summary>
	/// Vertical span of the humanoid bones' bind positions in animator-root space, times the
	/// absolute Y of the animator's world scale.
	/// </summary>
	public readonly float Height;

	public readonly Dictionary<HumanBodyBones, Transform> Mapped = new Dictionary<HumanBodyBones, Transform>();

	public GenericPoseRig(Animator animator, Assets assets)
	{
		SkinnedMeshRenderer[] renderers = animator.GetComponentsInChildren<SkinnedMeshRenderer>(includeInactive: true);
		SkinnedMeshRenderer skin = null;
		// Keeps the renderer with the most bones; on a tie the earlier one stays.
		foreach (SkinnedMeshRenderer candidate in renderers)
		{
			if (!skin || candidate.bones.Length > skin.bones.Length)
			{
				skin = candidate;
			}
		}
		if (!skin || skin.bones.Length < 15)
		{
			throw new InvalidOperationException("No skinned character skeleton found under " + animator.name);
		}
		Transform hips = null;
		Transform[] skinBones = skin.bones;
		foreach (Transform skinBone in skinBones)
		{
			if (skinBone)
			{
				string name = skinBone.name;
				// Compares the text after the last colon, so "rig:Hips" matches; with no colon
				// LastIndexOf gives -1 and the whole name is compared.
				if (name.Substring(name.LastIndexOf(':') + 1) == "Hips")
				{
					hips = skinBone;
					break;
				}
			}
		}
		if (!hips)
		{
			throw new InvalidOperationException("Character skin has no Mixamo Hips bone");
		}
		// Hips and all its descendants in hierarchy order, so each parent comes before its
		// children, which the parent-copy lookups below rely on.
		Transform[] skeleton = hips.GetComponentsInChildren<Transform>(includeInactive: true);
		Dictionary<Transform, Matrix4x4> bindMatrices = new Dictionary<Transform, Matrix4x4>();
		Matrix4x4 toRoot = animator.transform.worldToLocalMatrix;
		for (int i = 0; i < renderers.Length; i++)
		{
			SkinnedMeshRenderer renderer = renderers[i];
			Matrix4x4[] bindposes = (renderer.sharedMesh ? renderer.sharedMesh.bindposes : new Matrix4x4[0]);
			Transform[] rendererBones = renderer.bones;
			for (int k = 0; k < Math.Min(bindposes.Length, rendererBones.Length); k++)
			{
				if (rendererBones[k] && rendererBones[k].IsChildOf(hips) && !bindMatrices.ContainsKey(rendererBones[k]))
				{
					// Bind pose in animator-root space: the inverse bindpose takes bone space to
					// mesh space, then the renderer's matrix takes it to world and toRoot to root.
					// The first renderer listing a bone wins.
					bindMatrices.Add(rendererBones[k], toRoot * renderer.transform.localToWorldMatrix * bindposes[k].inverse);
				}
			}
		}
		GameObject bindRig = new GameObject("Bonk Together target bind rig");
		bindRig.hideFlags = HideFlags.HideAndDontSave;
		SkeletonBone rootBone = default(SkeletonBone);
		rootBone.name = bindRig.name;
		rootBone.position = Vector3.zero;
		rootBone.rotation = Quaternion.identity;
		rootBone.scale = Vector3.one;
		List<SkeletonBone> skeletonBones = new List<SkeletonBone> { rootBone };
		List<HumanBone> humanBones = new List<HumanBone>();
		List<Transform> restoredBones = new List<Transform>();
		List<Transform> torsoBones = new List<Transform>();
		List<Transform> bindTorsoBones = new List<Transform>();
		Dictionary<Transform, Transform> bindCopies = new Dictionary<Transform, Transform>();
		Avatar avatar = null;
		try
		{
			foreach (Transform source in skeleton)
			{
				if (!bindMatrices.TryGetValue(source, out var bindMatrix))
				{
					// A bone without a bindpose takes its parent's bind matrix times its current
					// local TRS, or, when the parent has no bind matrix, its current pose in root
					// space.
					bindMatrix = (bindMatrices.TryGetValue(source.parent, out var parentMatrix) ? (parentMatrix * Matrix4x4.TRS(source.localPosition, source.localRotation, source.localScale)) : (toRoot * source.localToWorldMatrix));
					bindMatrices[source] = bindMatrix;
				}
				bool hasParentCopy = bindCopies.TryGetValue(source.parent, out var parentCopy);
				// A copy whose parent was copied gets its matrix relative to that parent; the hips
				// copy hangs off bindRig with its root-space matrix.
				Matrix4x4 local = (hasParentCopy ? (bindMatrices[source.parent].inverse * bindMatrix) : bindMatrix);
				Transform copy = new GameObject(source.name).transform;
				copy.SetParent(hasParentCopy ? parentCopy : bindRig.transform, worldPositionStays: false);
				copy.localPosition = local.GetColumn(3);
				copy.localRotation = local.rotation;
				copy.localScale = local.lossyScale;
				bindCopies.Add(source, copy);
				// Every copy, mapped or not, enters the skeleton list with its bind local TRS,
				// after the identity root entry.
				SkeletonBone skeletonBone = default(SkeletonBone);
				skeletonBone.name = copy.name;
				skeletonBone.position = copy.localPosition;
				skeletonBone.rotation = copy.localRotation;
				skeletonBone.scale = copy.localScale;
				skeletonBones.Add(skeletonBone);
				if (!Assets.TryHumanBone(source.name, out var humanBone))
				{
					continue;
				}
				humanBones.Add(new HumanBone
				{
					boneName = copy.name,
					humanName = HumanTrait.BoneName[(int)humanBone],
					limit = new HumanLimit
					{
						useDefaultValues = true
					}
				});
				Mapped[humanBone] = source;
				if (humanBone == HumanBodyBones.RightHand)
				{
					RightHand = source;
				}
				if (humanBone == HumanBodyBones.LeftHand)
				{
					LeftHand = source;
				}
				if (humanBone != HumanBodyBones.Hips && humanBone != HumanBodyBones.LeftUpperLeg && humanBone != HumanBodyBones.LeftLowerLeg && humanBone != HumanBodyBones.LeftFoot && humanBone != HumanBodyBones.LeftToes && humanBone != HumanBodyBones.RightUpperLeg && humanBone != HumanBodyBones.RightLowerLeg && humanBone != HumanBodyBones.RightFoot && humanBone != HumanBodyBones.RightToes && humanBone != HumanBodyBones.Head && humanBone != HumanBodyBones.Neck && humanBone != HumanBodyBones.LeftEye && humanBone != HumanBodyBones.RightEye && humanBone != HumanBodyBones.Jaw)
				{
					restoredBones.Add(source);
				}
				// Source and copy lists grow together, so torsoBones[i] and bindTorsoBones[i] are
				// the same bone.
				if (humanBone == HumanBodyBones.Spine || humanBone == HumanBodyBones.Chest || humanBone == HumanBodyBones.UpperChest)
				{
					torsoBones.Add(source);
					bindTorsoBones.Add(copy);
				}
			}
			if (!RightHand || !LeftHand)
			{
				throw new InvalidOperationException("Target rig has no mapped hands");
			}
			float lowest = float.MaxValue;
			float highest = float.MinValue;
			foreach (Transform source in skeleton)
			{
				if (Assets.TryHumanBone(source.name, out _))
				{
					float y = bindMatrices[source].GetColumn(3).y;
					lowest = Mathf.Min(lowest, y);
					highest = Mathf.Max(highest, y);
				}
			}
			Height = (highest - lowest) * Mathf.Abs(animator.transform.lossyScale.y);
			// Example: humanoid bones spanning y 0 to 1.7 at scale 1 give a height of 1.7, which
			// passes.
			if (Height < 0.1f || Height > 5f)
			{
				throw new InvalidOperationException($"Unexpected character bind height: {Height}");
			}
			avatar = AvatarBuilder.BuildHumanAvatar(bindRig, new HumanDescription
			{
				human = humanBones.ToArray(),
				skeleton = skeletonBones.ToArray(),
				upperArmTwist = 0.5f,
				lowerArmTwist = 0.5f,
				upperLegTwist = 0.5f,
				lowerLegTwist = 0.5f,
				armStretch = 0.05f,
				legStretch = 0.05f
			});
			if (!avatar || !avatar.isValid || !avatar.isHuman)
			{
				throw new InvalidOperationException("The game's bind skeleton could not be retargeted");
			}
			Animator bindAnimator = bindRig.AddComponent<Animator>();
			bindAnimator.avatar = avatar;
			bindAnimator.enabled = false;
			HumanPoseHandler poseHandler = new HumanPoseHandler(avatar, bindRig.transform);
			try
			{
				// Reading the current pose first fills in body position and rotation, so each
				// frame below only swaps in new muscle values.
				HumanPose pose = default(HumanPose);
				poseHandler.GetHumanPose(ref pose);
				Bones = restoredBones.ToArray();
				TorsoBones = torsoBones.ToArray();
				// One frame per sample, so assets.Muscles must hold at least assets.Samples
				// entries.
				Frames = new Quaternion[assets.Samples][];
				LeftFrames = new Quaternion[assets.Samples][];
				// Built while the bind copies still exist, because HandPose reads their rest
				// rotations and positions.
				RightPose = new HandPose(Mapped, bindCopies, left: false);
				LeftPose = new HandPose(Mapped, bindCopies, left: true);
				// Both shoulders must be mapped, otherwise the dictionary lookup throws.
				RightShoulderRest = bindCopies[Mapped[HumanBodyBones.RightShoulder]].localRotation;
				LeftShoulderRest = bindCopies[Mapped[HumanBodyBones.LeftShoulder]].localRotation;
				for (int frame = 0; frame < Frames.Length; frame++)
				{
					pose.muscles = assets.Muscles[frame];
					// SetHumanPose writes the sample onto the copy's transforms, and the torso
					// copies' local rotations are then read back.
					poseHandler.SetHumanPose(ref pose);
					Frames[frame] = new Quaternion[TorsoBones.Length];
					for (int track = 0; track < TorsoBones.Length; track++)
					{
						Frames[frame][track] = bindTorsoBones[track].localRotation;
					}
					LeftFrames[frame] = new Quaternion[TorsoBones.Length];
					for (int track = 0; track < TorsoBones.Length; track++)
					{
						Quaternion rotation = Frames[frame][track];
						LeftFrames[frame][track] = new Quaternion(rotation.x, 0f - rotation.y, 0f - rotation.z, rotation.w);
					}
				}
				Plugin.Log.LogInfo($"Generic target retargeted: {humanBones.Count} humanoid mappings; {TorsoBones.Length} additive torso tracks; {Bones.Length} restored bones; original Animator untouched.");
			}
			finally
			{
				poseHandler.Dispose();
			}
		}
		finally
		{
			// Runs on success and on failure alike, so no temporary rig or avatar is left behind.
			Object.Destroy(bindRig);
			if (avatar)
			{
				Object.Destroy(avatar);
			}
		}
	}
}
