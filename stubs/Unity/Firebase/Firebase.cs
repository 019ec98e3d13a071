// Stand-in for the Firebase Unity SDK (Firebase, Firebase.Messaging): there is no push service here, so the
// dependency check answers Available at once, the permission request completes, and the token/message events
// never fire on their own.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Firebase
{
	public enum DependencyStatus { Available, UnavailableDisabled, UnavailableInvalid, UnavilableMissing, UnavailablePermission, UnavailableUpdaterequired, UnavailableUpdating, UnavailableOther }

	public sealed class AppOptions
	{
		public string ProjectId { get; set; } = "";
	}

	public sealed class FirebaseApp
	{
		private static FirebaseApp s_Default;
		public static FirebaseApp DefaultInstance => s_Default ?? (s_Default = new FirebaseApp());
		public AppOptions Options { get; } = new AppOptions();
		public string Name => "__FIRAPP_DEFAULT";
		public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(DependencyStatus.Available);
	}
}

namespace Firebase.Messaging
{
	public sealed class FirebaseMessage
	{
		public IDictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
		public bool NotificationOpened { get; set; }
		public string MessageId { get; set; }
		public string From { get; set; }
	}

	public sealed class TokenReceivedEventArgs : EventArgs
	{
		public TokenReceivedEventArgs(string token) { Token = token; }
		public string Token { get; }
	}

	public sealed class MessageReceivedEventArgs : EventArgs
	{
		public MessageReceivedEventArgs(FirebaseMessage message) { Message = message; }
		public FirebaseMessage Message { get; }
	}

	public static class FirebaseMessaging
	{
		public static event EventHandler<TokenReceivedEventArgs> TokenReceived;
		public static event EventHandler<MessageReceivedEventArgs> MessageReceived;
		public static Task RequestPermissionAsync() => Task.CompletedTask;
	}
}
