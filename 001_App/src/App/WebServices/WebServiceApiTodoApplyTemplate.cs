using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTodoApplyTemplate : WebServiceApiTodoTemplateBase
	{
		/// <summary>
		/// Applies a template by POST to "/{templateId}/apply". A null argument leaves that key out
		/// of the body.
		/// </summary>
		public WebServiceApiTodoApplyTemplate(string token, string templateId, string title = null, string calendarEventId = null) : base(token)
		{
			URL = URL + "/" + templateId + "/apply";
			_requestType = RequestType.POST;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			if (title != null) dic["title"] = title;
			// A non-numeric event id makes int.Parse throw, while null skips the key.
			if (calendarEventId != null) dic["calendar_event_id"] = int.Parse(calendarEventId);
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
