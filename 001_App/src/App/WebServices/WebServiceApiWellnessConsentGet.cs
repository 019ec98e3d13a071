namespace App.WebServices
{
	/// <summary>GET /wellness/consent.
	/// Lit l'état du consentement wellness côté serveur.</summary>
	public class WebServiceApiWellnessConsentGet : WebServiceApiWellnessBase
	{
		/// <summary>
		/// Reads consent state with a GET on "/wellness/consent".
		/// </summary>
		public WebServiceApiWellnessConsentGet(string token) : base(token)
		{
			_requestType = RequestType.GET;
			URL += "/consent";
		}
	}

	/// <summary>PATCH /wellness/consent.
	/// Body : diff partiel de l'état du consentement (objet vide si null).</summary>
	public class WebServiceApiWellnessConsentPatch : WebServiceApiWellnessBase
	{
		/// <summary>
		/// A null diff is sent as "{}" so the PATCH body is always a JSON object.
		/// </summary>
		public WebServiceApiWellnessConsentPatch(string token, System.Collections.Generic.Dictionary<string, object> diff) : base(token)
		{
			_requestType = RequestType.PATCH;
			URL += "/consent";
			// Only the keys in diff are sent, so the server sees a partial update.
			_requestPostData = ExternalTools.Common.Tools.JSON.Serialize(diff ?? new System.Collections.Generic.Dictionary<string, object>());
		}
	}
}
