using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTodoCreateTemplate : WebServiceApiTodoTemplateBase
	{
		/// <summary>
		/// Nullable arguments keep unset keys out of the body so the server keeps its own defaults.
		/// </summary>
		public WebServiceApiTodoCreateTemplate(string token, string title, string desc = null, bool? isImportant = null) : base(token)
		{
			_requestType = RequestType.POST;

			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["title"] = title;
			if (desc != null) dic["description"] = desc;
			if (isImportant.HasValue) dic["is_important"] = isImportant.Value;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
