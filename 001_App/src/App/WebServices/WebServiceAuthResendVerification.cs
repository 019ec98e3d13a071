/*
 * Posts the identifier to /auth/resend-verification with no token: the parameterless base
 * constructor leaves it null, so no Authorization header is added and Run never takes its
 * refresh-on-401 path.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	/// <summary>
	/// POST /auth/resend-verification — { identifier }.
	/// </summary>
	public class WebServiceAuthResendVerification : WebServiceBase
	{
		public WebServiceAuthResendVerification(string identifier)
		{
			_requestType = RequestType.POST;
			URL += "/auth/resend-verification";

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["identifier"] = identifier;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
