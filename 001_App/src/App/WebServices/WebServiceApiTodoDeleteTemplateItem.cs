/*
 * Sends DELETE for one template item at the template id, then /items/, then the item id.
 */
namespace App.WebServices
{
	public class WebServiceApiTodoDeleteTemplateItem : WebServiceApiTodoTemplateBase
	{
		public WebServiceApiTodoDeleteTemplateItem(string token, string templateId, string id) : base(token)
		{
			_requestType = RequestType.DELETE;
			URL = URL + "/" + templateId + "/items/" + id;
		}
	}
}
