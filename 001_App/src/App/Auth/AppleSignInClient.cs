/*
 * Exposes an Apple Sign-In entry point as a Unity component whose coroutine reports one error
 * result and ends, with IsAvailable fixed at false. AppleSignInResult carries either the token
 * fields or an error code.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace App.Auth {
public class AppleSignInClient : MonoBehaviour {
	public static bool IsAvailable => false;

	void Awake() { }
	void Update() { }

	public IEnumerator SignInEnum(Action<AppleSignInResult> onResult) {
		// The callback runs on the coroutine's first step, before it finishes, so callers get
		// their result without waiting a frame.
		onResult?.Invoke(AppleSignInResult.Error("plugin_not_installed"));
		yield break;
	}

	/// <summary>
	/// Encodes 32 random bytes as URL-safe base64: '+' becomes '-', '/' becomes '_', and the single
	/// trailing '=' is trimmed, giving 43 characters.
	/// </summary>
	static string GenerateNonce() {
		byte[] bytes = new byte[32];
		using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
			rng.GetBytes(bytes);
		}
		return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
	}

	/// <summary>
	/// Returns the SHA-256 digest of the UTF-8 bytes as 64 lowercase hex characters, two per byte.
	/// </summary>
	static string Sha256Hex(string input) {
		using (SHA256 sha = SHA256.Create()) {
			byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
			StringBuilder sb = new StringBuilder(hash.Length * 2);
			foreach (byte b in hash) {
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}
	}
}

/// <summary>
/// Result of an Apple Sign-In flow attempt.
/// </summary>
public struct AppleSignInResult {
	public bool ok;
	public string idToken;
	public string nonceRaw;
	public string authorizationCode;
	public string name;
	public string email;
	public string errorCode;

	/// <summary>
	/// Only ok and errorCode are set; every token and profile field stays null.
	/// </summary>
	public static AppleSignInResult Error(string code) =>
		new AppleSignInResult { ok = false, errorCode = code };
}
}
