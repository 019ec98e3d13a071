using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	/// <summary>
	/// UC8 : POST /auth/logout. Révoque côté serveur le refresh token transmis dans le body.
	/// Skip le refresh on 401 : si on a déjà rejeté le token, on ne le ré-essaye pas.
	/// </summary>
	public class WebServiceApiAuthLogout : WebServiceBase
	{
		/// <summary>
		/// The refresh token travels in the body. No refresh is attempted on 401, so logout cannot
		/// loop.
		/// </summary>
		public WebServiceApiAuthLogout(string refreshToken)
		{
			_requestType = RequestType.POST;
			URL += "/auth/logout";
			_skipRefreshOn401 = true;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["refresh_token"] = refreshToken;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
