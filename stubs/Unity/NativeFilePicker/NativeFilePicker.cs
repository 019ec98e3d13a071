// Stand-in for NativeFilePicker (yasirkula): no system picker here. PickFile hands the file named by the setting
// APP_PICK_FILE (environment variable), else answers "cancelled" (null).
public static class NativeFilePicker
{
	public enum Permission { Denied = 0, Granted = 1, ShouldAsk = 2 }
	public delegate void FilePickedCallback(string path);

	public static Permission PickFile(FilePickedCallback callback, params string[] allowedFileTypes)
	{
		callback?.Invoke(NativeGallery.SettingFile("APP_PICK_FILE"));
		return Permission.Granted;
	}
}
