// Stand-in for TextureScale (a community Unity script that resizes a Texture2D in place): a bilinear resample to the
// new size, whatever the aspect ratio.
using UnityEngine;

public static class TextureScale
{
	public static void Scale(Texture2D texture, int width, int height)
	{
		var pixels = new Color32[width * height];
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
				pixels[y * width + x] = texture.GetPixelBilinear((x + 0.5f) / width, (y + 0.5f) / height);
		texture.SetData(width, height, pixels);
	}
}
