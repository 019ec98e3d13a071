/*
 * Builds requests for the tags route: the base class appends /tags to the URL it inherits, and the
 * create request POSTs label, color, energy points and the category id parsed to an integer, where
 * a non-numeric or null id makes int.Parse throw in the constructor.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
	public class WebServiceApiTagsBase : WebServiceApiBase
	{
		public WebServiceApiTagsBase(string token) : base(token)
		{
			URL += "/tags";
		}
	}

	public class WebServiceApiTagsCreate : WebServiceApiTagsBase
	{
		public WebServiceApiTagsCreate(string token, string categoryId, string name, string color, int energy) : base(token)
		{
			_requestType = RequestType.POST;
			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic["category_id"] = int.Parse(categoryId);
			dic["label"] = name;
			dic["color"] = color;
			dic["energy_points"] = energy;
			_requestPostData = JSON.Serialize(dic);
		}
	}
}
