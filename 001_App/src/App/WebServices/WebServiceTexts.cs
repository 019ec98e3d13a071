/*
 * GETs /texts with a 5-second timeout; a non-empty since value is URL-escaped and added as the
 * since query parameter.
 */
using UnityEngine.Networking;

namespace App.WebServices
{
	public class WebServiceTexts : WebServiceApiBase
	{
		public WebServiceTexts(string token, string since) : base(token)
		{
			_requestType = RequestType.GET;
			_timeoutSeconds = 5;

			string fullUrl = URL + "/texts";
			if (!string.IsNullOrEmpty(since))
			{
				fullUrl += "?since=" + UnityWebRequest.EscapeURL(since);
			}

			URL = fullUrl;
		}
	}
}
