using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{

	public class WebServiceApiTodoCreateList : WebServiceApiTodoBase
	{
		/// <summary>
		/// Title, description and is_important are always sent; event id and colour only when
		/// non-null.
		/// </summary>
		public WebServiceApiTodoCreateList(string token, string title, string desc, string eventId = null, string color = null, bool isImportant = false) : base(token)
		{
			_requestType = RequestType.POST;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["title"] = title;
			dic["description"] = desc;
			// A non-numeric event id throws here; only null skips it.
			if (eventId != null) dic["calendar_event_id"] = int.Parse(eventId);
			if (color != null) dic["color"] = color;
			dic["is_important"] = isImportant;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
