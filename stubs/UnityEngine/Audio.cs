// Stand-in for UnityEngine's audio: clips hold samples; AudioSource.PlayOneShot keeps what was played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		float[] data = new float[0];
		public int samples => data.Length;
		/// <summary>
		/// frequency and stream are dropped; only lengthSamples times channels samples are kept.
		/// </summary>
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
			=> new AudioClip { name = name, data = new float[lengthSamples * channels] };
		public bool SetData(float[] values, int offset) { Array.Copy(values, 0, data, offset, Math.Min(values.Length, data.Length - offset)); return true; }
		public bool GetData(float[] values, int offset) { Array.Copy(data, offset, values, 0, Math.Min(values.Length, data.Length - offset)); return true; }
	}

	public enum AudioRolloffMode { Logarithmic, Linear, Custom }

	public sealed class AudioSource : Behaviour
	{
		/// <summary>Every one-shot played: the source, the clip and its volume scale.</summary>
		internal static readonly List<(AudioSource source, AudioClip clip, float volume)> Played = new List<(AudioSource, AudioClip, float)>();
		public bool playOnAwake { get; set; } = true;
		public float spatialBlend { get; set; }
		public float dopplerLevel { get; set; } = 1;
		public AudioRolloffMode rolloffMode { get; set; }
		public float minDistance { get; set; } = 1;
		public float maxDistance { get; set; } = 500;
		public float pitch { get; set; } = 1;
		public void PlayOneShot(AudioClip clip, float volumeScale = 1) => Played.Add((this, clip, volumeScale));
	}
}
