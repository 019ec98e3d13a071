// Stand-in for the UnityEngine audio and camera devices (Unity engine): AudioClip with a real sample buffer (and WAV
// decoding), AudioSource keeping play state on a real clock (no sound output), AudioListener, AudioSettings,
// Microphone and WebCamTexture (no device: no input).
using System;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
	public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }

	public sealed class AudioClip : Audio.AudioResource
	{
		public delegate void PCMReaderCallback(float[] data);
		public delegate void PCMSetPositionCallback(int position);
		float[] m_Data = new float[0];
		int m_Samples, m_Channels = 1, m_Frequency = 44100;
		AudioClip() { }

		public int samples => m_Samples;
		public int channels => m_Channels;
		public int frequency => m_Frequency;
		public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
			=> Create(name, lengthSamples, channels, frequency, stream, null, null);
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
		{
			if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
			if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
			if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
			var clip = new AudioClip { name = name ?? "", m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[lengthSamples * channels] };
			if (pcmreadercallback != null) pcmreadercallback(clip.m_Data);
			return clip;
		}
		/// Reads interleaved samples from offsetSamples, wrapping around the end of the clip as Unity does.
		public bool GetData(float[] data, int offsetSamples)
		{
			if (data == null || m_Data.Length == 0) return false;
			int start = ((offsetSamples % m_Samples + m_Samples) % m_Samples) * m_Channels;
			for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
			return true;
		}
		public bool SetData(float[] data, int offsetSamples)
		{
			if (data == null || m_Data.Length == 0) return false;
			int start = ((offsetSamples % m_Samples + m_Samples) % m_Samples) * m_Channels;
			for (int i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
			return true;
		}

		/// Decodes a PCM (8/16/24/32-bit integer or 32-bit float) WAV file; null if the data is not one.
		internal static AudioClip FromWav(string name, byte[] b)
		{
			if (b == null || b.Length < 44 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
			int pos = 12, format = 0, channels = 0, rate = 0, bits = 0;
			while (pos + 8 <= b.Length)
			{
				string id = Encoding.ASCII.GetString(b, pos, 4); int size = BitConverter.ToInt32(b, pos + 4); int body = pos + 8;
				if (size < 0) return null;
				if (id == "fmt ")
				{
					format = BitConverter.ToInt16(b, body); channels = BitConverter.ToInt16(b, body + 2); rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToInt16(b, body + 14);
					if (format == -2 && size >= 26) format = BitConverter.ToInt16(b, body + 24); // WAVE_FORMAT_EXTENSIBLE
				}
				else if (id == "data")
				{
					if (channels <= 0 || rate <= 0 || bits <= 0) return null;
					int bps = bits / 8, len = Math.Min(size, b.Length - body), count = len / bps;
					var data = new float[count - count % channels];
					for (int i = 0; i < data.Length; i++)
					{
						int o = body + i * bps;
						if (format == 3 && bits == 32) data[i] = BitConverter.ToSingle(b, o);
						else if (bits == 8) data[i] = (b[o] - 128) / 128f;
						else if (bits == 16) data[i] = BitConverter.ToInt16(b, o) / 32768f;
						else if (bits == 24) data[i] = ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f;
						else if (bits == 32) data[i] = BitConverter.ToInt32(b, o) / 2147483648f;
					}
					if (data.Length == 0) return null;
					AudioClip clip = Create(name, data.Length / channels, channels, rate, false);
					clip.m_Data = data;
					return clip;
				}
				pos = body + size + (size & 1);
			}
			return null;
		}
	}

	public class AudioBehaviour : Behaviour { }

	public sealed class AudioListener : AudioBehaviour
	{
		public static bool pause { get; set; }
	}

	public sealed class AudioSettings
	{
		public static int outputSampleRate { get; set; } = 48000;
	}

	/// Playback is tracked on the real clock (position, end of clip, loop); nothing is heard.
	public sealed class AudioSource : AudioBehaviour
	{
		AudioClip m_Clip;
		bool m_Playing, m_Paused;
		double m_StartedAt, m_PausedPos, m_OneShotEnd;
		public AudioClip clip { get => m_Clip; set { m_Clip = value; m_Playing = false; m_Paused = false; m_PausedPos = 0; } }
		public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool mute { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float spatialBlend { get; set; }
		public bool ignoreListenerPause { get; set; }
		static double Now => Time.realtimeSinceStartupAsDouble;
		double Position
		{
			get
			{
				if (m_Clip == null) return 0;
				if (!m_Playing || m_Paused || AudioListener.pause && !ignoreListenerPause) return m_PausedPos;
				double p = m_PausedPos + (Now - m_StartedAt) * Math.Abs(pitch);
				return loop && m_Clip.length > 0 ? p % m_Clip.length : Math.Min(p, m_Clip.length);
			}
		}
		public bool isPlaying
		{
			get
			{
				if (m_OneShotEnd > Now) return true;
				if (!m_Playing || m_Paused || m_Clip == null) return false;
				return loop || m_PausedPos + (Now - m_StartedAt) * Math.Abs(pitch) < m_Clip.length;
			}
		}
		public float time
		{
			get => (float)Position;
			set { m_PausedPos = m_Clip != null ? Mathf.Clamp(value, 0, m_Clip.length) : 0; m_StartedAt = Now; }
		}
		public void Play() { if (m_Clip == null) return; m_Playing = true; m_Paused = false; m_PausedPos = 0; m_StartedAt = Now; }
		public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
		public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) m_OneShotEnd = Math.Max(m_OneShotEnd, Now + clip.length); }
		public void Stop() { m_Playing = false; m_Paused = false; m_PausedPos = 0; m_OneShotEnd = 0; }
		public void Pause() { if (!m_Playing || m_Paused) return; m_PausedPos = Position; m_Paused = true; }
		public void UnPause() { if (!m_Paused) return; m_Paused = false; m_StartedAt = Now; }
		/// No sound is produced here, so the spectrum is silent.
		public void GetSpectrumData(float[] samples, int channel, FFTWindow window) { if (samples != null) Array.Clear(samples, 0, samples.Length); }
	}

	/// No microphone on this machine: no device, no recording.
	public sealed class Microphone
	{
		public static string[] devices => new string[0];
		public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
		{
			Debug.LogError("Microphone.Start: no microphone device found");
			return null;
		}
		public static void End(string deviceName) { }
		public static bool IsRecording(string deviceName) => false;
		public static int GetPosition(string deviceName) => 0;
	}

	public struct WebCamDevice
	{
		public string name { get; internal set; }
		public bool isFrontFacing { get; internal set; }
	}

	/// No camera on this machine: no device, no frames.
	public sealed class WebCamTexture : Texture
	{
		public static WebCamDevice[] devices => new WebCamDevice[0];
		public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
		{
			this.deviceName = deviceName; this.requestedWidth = requestedWidth; this.requestedHeight = requestedHeight; this.requestedFPS = requestedFPS;
			m_Width = 16; m_Height = 16;
		}
		public string deviceName { get; set; }
		public float requestedFPS { get; set; }
		public int requestedWidth { get; set; }
		public int requestedHeight { get; set; }
		public bool isPlaying => false;
		public bool didUpdateThisFrame => false;
		public void Play() => Debug.LogWarning("WebCamTexture.Play: no camera device found");
		public void Pause() { }
		public void Stop() { }
		public Color32[] GetPixels32(Color32[] colors) { colors = colors ?? new Color32[m_Width * m_Height]; Array.Clear(colors, 0, colors.Length); return colors; }
	}
}
