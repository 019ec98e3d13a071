namespace App.WebServices
{
    /// <summary>
    /// Root for establishment routes.
    /// </summary>
    public class WebServiceApiEstablishmentsBase : WebServiceApiBase
    {
        public WebServiceApiEstablishmentsBase(string token) : base(token)
        {
            URL += "/establishments";
        }
    }
}
