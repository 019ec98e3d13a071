/*
 * Builds a POST request to the annotation-scope endpoint of one calendar event, appending the path
 * to the base URL and sending the given dictionary as JSON.
 */
using System.Collections.Generic;
using App.WebServices;
using ExternalTools.Common.Tools;
using JetBrains.Annotations;

[UsedImplicitly]
public class WebServiceApiCalendarApplyAnnotationScope : WebServiceApiBase
{

    public WebServiceApiCalendarApplyAnnotationScope(string token, string eventId, Dictionary<string, object> dic) : base(token)
    {
        _requestType = RequestType.POST;
        URL += "/calendar/events/" + eventId + "/annotation-scope";
        _requestPostData = JSON.Serialize(dic);
    }
}
