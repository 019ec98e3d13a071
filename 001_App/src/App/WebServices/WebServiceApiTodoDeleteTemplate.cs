namespace App.WebServices
{
	public class WebServiceApiTodoDeleteTemplate : WebServiceApiTodoTemplateBase
	{
		public WebServiceApiTodoDeleteTemplate(string token, string id) : base(token)
		{
			_requestType = RequestType.DELETE;
			URL = URL + "/" + id;
		}
	}
}
