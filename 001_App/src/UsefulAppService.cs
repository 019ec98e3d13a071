/*
 * Fetches the useful-app lists from a web service and caches them in static fields, so all callers
 * share them. RefreshEnum is a coroutine that skips the request while data is younger than five
 * minutes or a failure is younger than one minute. Callers that arrive during a fetch wait for it
 * instead of starting another. Parse turns the JSON answer into lists keyed by widget name, and
 * TryGet then hands a widget its list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Help;
using App.Managers;
using App.WebServices;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using UnityEngine;

public static class UsefulAppService
{
    /// <summary>
    /// Null until the first successful parse; replaced whole on each later success.
    /// </summary>
    private static Dictionary<string, List<Item>> _widgets = null;
    /// <summary>
    /// Both times are realtimeSinceStartup seconds, and -1 means the event has not happened; a
    /// success resets the failure time.
    /// </summary>
    private static float _fetchedAt = -1f;
    private static float _failedAt = -1f;
    private static bool _fetching = false;
    private const float TTL_SECONDS = 300f;
    private const float ERROR_RETRY_SECONDS = 60f;

    private static string Platform { get { return "android"; } }

    public class Item
    {
        public string name;
        public string descriptionFr;
        public string descriptionEn;
        public string iconUrl;
        public string url;
    }

    /// <summary>
    /// Returns false before any successful fetch or for a null or empty key. Once data exists, a
    /// key the server did not send yields true with an empty list, so the widget shows no apps
    /// rather than its assets.
    /// </summary>
    public static bool TryGet(string widget, out List<Item> items)
    {
        items = null;
        if (_widgets == null || string.IsNullOrEmpty(widget))
        {
            return false;
        }
        if (!_widgets.TryGetValue(widget, out items))
        {
            items = new List<Item>();
        }
        return true;
    }

    public static IEnumerator RefreshEnum(Action<bool> done)
    {
        float now = Time.realtimeSinceStartup;
        // E.g. fetched at 100 s and called at 350 s: 250 s is under the 300 s TTL, so no request
        // is made and done gets false.
        bool fresh = _fetchedAt >= 0f && now - _fetchedAt < TTL_SECONDS;
        bool backingOffAfterFailure = _failedAt >= 0f && now - _failedAt < ERROR_RETRY_SECONDS;
        if (fresh || backingOffAfterFailure)
        {
            done?.Invoke(false);
            yield break;
        }
        if (_fetching)
        {
            while (_fetching) yield return null;
            // Reports true only if the fetch it waited on succeeded after this call began.
            done?.Invoke(_fetchedAt >= now);
            yield break;
        }

        _fetching = true;
        WebServiceApiUsefulApps ws = new WebServiceApiUsefulApps(Platform);
        yield return ws.Run(0);
        _fetching = false;

        Dictionary<string, List<Item>> parsed = ws.hasFailed ? null : Parse(ws.response);
        if (parsed == null)
        {
            _failedAt = Time.realtimeSinceStartup;
            done?.Invoke(false);
            yield break;
        }
        _widgets = parsed;
        _fetchedAt = Time.realtimeSinceStartup;
        _failedAt = -1f;
        done?.Invoke(true);
    }

    public static string Description(Item item)
    {
        // English text is used only for English, and only when present; every other language gets
        // French, falling back to English when French is empty.
        if (L.CurrentLanguage.m_eLang == SystemLanguage.English && !string.IsNullOrEmpty(item.descriptionEn))
        {
            return item.descriptionEn;
        }
        return !string.IsNullOrEmpty(item.descriptionFr) ? item.descriptionFr : item.descriptionEn;
    }

    private static Dictionary<string, List<Item>> Parse(string response)
    {
        try
        {
            Dictionary<string, object> root = JSON.Deserialize(response) as Dictionary<string, object>;
            object widgetsNode;
            Dictionary<string, object> widgets;
            if (root == null || !root.TryGetValue("widgets", out widgetsNode)
                || (widgets = widgetsNode as Dictionary<string, object>) == null)
            {
                throw new FormatException("no widgets");
            }
            Dictionary<string, List<Item>> result = new Dictionary<string, List<Item>>();
            foreach (KeyValuePair<string, object> widgetEntry in widgets)
            {
                List<Item> list = new List<Item>();
                List<object> apps = widgetEntry.Value as List<object>;
                if (apps != null)
                {
                    foreach (object node in apps)
                    {
                        Dictionary<string, object> d = node as Dictionary<string, object>;
                        if (d == null)
                        {
                            continue;
                        }
                        Item item = new Item
                        {
                            name = Str(d, "name"),
                            descriptionFr = Str(d, "description_fr"),
                            descriptionEn = Str(d, "description_en"),
                            iconUrl = HelpTopicService.AbsoluteUrl(Str(d, "icon_url")),
                            url = Str(d, "url")
                        };
                        // Entries without a link are dropped, and entries that are not objects are
                        // skipped above.
                        if (!string.IsNullOrEmpty(item.url))
                        {
                            list.Add(item);
                        }
                    }
                }
                result[widgetEntry.Key] = list;
            }
            return result;
        }
        catch (Exception e)
        {
            // Any parse error counts as a failed fetch, which starts the one-minute backoff.
            Debug.LogWarning("[UsefulAppService] Bad answer: " + e.Message);
            return null;
        }
    }

    private static string Str(Dictionary<string, object> d, string key)
    {
        object v;
        return d.TryGetValue(key, out v) && v != null ? v.ToString() : string.Empty;
    }
}
