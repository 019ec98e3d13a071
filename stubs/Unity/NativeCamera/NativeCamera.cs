// Stand-in for NativeCamera (yasirkula): there is a camera only when the setting APP_CAMERA_IMAGE (environment
// variable) names an image file; taking a picture then hands that file, else answers "cancelled" (null).
// LoadImageAtPath decodes an image file into a Texture2D.
using System.IO;
using UnityEngine;

public static class NativeCamera
{
	public enum Permission { Denied = 0, Granted = 1, ShouldAsk = 2 }
	public enum PreferredCamera { Default = -1, Rear = 0, Front = 1 }
	public delegate void CameraCallback(string path);

	public static bool DeviceHasCamera() => NativeGallery.SettingFile("APP_CAMERA_IMAGE") != null;

	public static Permission TakePicture(CameraCallback callback, int maxSize = -1, bool saveAsJPEG = true, PreferredCamera preferredCamera = PreferredCamera.Default)
	{
		callback?.Invoke(NativeGallery.SettingFile("APP_CAMERA_IMAGE"));
		return Permission.Granted;
	}

	/// The image scaled down (keeping its ratio) so neither side passes maxSize; null if it can't be read.
	public static Texture2D LoadImageAtPath(string imagePath, int maxSize = -1, bool markTextureNonReadable = true, bool generateMipmaps = true, bool linearColorSpace = false)
	{
		if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return null;
		var tex = new Texture2D(2, 2);
		if (!tex.LoadImage(File.ReadAllBytes(imagePath))) return null;
		if (maxSize > 0 && Mathf.Max(tex.width, tex.height) > maxSize)
		{
			float k = maxSize / (float)Mathf.Max(tex.width, tex.height);
			int w = Mathf.Max(1, Mathf.RoundToInt(tex.width * k)), h = Mathf.Max(1, Mathf.RoundToInt(tex.height * k));
			var scaled = new Texture2D(w, h);
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++) scaled.SetPixel(x, y, tex.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h));
			scaled.Apply();
			tex = scaled;
		}
		return tex;
	}
}
