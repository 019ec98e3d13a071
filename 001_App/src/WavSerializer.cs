/*
 * Converts between Unity AudioClips and 16-bit PCM WAV files. Write pulls the interleaved float
 * samples, then writes a 44-byte RIFF header followed by the samples as shorts. Read takes
 * channels, rate and data length from the fixed offsets of that header and rebuilds a clip.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

public static class WavSerializer
{
    public static void Write(AudioClip clip, string path)
    {
        if (clip == null)
            throw new ArgumentNullException(nameof(clip));

        float[] samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);

        using (var fileStream = File.Create(path))
        using (var writer = new BinaryWriter(fileStream))
        {
            // Holds the data chunk size in bytes: two per sample across all channels.
            int byteRate = samples.Length * 2;

            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts the 36 header bytes that follow this field plus the data.
            writer.Write(36 + byteRate);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)clip.channels);
            writer.Write(clip.frequency);
            writer.Write(clip.frequency * clip.channels * 2);
            writer.Write((short)(clip.channels * 2));
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(byteRate);

            for (int i = 0; i < samples.Length; i++)
            {
                // Samples are scaled by 32767, rounded and clamped, so 1.2 becomes 39320 and is
                // clipped to 32767.
                short sample = (short)Mathf.Clamp(Mathf.RoundToInt(samples[i] * short.MaxValue), short.MinValue, short.MaxValue);
                writer.Write(sample);
            }
        }
    }

    public static AudioClip Read(string path, string clipName)
    {
        byte[] wavBytes = File.ReadAllBytes(path);
        if (wavBytes.Length < 44)
            throw new InvalidDataException($"WAV too short: {path}");

        int channels = BitConverter.ToInt16(wavBytes, 22);
        int sampleRate = BitConverter.ToInt32(wavBytes, 24);
        int dataLen = BitConverter.ToInt32(wavBytes, 40);
        // Frames per channel: 400 data bytes in stereo give 100, filling 200 floats.
        int totalSamples = dataLen / 2 / channels;
        float[] floats = new float[totalSamples * channels];
        for (int i = 0; i < floats.Length; i++)
        {
            short sample = BitConverter.ToInt16(wavBytes, 44 + i * 2);
            floats[i] = sample / 32768.0f;
        }

        AudioClip clip = AudioClip.Create(clipName, totalSamples, channels, sampleRate, false);
        clip.SetData(floats, 0);
        return clip;
    }
}
