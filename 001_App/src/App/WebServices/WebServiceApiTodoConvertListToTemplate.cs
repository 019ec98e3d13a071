/*
 * POSTs to a list's /to-template path; the title is put in the body only when not null, otherwise
 * an empty dictionary is serialized.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTodoConvertListToTemplate : WebServiceApiTodoBase
	{
		public WebServiceApiTodoConvertListToTemplate(string token, string listId, string title = null) : base(token)
		{
			URL = URL + "/" + listId + "/to-template";
			_requestType = RequestType.POST;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			if (title != null) dic["title"] = title;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
