/*
 * Builds a GET on the documents path with the fixed query context=all, so the URL ends in
 * /documents?context=all.
 */
namespace App.WebServices
{
    public class WebServiceApiDocumentGetList : WebServiceApiDocumentBase
    {
        public WebServiceApiDocumentGetList(string token) : base(token)
        {
            _requestType = RequestType.GET;
            URL += "?context=all";
        }
    }
}
