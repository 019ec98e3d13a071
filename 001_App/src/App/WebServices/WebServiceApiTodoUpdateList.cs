using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{

	public class WebServiceApiTodoUpdateList : WebServiceApiTodoBase
	{
		/// <summary>
		/// Title, description and is_important are always sent, so false and null overwrite server
		/// values.
		/// </summary>
		public WebServiceApiTodoUpdateList(string token, string id, string title, string desc, string eventId = null, string color = null, bool isImportant = false) : base(token)
		{
			_requestType = RequestType.PATCH;
			URL = URL + "/" + id;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["title"] = title;
			dic["description"] = desc;
			// int.Parse throws on a non-numeric event id; null leaves the key out.
			if (eventId != null) dic["calendar_event_id"] = int.Parse(eventId);
			if (color != null) dic["color"] = color;
			dic["is_important"] = isImportant;
			_requestPostData = JSON.Serialize(dic);
		}
	}

}
