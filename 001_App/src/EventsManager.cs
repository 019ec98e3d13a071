/*
 * Posts an event of one of four kinds, with a data dictionary, to the server, naming it by its
 * enum name, on a coroutine of this component so the caller doesn't wait.
 */
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.WebServices;
using UnityEngine;

public class EventsManager : MonoBehaviour
{
    public enum EventType
    {
        EMOTION,
        TALK,
        WIDGET_OPENED,
        WIDGET_CLOSED
    }

    public void SendEvent(EventType eventType, Dictionary<string, object> data)
    {
        StartCoroutine(SendEventEnum(eventType, data));
    }

    private IEnumerator SendEventEnum(EventType eventType, Dictionary<string, object> data)
    {
        // The coroutine runs up to its first yield during SendEvent, so the token is read at the
        // time of the call.
        var ws = new WebServiceApiEventsCreate(
            AppManager.instance.userManager.token, 
            eventType.ToString(),
            data
        );
        yield return ws.Run();
    }
}
