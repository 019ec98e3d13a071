namespace App.WebServices
{
	/// <summary>
	/// Endpoints consentement wellness côté client.
	///
	/// Base path : URL de l'API + <c>/wellness</c>.
	/// </summary>
	public class WebServiceApiWellnessBase : WebServiceApiBase
	{
		/// <summary>
		/// Appends "/wellness" for the consent routes, which add "/consent".
		/// </summary>
		public WebServiceApiWellnessBase(string token) : base(token)
		{
			URL += "/wellness";
		}
	}
}
