using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTodoReorderLists : WebServiceApiTodoBase
	{
		/// <summary>
		/// PATCH "/reorder" with the list order; the body key is list_ids.
		/// </summary>
		public WebServiceApiTodoReorderLists(string token, List<string> orderedListIds) : base(token)
		{
			_requestType = RequestType.PATCH;
			URL = URL + "/reorder";

			List<object> ids = new List<object>();
			if (orderedListIds != null)
			{
				foreach (var id in orderedListIds)
				{
					// Non-numeric ids are skipped, so the server may receive fewer ids than were
					// passed.
					if (int.TryParse(id, out int val)) ids.Add(val);
				}
			}
			var dic = new Dictionary<string, object>();
			dic["list_ids"] = ids;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
