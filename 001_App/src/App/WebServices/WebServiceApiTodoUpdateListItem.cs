/*
 * PATCHes one list item. Title, notes and is_important are always in the body; is_done only when
 * isDone has a value, and calendar_event_id only when the id string is non-empty, parsed to an
 * integer. The text field here is notes, where list creation uses description.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{

	public class WebServiceApiTodoUpdateListItem : WebServiceApiTodoBase
	{
		public WebServiceApiTodoUpdateListItem(string token, string todoListId, string id, string title, string notes, bool? isDone, string calendarEventId = null, bool isImportant = false) : base(token)
		{
			
			_requestType = RequestType.PATCH;
			URL = URL + "/" + todoListId + "/items/" + id;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["title"] = title;
			dic["notes"] = notes;
			if (isDone != null) dic["is_done"] = (bool) isDone;
			dic["is_important"] = isImportant;
			
			if (!string.IsNullOrEmpty(calendarEventId)) dic["calendar_event_id"] = int.Parse(calendarEventId);
			_requestPostData = JSON.Serialize(dic);
		}
	}

}
