/*
 * PATCHes one template item at the template id, /items/, then the item id. Only supplied fields
 * are sent: title and notes when not null, position and is_important when they have values, so
 * position 0 is still sent.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTodoUpdateTemplateItem : WebServiceApiTodoTemplateBase
	{
		public WebServiceApiTodoUpdateTemplateItem(string token, string templateId, string id, string title = null, string notes = null, int? position = null, bool? isImportant = null) : base(token)
		{
			_requestType = RequestType.PATCH;
			URL = URL + "/" + templateId + "/items/" + id;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			if (title != null) dic["title"] = title;
			if (notes != null) dic["notes"] = notes;
			if (position.HasValue) dic["position"] = position.Value;
			if (isImportant.HasValue) dic["is_important"] = isImportant.Value;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
