using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	/// <summary>
	/// UC8 mobile : POST /auth/refresh. Body JSON { refresh_token }.
	/// Skip le mécanisme de refresh-on-401 (sinon boucle), timeout court (8s).
	/// </summary>
	public class WebServiceApiAuthRefresh : WebServiceBase
	{
		/// <summary>
		/// Must skip refresh-on-401, otherwise a failed refresh would trigger another refresh.
		/// </summary>
		public WebServiceApiAuthRefresh(string refreshToken)
		{
			_requestType = RequestType.POST;
			URL += "/auth/refresh";
			_skipRefreshOn401 = true;
			// Short timeout so a stalled refresh does not hold the replayed request for the
			// default 30 s.
			_timeoutSeconds = 8;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["refresh_token"] = refreshToken;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
