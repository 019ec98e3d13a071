/*
 * Posts the identifier to /auth/forgot with no token: the parameterless base constructor leaves it
 * null, so no Authorization header is added.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	/// <summary>
	/// POST /auth/forgot — { identifier }.
	/// </summary>
	public class WebServiceAuthForgot : WebServiceBase
	{
		public WebServiceAuthForgot(string identifier)
		{
			_requestType = RequestType.POST;
			URL += "/auth/forgot";

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["identifier"] = identifier;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
