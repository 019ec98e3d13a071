namespace App.WebServices
{
    /// <summary>
    /// Documents of the current user's establishment, fetched with the base's default request type.
    /// </summary>
    public class WebServiceApiEstablishmentsGetMyDocuments : WebServiceApiEstablishmentsBase
    {
        public WebServiceApiEstablishmentsGetMyDocuments(string token) : base(token)
        {
            URL += "/me/documents";
        }
    }
}
