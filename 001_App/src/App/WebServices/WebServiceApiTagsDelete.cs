/*
 * Sends DELETE for one tag, its id appended as a path segment.
 */
namespace App.WebServices
{
	public class WebServiceApiTagsDelete : WebServiceApiTagsBase
	{
		public WebServiceApiTagsDelete(string token, string tagId) : base(token)
		{
			_requestType = RequestType.DELETE;
			URL = URL + "/" + tagId;
		}
	}
}
