/*
 * Loads WAV files embedded in the assembly and turns them into Unity AudioClips. Read walks the
 * RIFF chunks of the bytes from Bytes, accepts only mono 16-bit 24 kHz PCM between 10 ms and 5 s,
 * and converts samples to floats; Peak finds when a clip is loudest.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BonkTogether
{
    // Reads embedded mono 16-bit 24 kHz PCM WAV resources into Unity audio clips.
    internal static class PcmAudio
    {
        internal static byte[] Bytes(string resource)
        {
            using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("BonkTogether." + resource))
            using (var output = new MemoryStream())
            {
                if (input == null) throw new InvalidDataException("Missing sound: " + resource);
                input.CopyTo(output);
                return output.ToArray();
            }
        }

        internal static AudioClip Read(string resource, string name)
        {
            const uint riff = 0x46464952, wave = 0x45564157, format = 0x20746D66, data = 0x61746164;
            using (var memory = new MemoryStream(Bytes(resource), false))
            using (var reader = new BinaryReader(memory))
            {
                if (reader.ReadUInt32() != riff) throw new InvalidDataException("Missing RIFF: " + resource);
                // The overall RIFF size is skipped; each chunk size is checked against the stream
                // length instead.
                reader.ReadUInt32();
                if (reader.ReadUInt32() != wave) throw new InvalidDataException("Invalid WAVE: " + resource);
                bool supported = false;
                int rate = 0;
                while (memory.Position + 8 <= memory.Length)
                {
                    uint id = reader.ReadUInt32();
                    int size = reader.ReadInt32();
                    long next = memory.Position + size;
                    if (size < 0 || next > memory.Length) throw new InvalidDataException("Truncated PCM: " + resource);
                    if (id == format && size >= 16)
                    {
                        // Format tag and channel count must both be 1, plain PCM in mono.
                        supported = reader.ReadUInt16() == 1 && reader.ReadUInt16() == 1;
                        rate = reader.ReadInt32();
                        reader.ReadInt32();
                        reader.ReadUInt16();
                        supported &= reader.ReadUInt16() == 16 && rate == 24000;
                    }
                    if (id == data)
                    {
                        // A data chunk before an accepted fmt chunk is rejected; 480 to 240000
                        // bytes is 240 to 120000 samples, 10 ms to 5 s at 24 kHz.
                        if (!supported || size % 2 != 0 || size < 480 || size > 240000)
                            throw new InvalidDataException("Unsupported PCM: " + resource);
                        var samples = new float[size / 2];
                        // Signed 16-bit samples scale into -1 up to just under 1.
                        for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                        var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
                        clip.SetData(samples, 0);
                        return clip;
                    }
                    // Chunks are padded to even length, so odd sizes skip one more byte; this also
                    // moves past any unread fmt bytes.
                    memory.Position = next + (size & 1);
                }
                throw new InvalidDataException("No PCM data: " + resource);
            }
        }

        internal static float Peak(AudioClip clip)
        {
            var samples = new float[clip.samples];
            clip.GetData(samples, 0);
            float strongest = -1f, at = 0f;
            // Steps through 240-sample windows, 10 ms at 24 kHz; a trailing partial window is
            // ignored, and a clip under 240 samples returns 0.
            for (int sample = 0; sample + 240 <= samples.Length; sample += 240)
            {
                float energy = 0f;
                for (int i = sample; i < sample + 240; i++) energy += samples[i] * samples[i];
                // Starting at -1 lets the first window win even when silent, and ties keep the
                // earlier one; a loudest window at sample 4800 gives (4800 + 120) / 24000 = 0.205
                // s.
                if (energy > strongest) { strongest = energy; at = (sample + 120) / 24000f; }
            }
            return at;
        }
    }
}
