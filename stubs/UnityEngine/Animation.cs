// Stand-in for UnityEngine's humanoid animation: Animator and Avatar hold state. AvatarBuilder checks
// the description names the bones a humanoid needs; HumanPoseHandler is plain (the engine's retargeting
// is not rebuilt): its muscles carry only the spine, chest and upper chest rotations, each as
// front-back, left-right and twist over 40 degrees.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum HumanBodyBones
	{
		Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
		LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
		LeftToes, RightToes, LeftEye, RightEye, Jaw,
		LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
		LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
		LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
		RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
		RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
		RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
		UpperChest, LastBone
	}

	public static class HumanTrait
	{
		public const int MuscleCount = 95;
		public static readonly string[] BoneName = Enum.GetNames(typeof(HumanBodyBones)).Take((int)HumanBodyBones.LastBone).ToArray();
	}

	public struct HumanLimit { public bool useDefaultValues; }
	public struct HumanBone { public string boneName, humanName; public HumanLimit limit; }
	public struct SkeletonBone { public string name; public Vector3 position; public Quaternion rotation; public Vector3 scale; }
	public struct HumanDescription
	{
		public HumanBone[] human;
		public SkeletonBone[] skeleton;
		public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
	}
	public struct HumanPose
	{
		public Vector3 bodyPosition;
		public Quaternion bodyRotation;
		public float[] muscles;
	}

	public sealed class Avatar : Object
	{
		internal HumanDescription Description;
		public bool isValid { get; internal set; }
		public bool isHuman { get; internal set; }
	}

	public static class AvatarBuilder
	{
		static readonly HumanBodyBones[] Required =
		{
			HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Head,
			HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
			HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
			HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
			HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
		};
		public static Avatar BuildHumanAvatar(GameObject root, HumanDescription description)
		{
			var names = new HashSet<string>(root.GetComponentsInChildren<Transform>(true).Select(t => t.name));
			bool valid = description.human.All(h => names.Contains(h.boneName))
				&& Required.All(r => description.human.Any(h => h.humanName == HumanTrait.BoneName[(int)r]));
			return new Avatar { name = root.name, Description = description, isValid = valid, isHuman = valid };
		}
	}

	public sealed class HumanPoseHandler : IDisposable
	{
		static readonly HumanBodyBones[] Torso = { HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest };
		const float Range = 40;
		readonly Transform root;
		readonly Transform[] bones = new Transform[3];
		readonly Quaternion[] rest = new Quaternion[3];
		public HumanPoseHandler(Avatar avatar, Transform root)
		{
			this.root = root;
			Transform[] all = root.GetComponentsInChildren<Transform>(true);
			for (int i = 0; i < Torso.Length; i++)
			{
				string human = HumanTrait.BoneName[(int)Torso[i]];
				string bone = avatar.Description.human.FirstOrDefault(h => h.humanName == human).boneName;
				bones[i] = bone == null ? null : all.FirstOrDefault(t => t.name == bone);
				SkeletonBone skeleton = avatar.Description.skeleton.FirstOrDefault(s => s.name == bone);
				rest[i] = skeleton.name == null ? Quaternion.identity : skeleton.rotation;
			}
		}
		static float Signed(float degrees) => degrees > 180 ? degrees - 360 : degrees;
		public void GetHumanPose(ref HumanPose pose)
		{
			pose.bodyPosition = root.position; pose.bodyRotation = root.rotation;
			pose.muscles = new float[HumanTrait.MuscleCount];
			for (int i = 0; i < bones.Length; i++)
			{
				if (!bones[i]) continue;
				Vector3 e = (Quaternion.Inverse(rest[i]) * bones[i].localRotation).eulerAngles;
				pose.muscles[i * 3] = Signed(e.x) / Range; pose.muscles[i * 3 + 1] = Signed(e.z) / Range; pose.muscles[i * 3 + 2] = Signed(e.y) / Range;
			}
		}
		public void SetHumanPose(ref HumanPose pose)
		{
			for (int i = 0; i < bones.Length; i++)
				if (bones[i]) bones[i].localRotation = rest[i] * Quaternion.Euler(pose.muscles[i * 3] * Range, pose.muscles[i * 3 + 2] * Range, pose.muscles[i * 3 + 1] * Range);
		}
		public void Dispose() { }
	}

	public sealed class Animator : Behaviour
	{
		public Avatar avatar { get; set; }
		public bool isInitialized => avatar != null;
		public bool isHuman => avatar && avatar.isHuman;
		readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
		/// <summary>
		/// Parameters need not be declared: any name is stored and read back, where Unity's
		/// Animator warns about a parameter that does not exist.
		/// </summary>
		public void SetBool(string name, bool value) => parameters[name] = value;
		public bool GetBool(string name) => parameters.TryGetValue(name, out object v) && v is bool b && b;
		/// <summary>
		/// A trigger stays set until SetBool clears it, while Unity resets a trigger once a
		/// transition consumes it.
		/// </summary>
		public void SetTrigger(string name) => parameters[name] = true;
	}

	public static class JsonUtility
	{
		static readonly System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
		/// <summary>
		/// System.Text.Json also fills public properties that have setters, which Unity's
		/// JsonUtility skips.
		/// </summary>
		public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, Options);
	}
}
