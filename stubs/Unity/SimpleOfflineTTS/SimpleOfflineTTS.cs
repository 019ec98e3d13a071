// Stand-in for SimpleOfflineTTS (on-device Piper TTS package): no speech engine here. TTSManager is always ready,
// and TextToSpeechPiper gives a silent clip whose length follows the text; PiperModelConfig reads a Piper voice
// config JSON; the phonemiser registry keeps the phonemisers registered per language.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace SimpleOfflineTTS
{
	[Serializable]
	public class PiperModelConfig
	{
		public int sample_rate = 22050;
		public int num_speakers = 1;
		public string espeak_voice = "";
		public float noise_scale = 0.667f, length_scale = 1f, noise_w = 0.8f;
		public Dictionary<string, long> speaker_id_map = new Dictionary<string, long>();

		/// The config from a Piper voice's .onnx.json text, or null if the text isn't such a config.
		public static PiperModelConfig LoadFromJson(string json)
		{
			try
			{
				using (var doc = JsonDocument.Parse(json))
				{
					var root = doc.RootElement;
					if (root.ValueKind != JsonValueKind.Object) return null;
					var cfg = new PiperModelConfig();
					if (root.TryGetProperty("audio", out var audio) && audio.TryGetProperty("sample_rate", out var sr)) cfg.sample_rate = sr.GetInt32();
					if (root.TryGetProperty("num_speakers", out var ns)) cfg.num_speakers = ns.GetInt32();
					if (root.TryGetProperty("espeak", out var es) && es.TryGetProperty("voice", out var v)) cfg.espeak_voice = v.GetString();
					if (root.TryGetProperty("inference", out var inf))
					{
						if (inf.TryGetProperty("noise_scale", out var a)) cfg.noise_scale = a.GetSingle();
						if (inf.TryGetProperty("length_scale", out var b)) cfg.length_scale = b.GetSingle();
						if (inf.TryGetProperty("noise_w", out var c)) cfg.noise_w = c.GetSingle();
					}
					if (root.TryGetProperty("speaker_id_map", out var map) && map.ValueKind == JsonValueKind.Object)
						foreach (var p in map.EnumerateObject()) cfg.speaker_id_map[p.Name] = p.Value.GetInt64();
					return cfg;
				}
			}
			catch (Exception) { return null; }
		}
	}

	public interface IPhonemiser { string Phonemise(string text); }

	/// French text to phonemes; here the lower-cased text (no phoneme dictionary).
	public class FrenchPhonemiser : IPhonemiser
	{
		public string Phonemise(string text) => (text ?? "").ToLowerInvariant();
	}

	public static class PiperPhonemiserRegistry
	{
		private static readonly Dictionary<string, IPhonemiser> s_Phonemisers = new Dictionary<string, IPhonemiser>();
		public static void Register(string languageCode, IPhonemiser phonemiser) => s_Phonemisers[languageCode] = phonemiser;
		public static bool TryGet(string languageCode, out IPhonemiser phonemiser) => s_Phonemisers.TryGetValue(languageCode ?? "", out phonemiser);
	}

	public class TTSManager : MonoBehaviour
	{
		private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
		private int _busy;

		public bool IsReady() => true;
		public bool IsBusy() => _busy > 0;

		/// A silent mono clip at the voice's sample rate: 0.3 s plus 65 ms per character, scaled by length_scale.
		public Task<AudioClip> TextToSpeechPiper(string text, string voiceId, string onnxPath, int numSpeakers, PiperModelConfig config, long? speakerId = null)
		{
			if (string.IsNullOrEmpty(text)) return Task.FromResult<AudioClip>(null);
			_busy++;
			try
			{
				_sessions[voiceId ?? ""] = onnxPath;
				int rate = config != null && config.sample_rate > 0 ? config.sample_rate : 22050;
				float seconds = (0.3f + 0.065f * text.Length) * (config != null && config.length_scale > 0 ? config.length_scale : 1f);
				return Task.FromResult(AudioClip.Create("piper_" + voiceId, Mathf.Max(1, Mathf.RoundToInt(seconds * rate)), 1, rate, false));
			}
			finally { _busy--; }
		}

		public void DropPiperSession(string voiceId) => _sessions.Remove(voiceId ?? "");
	}
}
