namespace App.WebServices
{
	public class WebServiceApiTodoGetTemplates : WebServiceApiTodoTemplateBase
	{
		/// <summary>
		/// Same as the list fetch: items are inlined unless withItems is false.
		/// </summary>
		public WebServiceApiTodoGetTemplates(string token, bool withItems = true) : base(token)
		{
			if (withItems) URL += "?include_items=true";
		}
	}
}
