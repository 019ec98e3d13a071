/*
 * POSTs identifier and password as JSON to /login without a token, so a 401 here comes back as is,
 * with no refresh attempt.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{

	public class WebServiceLogin : WebServiceBase
	{
		public WebServiceLogin(string identifier, string pass)
		{
			_requestType = RequestType.POST;
			URL += "/login";

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["identifier"] = identifier;
			dic["password"] = pass;

			_requestPostData = JSON.Serialize(dic);
		}
	}

}
