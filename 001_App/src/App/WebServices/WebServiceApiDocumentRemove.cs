/*
 * Builds a DELETE for one document by appending the id to the documents path; for example, id 42
 * gives /documents/42.
 */
namespace App.WebServices
{
    public class WebServiceApiDocumentRemove : WebServiceApiDocumentBase
    {
        public WebServiceApiDocumentRemove(string token, string id) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL += "/" + id;
        }
    }
}
