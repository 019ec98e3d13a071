/*
 * PATCHes a list's /items/reorder path with item_ids in the given order. Ids failing int.TryParse
 * are dropped instead of throwing and a null list gives an empty array, so ["4","x","2"] sends
 * [4,2].
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTodoReorderItems : WebServiceApiTodoBase
	{
		public WebServiceApiTodoReorderItems(string token, string todoListId, List<string> orderedItemIds) : base(token)
		{
			_requestType = RequestType.PATCH;
			URL = URL + "/" + todoListId + "/items/reorder";

			List<object> ids = new List<object>();
			if (orderedItemIds != null)
			{
				foreach (var id in orderedItemIds)
				{
					if (int.TryParse(id, out int val)) ids.Add(val);
				}
			}

			var dic = new Dictionary<string, object>();
			dic["item_ids"] = ids;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
