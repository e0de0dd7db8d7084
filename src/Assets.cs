/*
 * Loads the bat mesh, the swing animation and the sound clips from resources embedded in the
 * assembly, and turns them into Unity objects in one constructor. A SHA-256 fingerprint is taken
 * first, over the raw bat and swing text, a fixed label, the sound bank bytes and every kiss wave
 * file. The swing poses are then replayed on a temporary humanoid rig and read back as one muscle
 * array per frame. Any malformed input throws InvalidDataException. Dispose destroys the mesh and
 * clips that were created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace BonkTogether;

[Serializable] sealed class BatData
{
  public int version;
  /// <summary>
  /// Flat x, y, z triples; the length must be a multiple of three.
  /// </summary>
  public float[] vertices;
  public int[] triangles;
}

/// <summary>
/// JSON swing layout: rest holds 7 floats per bone (local position xyz, then rotation xyzw), and
/// samples holds count frames of rest.Length floats each.
/// </summary>
[Serializable] sealed class SwingData
{
  public int version, count;
  public string[] names;
  /// <summary>
  /// Each entry is the index of an earlier bone, or -1 for a bone hung under the rig root.
  /// </summary>
  public int[] parents;
  public float[] rest;
  public float[] samples;
}

// Animation, sound, and geometry files are embedded in the assembly.
sealed class Assets : IDisposable
{
  /// <summary>
  /// The first 8 bytes of the SHA-256 hash, read in the machine's byte order.
  /// </summary>
  public readonly ulong Fingerprint;
  public readonly Mesh Mesh;
  /// <summary>
  /// Indexed by frame, then by Unity humanoid muscle.
  /// </summary>
  public readonly float[][] Muscles;
  public readonly AudioClip[] Whooshes, Impacts;
  /// <summary>
  /// Seconds from the start of each whoosh to the centre of its loudest 240-sample window.
  /// </summary>
  public readonly float[] WhooshPeaks;
  public readonly AudioClip PlayerImpact;
  public readonly AudioClip[] Kisses;
  public readonly float[] KissPeaks;
  public readonly int Samples;

  /// <summary>
  /// The resource name is the namespace plus the file name; the whole stream is returned as text.
  /// </summary>
  static string Read(string name)
  {
    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BonkTogether." + name))
    {
      if (stream == null) throw new InvalidDataException("Missing embedded asset " + name);
      using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
    }
  }

  internal const int KissCount = 14;
  public Assets()
  {
    string bat = Read("bat.json");
    string swing = Read("swing.json");
    byte[] sounds;
    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BonkTogether.sounds.bin"))
    using (MemoryStream raw = new MemoryStream())
    {
      if (stream == null) throw new InvalidDataException("Missing embedded sound bank");
      stream.CopyTo(raw); sounds = raw.ToArray();
    }
    // Any change to the hashed content or its order changes Fingerprint.
    using (MemoryStream identity = new MemoryStream())
    using (SHA256 hash = SHA256.Create())
    {
      byte[] label = Encoding.UTF8.GetBytes(bat + swing + "visual-v14-residents-love-boba-native-launch-0.9.0");
      identity.Write(label, 0, label.Length); identity.Write(sounds, 0, sounds.Length);
      for (int i = 1; i <= KissCount; i++) { byte[] wave = PcmAudio.Bytes("kiss-" + i + ".wav"); identity.Write(wave, 0, wave.Length); }
      Fingerprint = BitConverter.ToUInt64(hash.ComputeHash(identity.ToArray()), 0);
    }

    BatData batData = JsonUtility.FromJson<BatData>(bat);
    if (batData.version != 1 || batData.vertices.Length % 3 != 0 || batData.triangles.Length % 3 != 0)
      throw new InvalidDataException("Unsupported bat geometry");
    Vector3[] vertices = new Vector3[batData.vertices.Length / 3];
    for (int i = 0; i < vertices.Length; i++)
      vertices[i] = new Vector3(batData.vertices[i * 3], batData.vertices[i * 3 + 1], batData.vertices[i * 3 + 2]);
    Mesh = new Mesh { name = "Biedny baseball bat" };
    Mesh.vertices = vertices;
    Mesh.triangles = batData.triangles;
    Mesh.RecalculateNormals(); Mesh.RecalculateBounds();
    Vector3[] normals = Mesh.normals;
    // Smooths normals that are not mostly vertical (|y| < 0.8) by summing them over vertices at
    // exactly the same position; mostly vertical normals stay faceted. For example, coincident
    // normals (1,0,0) and (0,0,1) both become about (0.707,0,0.707).
    var averaged = new Dictionary<Vector3, Vector3>();
    for (int i = 0; i < vertices.Length; i++) if (Mathf.Abs(normals[i].y) < 0.8F)
    {
      // On the first vertex at a position, TryGetValue leaves total at zero.
      Vector3 total; averaged.TryGetValue(vertices[i], out total);
      averaged[vertices[i]] = total + normals[i];
    }
    for (int i = 0; i < vertices.Length; i++) if (Mathf.Abs(normals[i].y) < 0.8F) normals[i] = averaged[vertices[i]].normalized;
    Mesh.normals = normals;

    SwingData data = JsonUtility.FromJson<SwingData>(swing);
    // For example, 20 bones need 140 rest floats, and 30 frames then need 4200 samples.
    if (data.version != 1 || data.names.Length != data.parents.Length || data.rest.Length != data.names.Length * 7 ||
        data.count < 2 || data.samples.Length != data.count * data.rest.Length) throw new InvalidDataException("Unsupported swing data");
    Samples = data.count;
    Muscles = Retarget(data);
    using (BinaryReader reader = new BinaryReader(new MemoryStream(sounds, false)))
    {
      // The header is a magic value and then the sample rate, which must be 24000 Hz to match the
      // clips built below.
      if (reader.ReadInt32() != 0x32445553 || reader.ReadInt32() != 24000)
        throw new InvalidDataException("Unsupported sound bank");
      int whooshCount = reader.ReadInt32(), clipCount = reader.ReadInt32(), impact = reader.ReadInt32();
      if (whooshCount < 2 || whooshCount > 32 || clipCount < 2 || clipCount > 32 || impact < 0 || impact >= clipCount)
        throw new InvalidDataException("Invalid sound bank counts");
      // Impacts is one shorter because the clip at index impact becomes PlayerImpact.
      Whooshes = new AudioClip[whooshCount]; WhooshPeaks = new float[whooshCount]; Impacts = new AudioClip[clipCount - 1];
      // Clips follow the header back to back, whooshes first. Each is an int32 sample count (240
      // to 48000, 0.01 to 2 s) followed by 16-bit PCM scaled into [-1, 1).
      for (int clip = 0; clip < whooshCount + clipCount; clip++)
      {
        int length = reader.ReadInt32();
        if (length < 240 || length > 48000) throw new InvalidDataException("Invalid sound clip length");
        float[] pcm = new float[length];
        for (int i = 0; i < length; i++) pcm[i] = reader.ReadInt16() / 32768F;
        AudioClip sample = AudioClip.Create("Bonk Together " + (clip < whooshCount ? "swing " : "impact ") + clip, length, 1, 24000, false);
        sample.SetData(pcm, 0);
        if (clip < whooshCount)
        {
          Whooshes[clip] = sample; float best = -1;
          // Non-overlapping windows; a tail shorter than 240 is skipped. A strict greater-than
          // keeps the first loudest window: if it starts at 480, the peak is (480+120)/24000 =
          // 0.025 s.
          for (int start = 0; start + 240 <= length; start += 240)
          {
            float energy = 0;
            for (int i = start; i < start + 240; i++) energy += pcm[i] * pcm[i];
            if (energy > best) { best = energy; WhooshPeaks[clip] = (start + 120) / 24000F; }
          }
        }
        else if (clip - whooshCount == impact) PlayerImpact = sample;
        else Impacts[clip - whooshCount - (clip - whooshCount > impact ? 1 : 0)] = sample;
      }
      // The bank must be consumed exactly, with no bytes left over.
      if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing sound bank data");
    }
    Kisses = new AudioClip[KissCount]; KissPeaks = new float[KissCount];
    for (int i = 0; i < KissCount; i++)
    {
      // The label's number is i+2 for the first two files and i+1 for the rest.
      string attribution = i < 2 ? "Kiss " + (i + 2) + " - Sample Author (CC0)" : "Kiss " + (i + 1) + " - SoundMaker (Pixabay)";
      Kisses[i] = PcmAudio.Read("kiss-" + (i + 1) + ".wav", attribution); KissPeaks[i] = PcmAudio.Peak(Kisses[i]);
    }
    Plugin.Log.LogInfo("Assets ready: " + Mesh.vertexCount + " vertices; " + Samples + " retargeted Mixamo poses; fingerprint " + Fingerprint.ToString("x16"));
  }

  // Retargeting occurs once, at initial load.
  static float[][] Retarget(SwingData data)
  {
    // Hidden and not saved; it is destroyed in the finally block.
    GameObject root = new GameObject("BonkTogether source rig") { hideFlags = HideFlags.HideAndDontSave };
    Avatar avatar = null; HumanPoseHandler handler = null;
    try
    {
      Transform[] bones = new Transform[data.names.Length];
      var skeleton = new List<SkeletonBone>();
      // The root comes first in the skeleton, followed by every bone with its rest local
      // transform, so that the avatar can match names in the hierarchy.
      skeleton.Add(new SkeletonBone { name = root.name, position = Vector3.zero, rotation = Quaternion.identity, scale = Vector3.one });
      for (int i = 0; i < bones.Length; i++)
      {
        // A parent must come before its child so that bones[parent] already exists when SetParent
        // runs.
        if (data.parents[i] >= i || data.parents[i] < -1) throw new InvalidDataException("Invalid source skeleton hierarchy");
        bones[i] = new GameObject(data.names[i]).transform;
        bones[i].SetParent(data.parents[i] < 0 ? root.transform : bones[data.parents[i]], false);
        SetBone(bones[i], data.rest, i * 7);
        skeleton.Add(new SkeletonBone { name = bones[i].name, position = bones[i].localPosition, rotation = bones[i].localRotation, scale = Vector3.one });
      }
      var human = new List<HumanBone>();
      // Only names that TryHumanBone maps become human bones; the others stay in the skeleton
      // alone.
      foreach (string bone in data.names)
        if (TryHumanBone(bone, out HumanBodyBones humanBone))
          human.Add(new HumanBone { boneName = bone, humanName = HumanTrait.BoneName[(int)humanBone], limit = new HumanLimit { useDefaultValues = true } });
      HumanDescription description = new HumanDescription {
        human = human.ToArray(), skeleton = skeleton.ToArray(), upperArmTwist = .5F, lowerArmTwist = .5F,
        upperLegTwist = .5F, lowerLegTwist = .5F, armStretch = .05F, legStretch = .05F, feetSpacing = 0 };
      avatar = AvatarBuilder.BuildHumanAvatar(root, description);
      if (!avatar || !avatar.isValid || !avatar.isHuman) throw new InvalidDataException("Mixamo skeleton could not form a valid humanoid avatar");
      // Kept disabled so that nothing plays on the rig; the pose handler reads the transforms
      // directly.
      Animator animator = root.AddComponent<Animator>(); animator.avatar = avatar; animator.enabled = false;
      handler = new HumanPoseHandler(avatar, root.transform);
      HumanPose pose = new HumanPose(); float[][] result = new float[data.count][];
      for (int frame = 0; frame < data.count; frame++)
      {
        // Each frame overwrites every bone from offset (frame * boneCount + i) * 7. The muscles
        // are cloned because pose is reused on the next frame.
        for (int i = 0; i < bones.Length; i++) SetBone(bones[i], data.samples, (frame * bones.Length + i) * 7);
        handler.GetHumanPose(ref pose); result[frame] = (float[])pose.muscles.Clone();
        foreach (float value in result[frame]) if (!Core.Wire.Finite(value)) throw new InvalidDataException("Non-finite humanoid muscle in source animation");
      }
      return result;
    }
    finally
    {
      // Runs both on success and after a throw, so the rig and avatar never outlive the load.
      if (handler != null) handler.Dispose();
      UnityEngine.Object.Destroy(root); if (avatar) UnityEngine.Object.Destroy(avatar);
    }
  }

  static void SetBone(Transform bone, float[] data, int i)
  {
    bone.localPosition = new Vector3(data[i], data[i + 1], data[i + 2]);
    // The components are used as stored, without normalising.
    bone.localRotation = new Quaternion(data[i + 3], data[i + 4], data[i + 5], data[i + 6]);
  }

  internal static bool TryHumanBone(string name, out HumanBodyBones target)
  {
    // Drops everything up to the last colon; "x:LeftUpLeg" becomes "LeftUpLeg", then
    // "LeftUpperLeg". Only the first matching rename applies.
    string humanoid = name.Substring(name.LastIndexOf(':') + 1);
    if (humanoid == "Spine1") humanoid = "Chest"; else if (humanoid == "Spine2") humanoid = "UpperChest";
    else if (humanoid.EndsWith("UpLeg")) humanoid = humanoid.Replace("UpLeg", "UpperLeg");
    else if (humanoid == "LeftLeg" || humanoid == "RightLeg") humanoid = humanoid.Replace("Leg", "LowerLeg");
    else if (humanoid.EndsWith("ToeBase")) humanoid = humanoid.Replace("ToeBase", "Toes");
    else if (humanoid == "LeftArm" || humanoid == "RightArm") humanoid = humanoid.Replace("Arm", "UpperArm");
    else if (humanoid.EndsWith("ForeArm")) humanoid = humanoid.Replace("ForeArm", "LowerArm");
    else if (humanoid.Contains("Hand") && humanoid.Length > 9)
    {
      humanoid = humanoid.Replace("Hand", "").Replace("Pinky", "Little");
      if (humanoid.EndsWith("1")) humanoid = humanoid.Substring(0, humanoid.Length - 1) + "Proximal";
      else if (humanoid.EndsWith("2")) humanoid = humanoid.Substring(0, humanoid.Length - 1) + "Intermediate";
      else if (humanoid.EndsWith("3")) humanoid = humanoid.Substring(0, humanoid.Length - 1) + "Distal";
    }
    // LastBone is the enum's count marker, not a real bone.
    return Enum.TryParse(humanoid, out target) && target != HumanBodyBones.LastBone;
  }

  public void Dispose()
  {
    // Only Unity objects are destroyed. Unity's boolean check skips clips that are missing or
    // already destroyed, so a repeated Dispose does no harm.
    if (Mesh) UnityEngine.Object.Destroy(Mesh);
    if (Whooshes != null) foreach (AudioClip clip in Whooshes) if (clip) UnityEngine.Object.Destroy(clip);
    if (Kisses != null) foreach (AudioClip clip in Kisses) if (clip) UnityEngine.Object.Destroy(clip);
    if (Impacts != null) foreach (AudioClip clip in Impacts) if (clip) UnityEngine.Object.Destroy(clip);
    if (PlayerImpact) UnityEngine.Object.Destroy(PlayerImpact);
  }
}
