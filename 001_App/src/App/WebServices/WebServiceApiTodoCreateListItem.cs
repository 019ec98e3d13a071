/*
 * Adds an item by POSTing to the list's /items path; every new item is sent with is_done false,
 * alongside title, description and is_important, which defaults to false.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{

	public class WebServiceApiTodoCreateListItem : WebServiceApiTodoBase
	{
		public WebServiceApiTodoCreateListItem(string token, string todoListId, string title, string desc, bool isImportant = false) : base(token)
		{
			
			URL = URL + "/" + todoListId + "/items";

			_requestType = RequestType.POST;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["title"] = title;
			dic["description"] = desc;
			dic["is_done"] = false;
			dic["is_important"] = isImportant;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
