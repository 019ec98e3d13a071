namespace App.WebServices
{
	public class WebServiceApiTodoTemplateBase : WebServiceApiBase
	{
		public WebServiceApiTodoTemplateBase(string token) : base(token)
		{
			URL += "/todo/templates";
		}
	}
}
