/*
 * GET of /startup without a token, built on the token-less base constructor.
 */
namespace App.WebServices
{

    public class WebServiceGetStartupInfo: WebServiceBase
    {
		public WebServiceGetStartupInfo()
		{
			_requestType = RequestType.GET;
			URL += "/startup";
		}
	}

}
