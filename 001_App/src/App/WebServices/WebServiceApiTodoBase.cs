namespace App.WebServices
{
	public class WebServiceApiTodoBase : WebServiceApiBase
	{
		public WebServiceApiTodoBase(string token) : base(token)
		{
			URL += "/todo/lists";
		}
	}
}
