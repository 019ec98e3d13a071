/*
 * Sends DELETE for one list item at the list id, then /items/, then the item id.
 */
namespace App.WebServices
{

	public class WebServiceApiTodoDeleteListItem : WebServiceApiTodoBase
	{
		public WebServiceApiTodoDeleteListItem(string token, string todoListId, string id) : base(token)
		{
			_requestType = RequestType.DELETE;
			URL = URL + "/" + todoListId + "/items/" + id;
		}
	}

}
