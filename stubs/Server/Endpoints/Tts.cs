// Replacement backend (stands in for the app's server): TTS render — no speech engine, short silent MP3 (§2.17).
using System.Text.Json.Nodes;

namespace Server.Endpoints
{
	public static class TtsEndpoints
	{
		const int MaxText = 5000;

		public static void MapTts(this WebApplication app)
		{
			// The voice is the last URL segment (the manifest's renderUrl).
			app.Post("/api/tts/edge-render/{voice}", c =>
			{
				c.Uid();
				string voice = c.Route("voice"), text = c.Body().Str("text") ?? "";
				if (!Db.Seed.Obj("voice_manifest").Arr("voices").OfType<JsonObject>().Any(v => v.Str("id") == voice)) throw Api.NotFound("voice");
				if (text.Trim().Length == 0 || text.Length > MaxText) throw Api.Fail(400, "invalid_text", $"Text must have 1 to {MaxText} characters");
				return Results.Bytes(SilentMp3(0.5 + text.Length * 0.06), "audio/mpeg");
			});
		}

		/// <summary>MPEG-1 Layer III, 128 kbit/s, 44.1 kHz, mono frames whose side info is all zero: silence of about the given seconds.</summary>
		static byte[] SilentMp3(double seconds)
		{
			const int frameSize = 417; // 144 * 128000 / 44100, no padding; 1152 samples ≈ 26 ms
			int frames = (int)Math.Ceiling(seconds * 44100 / 1152);
			var data = new byte[frames * frameSize];
			for (int i = 0; i < frames; i++)
			{
				data[i * frameSize] = 0xFF;
				data[i * frameSize + 1] = 0xFB;
				data[i * frameSize + 2] = 0x90;
				data[i * frameSize + 3] = 0xC0;
			}
			return data;
		}
	}
}
