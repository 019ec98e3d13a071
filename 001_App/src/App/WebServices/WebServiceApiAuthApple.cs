using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	/// <summary>
	/// UC8 : POST /auth/apple. Envoie l'identityToken Apple + nonce brut.
	/// Code, nom et email ne sont envoyés que s'ils sont renseignés.
	/// </summary>
	public class WebServiceApiAuthApple : WebServiceBase
	{
		public WebServiceApiAuthApple(
			string idToken,
			string nonceRaw,
			string authorizationCode = null,
			string name = null,
			string email = null)
		{
			_requestType = RequestType.POST;
			URL += "/auth/apple";
			// A 401 here means the Apple credentials were rejected; refreshing an app session
			// would be pointless.
			_skipRefreshOn401 = true;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["id_token"] = idToken;
			dic["nonce_raw"] = nonceRaw;
			// Empty strings are treated like null and omitted. Apple may supply name and email
			// only on first sign-in.
			if (!string.IsNullOrEmpty(authorizationCode)) dic["authorization_code"] = authorizationCode;
			if (!string.IsNullOrEmpty(name)) dic["name"] = name;
			if (!string.IsNullOrEmpty(email)) dic["email"] = email;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
