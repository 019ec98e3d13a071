// Stand-in for the UnityEngine audio and camera devices (Unity engine): AudioClip with a real sample buffer (and WAV
// decoding), AudioSource keeping play state on a real clock (no sound output), AudioListener, AudioSettings,
// Microphone and WebCamTexture: no device, no input, unless a setting (environment variable) names a file to read,
// APP_MICROPHONE_WAV (a WAV the microphone plays in) or APP_CAMERA_IMAGE (an image the camera shows).
using System;
using System.IO;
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
		internal float[] m_Data = new float[0];
		int m_Samples, m_Channels = 1, m_Frequency = 44100;
		AudioClip() { }

		public int samples => m_Samples;
		public int channels => m_Channels;
		public int frequency => m_Frequency;
		public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
			=> Create(name, lengthSamples, channels, frequency, stream, null, null);
		/// <summary>
		/// The stream flag is ignored in this stub: the reader callback runs once over the whole
		/// buffer, and the position callback is never called. Unity calls these callbacks while a
		/// streamed clip plays.
		/// </summary>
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
		[SerializeField] AudioClip m_Clip;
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

	/// A microphone only when the setting APP_MICROPHONE_WAV names a WAV file: the clip being recorded is filled from
	/// it (mixed to mono, resampled, looping) as real time passes. Otherwise no device, no recording.
	public sealed class Microphone
	{
		static AudioClip s_Source, s_Clip;
		static bool s_Loop, s_Recording;
		static double s_StartedAt;
		static long s_Written;

		public static string[] devices => global::NativeGallery.SettingFile("APP_MICROPHONE_WAV") != null ? new[] { "WAV microphone" } : new string[0];
		public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
		{
			string path = global::NativeGallery.SettingFile("APP_MICROPHONE_WAV");
			s_Source = path != null ? AudioClip.FromWav(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(path)) : null;
			if (s_Source == null) { Debug.LogError("Microphone.Start: no microphone device found"); return null; }
			s_Clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
			s_Loop = loop; s_Recording = true; s_Written = 0; s_StartedAt = Time.realtimeSinceStartupAsDouble;
			return s_Clip;
		}
		public static void End(string deviceName) { Advance(); s_Recording = false; }
		public static bool IsRecording(string deviceName) { Advance(); return s_Recording; }
		public static int GetPosition(string deviceName) { Advance(); return s_Clip == null ? 0 : (int)(s_Loop ? s_Written % s_Clip.samples : s_Written); }

		/// Writes into the clip the source samples due since the last call; a clip without loop stops when full.
		static void Advance()
		{
			if (!s_Recording) return;
			int n = s_Clip.samples, ch = s_Source.channels;
			long due = (long)((Time.realtimeSinceStartupAsDouble - s_StartedAt) * s_Clip.frequency);
			if (!s_Loop && due >= n) { due = n; s_Recording = false; }
			for (long i = Math.Max(s_Written, due - n); i < due; i++)
			{
				long src = i * s_Source.frequency / s_Clip.frequency % s_Source.samples * ch;
				float sum = 0;
				for (int c = 0; c < ch; c++) sum += s_Source.m_Data[src + c];
				s_Clip.m_Data[i % n] = sum / ch;
			}
			s_Written = due;
		}
	}

	public struct WebCamDevice
	{
		public string name { get; internal set; }
		public bool isFrontFacing { get; internal set; }
	}

	/// A camera only when the setting APP_CAMERA_IMAGE names an image: while playing, each frame shows that image's
	/// pixels (scaled to the requested size). Otherwise no device, no frames.
	public sealed class WebCamTexture : Texture
	{
		Color32[] m_Pixels;
		bool m_Playing;
		public static WebCamDevice[] devices => global::NativeGallery.SettingFile("APP_CAMERA_IMAGE") != null ? new[] { new WebCamDevice { name = "Image camera", isFrontFacing = true } } : new WebCamDevice[0];
		public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
		{
			this.deviceName = deviceName; this.requestedWidth = requestedWidth; this.requestedHeight = requestedHeight; this.requestedFPS = requestedFPS;
			m_Width = 16; m_Height = 16;
		}
		public string deviceName { get; set; }
		public float requestedFPS { get; set; }
		public int requestedWidth { get; set; }
		public int requestedHeight { get; set; }
		public bool isPlaying => m_Playing;
		/// <summary>
		/// This is true on every frame while playing in this stub, unlike Unity, which is true only
		/// on frames where the camera delivered a new image.
		/// </summary>
		public bool didUpdateThisFrame => m_Playing;
		public void Play()
		{
			string path = global::NativeGallery.SettingFile("APP_CAMERA_IMAGE");
			var tex = new Texture2D(2, 2);
			if (path == null || !tex.LoadImage(File.ReadAllBytes(path))) { Debug.LogWarning("WebCamTexture.Play: no camera device found"); return; }
			int w = requestedWidth > 0 ? requestedWidth : tex.width, h = requestedHeight > 0 ? requestedHeight : tex.height;
			m_Pixels = Resample(tex.ReadAll(), tex.width, tex.height, w, h);
			m_Width = w; m_Height = h; m_Playing = true;
		}
		public void Pause() { m_Playing = false; }
		public void Stop() { m_Playing = false; }
		internal override Color32[] ReadAll() => m_Pixels ?? base.ReadAll();
		public Color32[] GetPixels32(Color32[] colors)
		{
			Color32[] px = ReadAll();
			colors = colors ?? new Color32[px.Length];
			Array.Copy(px, colors, Math.Min(px.Length, colors.Length));
			return colors;
		}
	}
}
