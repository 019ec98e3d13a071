namespace App.WebServices
{
    /// <summary>
    /// Root for event routes.
    /// </summary>
    public class WebServiceApiEventsBase : WebServiceApiBase
    {
        public WebServiceApiEventsBase(string token) : base(token)
        {
            URL += "/events";
        }
    }
}
