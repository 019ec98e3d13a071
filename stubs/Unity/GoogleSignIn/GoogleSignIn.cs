// Stand-in for the Google Sign-In Unity plug-in (namespace Google: GoogleSignIn,
// GoogleSignInConfiguration, GoogleSignInUser, GoogleSignInStatusCode). No device sign-in exists
// here: SignIn always fails with status ApiNotConnected ("unavailable").
using System;
using System.Threading.Tasks;

namespace Google
{
	public enum GoogleSignInStatusCode { SuccessCached = -1, Success = 0, ApiNotConnected = 1, Canceled = 2, Interrupted = 3, InvalidAccount = 4, Timeout = 5, DeveloperError = 6, InternalError = 7, NetworkError = 8, Error = 9 }

	public class GoogleSignInConfiguration
	{
		public string WebClientId;
		public bool RequestIdToken;
	}

	public class GoogleSignInUser
	{
		public string IdToken { get; internal set; }
	}

	public class GoogleSignIn
	{
		public class SignInException : Exception
		{
			public GoogleSignInStatusCode Status { get; }
			public SignInException(GoogleSignInStatusCode status) : base(status.ToString()) { Status = status; }
		}

		public static GoogleSignInConfiguration Configuration { get; set; }
		public static GoogleSignIn DefaultInstance { get; } = new GoogleSignIn();

		public Task<GoogleSignInUser> SignIn() =>
			Task.FromException<GoogleSignInUser>(new SignInException(GoogleSignInStatusCode.ApiNotConnected));
	}
}
