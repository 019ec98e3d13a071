// Stand-in for the device keychain plug-in SecureStorage (iOS Keychain, Android Keystore): a plain store kept in
// PlayerPrefs under its own key prefix and written at once, as a keychain write is.
using UnityEngine;

public static class SecureStorage
{
	const string PREFIX = "secure_storage.";

	public static void Set(string key, string value)
	{
		PlayerPrefs.SetString(PREFIX + key, value ?? string.Empty);
		PlayerPrefs.Save();
	}

	/// <summary>Null when nothing is stored under the key.</summary>
	public static string Get(string key)
	{
		return PlayerPrefs.HasKey(PREFIX + key) ? PlayerPrefs.GetString(PREFIX + key) : null;
	}
}
