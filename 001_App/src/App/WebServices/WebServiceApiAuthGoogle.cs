using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	/// <summary>
	/// UC8 : POST /auth/google. Envoie le Google ID token (JWT) obtenu par le GoogleSignIn SDK.
	/// Skip le refresh on 401 : si un 401 arrive ici c'est que le token Google est invalide.
	/// </summary>
	public class WebServiceApiAuthGoogle : WebServiceBase
	{
		/// <summary>
		/// Sign-in with no app token. The ID token is sent unchanged in the body.
		/// </summary>
		public WebServiceApiAuthGoogle(string idToken)
		{
			_requestType = RequestType.POST;
			URL += "/auth/google";
			// No session exists yet, so a 401 must surface to the caller instead of triggering a
			// refresh.
			_skipRefreshOn401 = true;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["id_token"] = idToken;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
