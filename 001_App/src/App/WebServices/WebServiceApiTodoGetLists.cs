namespace App.WebServices
{

	public class WebServiceApiTodoGetLists : WebServiceApiTodoBase
	{
		/// <summary>
		/// With withItems true (the default) the query asks for items inlined in each list.
		/// </summary>
		public WebServiceApiTodoGetLists(string token, bool withItems = true) : base(token)
		{
			if (withItems) URL += "?include_items=true";
		}
	}

}
