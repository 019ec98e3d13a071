/*
 * Fetches the ambiance list with a GET. GetAmbiances then reads the 'ambiances' array from the
 * JSON result.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiAmbianceGetList : WebServiceApiAmbianceBase
    {
        public WebServiceApiAmbianceGetList(string token) : base(token)
        {
            _requestType = RequestType.GET;
        }

        public List<object> GetAmbiances()
        {
            return DicTools.GetValueList(GetResultAsDic(), "ambiances");
        }
    }
}
