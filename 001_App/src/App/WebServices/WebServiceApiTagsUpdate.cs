/*
 * Sends PATCH to one tag's path with the same JSON fields as creation: category id parsed to an
 * integer, label, color and energy points, every field sent on every call.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTagsUpdate : WebServiceApiTagsBase
	{
		public WebServiceApiTagsUpdate(string token, string tagId, string categoryId, string name, string color, int energy) : base(token)
		{
			_requestType = RequestType.PATCH;
			URL = URL + "/" + tagId;
			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["category_id"] = int.Parse(categoryId);
			dic["label"] = name;
			dic["color"] = color;
			dic["energy_points"] = energy;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
