/*
 * Builds a POST request to the annotation-scope reset endpoint of one calendar event, sending a
 * JSON body whose only field, "scope", holds the given value.
 */
using System.Collections.Generic;
using App.WebServices;
using ExternalTools.Common.Tools;
using JetBrains.Annotations;

[UsedImplicitly]
public class WebServiceApiCalendarResetAnnotationScope : WebServiceApiBase
{

    public WebServiceApiCalendarResetAnnotationScope(string token, string eventId, string scope) : base(token)
    {
        _requestType = RequestType.POST;
        URL += "/calendar/events/" + eventId + "/annotation-scope/reset";
        var dic = new Dictionary<string, object> { ["scope"] = scope };
        _requestPostData = JSON.Serialize(dic);
    }
}
