/*
 * PATCHes one template by id as a partial update: each of title, description and is_important is
 * included only when supplied, so a call with just an id serializes an empty dictionary.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTodoUpdateTemplate : WebServiceApiTodoTemplateBase
	{
		public WebServiceApiTodoUpdateTemplate(string token, string id, string title = null, string desc = null, bool? isImportant = null) : base(token)
		{
			_requestType = RequestType.PATCH;
			URL = URL + "/" + id;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			if (title != null) dic["title"] = title;
			if (desc != null) dic["description"] = desc;
			if (isImportant.HasValue) dic["is_important"] = isImportant.Value;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
