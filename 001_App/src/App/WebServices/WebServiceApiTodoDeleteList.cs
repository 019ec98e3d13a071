namespace App.WebServices
{
	public class WebServiceApiTodoDeleteList : WebServiceApiTodoBase
	{
		/// <summary>
		/// Deletes a list by id, appended to the path unescaped.
		/// </summary>
		public WebServiceApiTodoDeleteList(string token, string id) : base(token)
		{
			_requestType = RequestType.DELETE;
			URL = URL + "/" + id;
		}
	}

}
