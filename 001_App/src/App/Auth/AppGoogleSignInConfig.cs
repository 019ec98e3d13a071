/*
 * Holds the Google Sign-In client identifiers as constants; the web client ID is read through a
 * property that returns the shared constant.
 */
using UnityEngine;

namespace App.Auth {
	public static class AppGoogleSignInConfig {
		const string WEB_CLIENT_ID_COMMON = "YOUR_WEB_CLIENT_ID.apps.googleusercontent.com";

		public static string WEB_CLIENT_ID{
			get {
				return WEB_CLIENT_ID_COMMON;
			}
		}

		public const string IOS_CLIENT_ID = "YOUR_IOS_CLIENT_ID.apps.googleusercontent.com";
		public const string IOS_REVERSED_CLIENT_ID = "com.googleusercontent.apps.YOUR_IOS_CLIENT_ID";
	}
}
