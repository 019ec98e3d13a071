/*
 * Targets the admin users endpoint by appending a users segment to the admin path.
 */
namespace App.WebServices
{
    public class WebServiceAdminGetUsers : WebServiceAdminBase
    {
        public WebServiceAdminGetUsers(string token) : base(token)
        {
            URL += "/users";
        }
    }
}
