// Stand-in for NativeGallery (yasirkula): no device gallery here. The image picker hands the file named by the
// setting APP_PICK_IMAGE (environment variable), else answers "cancelled" (null). Saving writes a PNG under
// persistentDataPath/Gallery/<album>/.
using System;
using System.IO;
using UnityEngine;

public static class NativeGallery
{
	public enum PermissionType { Read = 0, Write = 1 }
	[Flags] public enum MediaType { Image = 1, Video = 2, Audio = 4 }
	public enum Permission { Denied = 0, Granted = 1, ShouldAsk = 2 }
	public delegate void MediaPickCallback(string path);
	public delegate void MediaSaveCallback(bool success, string path);

	internal static string SettingFile(string name)
	{
		string path = Environment.GetEnvironmentVariable(name);
		return !string.IsNullOrEmpty(path) && File.Exists(path) ? Path.GetFullPath(path) : null;
	}

	public static bool CheckPermission(PermissionType permissionType, MediaType mediaTypes) => true;
	public static bool IsMediaPickerBusy() => false;

	public static Permission GetImageFromGallery(MediaPickCallback callback, string title = "", string mime = "image/*")
	{
		callback?.Invoke(SettingFile("APP_PICK_IMAGE"));
		return Permission.Granted;
	}

	public static Permission SaveImageToGallery(Texture2D image, string album, string filename, MediaSaveCallback callback = null)
	{
		string path = null;
		try
		{
			string dir = Path.Combine(Application.persistentDataPath, "Gallery", album ?? "");
			Directory.CreateDirectory(dir);
			path = Path.Combine(dir, string.IsNullOrEmpty(Path.GetExtension(filename)) ? filename + ".png" : filename);
			// Any file name gets PNG bytes here, even one ending in .jpg or .jpeg, whereas
			// NativeGallery encodes such names as JPEG.
			File.WriteAllBytes(path, image.EncodeToPNG());
		}
		catch (Exception e) { Debug.LogException(e); path = null; }
		callback?.Invoke(path != null, path);
		return Permission.Granted;
	}
}
