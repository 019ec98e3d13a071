// Stand-in for the GifDecoder plug-in (GIF bytes to Texture2D frames), done with the StbImageSharp package: each
// frame fully composed as an RGBA32 texture, with its delay.
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using UnityEngine;

public static class GifDecoder
{
	public class Frame
	{
		public Texture2D texture;
		/// <summary>How long the frame stays on screen, in seconds.</summary>
		public float delaySec;
	}

	/// <summary>Throws when the bytes are not a GIF.</summary>
	public static List<Frame> Decode(byte[] bytes)
	{
		var frames = new List<Frame>();
		using (var stream = new MemoryStream(bytes))
			foreach (var f in ImageResult.AnimatedGifFramesFromStream(stream, ColorComponents.RedGreenBlueAlpha))
				frames.Add(new Frame { texture = ToTexture(f), delaySec = f.DelayInMs / 1000f });
		return frames;
	}

	/// <summary>Null when the GIF holds no frame; throws when the bytes are not a GIF.</summary>
	public static Texture2D DecodeFirstFrame(byte[] bytes)
	{
		using (var stream = new MemoryStream(bytes))
			foreach (var f in ImageResult.AnimatedGifFramesFromStream(stream, ColorComponents.RedGreenBlueAlpha))
				return ToTexture(f);
		return null;
	}

	static Texture2D ToTexture(AnimatedFrameResult f)
	{
		// The decoder gives the top row first; a texture starts at the bottom row.
		var pixels = new Color32[f.Width * f.Height];
		for (int y = 0; y < f.Height; y++)
			for (int x = 0; x < f.Width; x++)
			{
				int i = ((f.Height - 1 - y) * f.Width + x) * 4;
				pixels[y * f.Width + x] = new Color32(f.Data[i], f.Data[i + 1], f.Data[i + 2], f.Data[i + 3]);
			}
		var texture = new Texture2D(f.Width, f.Height, TextureFormat.RGBA32, false);
		texture.SetPixels32(pixels);
		texture.Apply();
		return texture;
	}
}
