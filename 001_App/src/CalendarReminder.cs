/*
 * Wraps one event reminder, made of an id, a minute offset and a scope, read from a dictionary and
 * written back to one.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

public class CalendarReminder
{
    // Ex : "reminders": [{"id": "rem1","offset_minutes": 1440}]
    public const string KEY_ID = "id";

    // Ex : "reminders": [{"id": "rem1","offset_minutes": 1440}]
    public const string KEY_OFFSET_MINUTES = "offset_minutes";

    // Ex : "reminders": [{"id": "rem2","offset_minutes": 30, "scope": "include_followed"}]
    public const string KEY_SCOPE = "scope";

    public string id { get; private set; }

    public int offsetMinutes { get; private set; }

    public string scope { get; private set; }

    public CalendarReminder(Dictionary<string, object> dic)
    {
        UpdateData(dic);
    }

    public void UpdateData(Dictionary<string, object> dic)
    {
        // A null dictionary leaves the current values unchanged; when called from the constructor,
        // they stay null and 0.
        if (dic == null) return;

        id = DicTools.GetValueString(dic, KEY_ID);
        offsetMinutes = DicTools.GetValueInt32(dic, KEY_OFFSET_MINUTES);
        scope = DicTools.GetValueString(dic, KEY_SCOPE);
    }

    public Dictionary<string, object> GetDataAsDic()
    {
        Dictionary<string, object> dic = new Dictionary<string, object>();
        // An empty id or scope is omitted, while the offset is always written, even when it is 0.
        if (!string.IsNullOrEmpty(id)) dic[KEY_ID] = id;
        dic[KEY_OFFSET_MINUTES] = offsetMinutes;
        if (!string.IsNullOrEmpty(scope)) dic[KEY_SCOPE] = scope;
        return dic;
    }
}
