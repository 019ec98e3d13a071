/*
 * Adds an item to a template via POST to its /items path. Title is always sent; notes, position
 * and is_important are added only when provided, the nullable types keeping an unset position
 * apart from position 0.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTodoCreateTemplateItem : WebServiceApiTodoTemplateBase
	{
		public WebServiceApiTodoCreateTemplateItem(string token, string templateId, string title, string notes = null, int? position = null, bool? isImportant = null) : base(token)
		{
			URL = URL + "/" + templateId + "/items";
			_requestType = RequestType.POST;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["title"] = title;
			if (notes != null) dic["notes"] = notes;
			if (position.HasValue) dic["position"] = position.Value;
			if (isImportant.HasValue) dic["is_important"] = isImportant.Value;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
