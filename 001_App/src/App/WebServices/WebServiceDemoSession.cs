/*
 * Authenticated POST to /demo/session; the null body is sent as an empty string.
 */
namespace App.WebServices
{
	/// <summary>UC3 : POST /demo/session — body vide.</summary>
	public class WebServiceDemoSession : WebServiceApiBase
	{
		public WebServiceDemoSession(string token) : base(token)
		{
			_requestType = RequestType.POST;
			URL += "/demo/session";
		}
	}
}
