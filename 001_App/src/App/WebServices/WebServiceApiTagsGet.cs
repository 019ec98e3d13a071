/*
 * Issues a plain GET on the tags route with no request body.
 */
namespace App.WebServices
{
	public class WebServiceApiTagsGet : WebServiceApiTagsBase
	{
		public WebServiceApiTagsGet(string token) : base(token)
		{
			_requestType = RequestType.GET;
		}
	}
}
