/*
 * POSTs pseudo, email and password as JSON to /register; no token is set, so failures come back
 * directly without the refresh-on-401 replay.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{

	public class WebServiceRegister : WebServiceBase
	{
		public WebServiceRegister(string pseudo, string email, string pass)
		{
			_requestType = RequestType.POST;
			URL += "/register";

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["pseudo"] = pseudo;
			dic["email"] = email;
			dic["password"] = pass;

			_requestPostData = JSON.Serialize(dic);
		}
	}

}
