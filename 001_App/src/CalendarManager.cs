/*
 * Keeps one account's calendar in memory and caches it on disk. Items are indexed two ways: in day
 * buckets keyed by the yyyy-MM-dd of startDateWithOverride, and by id. A separate list holds
 * calendar sources. Web service coroutines load sources and events into these indexes, and
 * PatchEventEnum sends edits to the server before updating the local copy. Every index change
 * marks the item's yyyy-MM month dirty and restarts a delayed save that rewrites only the dirty
 * month files in a per-account folder. SetAccount flushes that save, clears everything and reloads
 * the new account's months. Listeners learn of changes through onCalendarEventAction.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using UnityEngine;

using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;

using App.Managers;
using App.WebServices;

public class CalendarManager : MonoBehaviour
{
    /// <summary>
    /// Values passed to onCalendarEventAction. ITEM_INIT_DONE and NEED_UPDATED_VIEWS are raised
    /// with a null item; the other values carry the item concerned.
    /// </summary>
    public enum CalendarEvent
    {
        ITEM_INIT_DONE,
        ITEM_ADDED,
        ITEM_REMOVED,
        ITEM_UPDATED,
        ANNOTATION_UPDATED,
        NEED_UPDATED_VIEWS,
    }

    /// <summary>
    /// GetItems(date, period) builds lists only for Day and Week and returns null for Month and
    /// Year. GetFirstDate and GetValuesForGraphicFromItems also special-case only Day and Week.
    /// </summary>
    public enum Period
    {
        Day,
        Week,
        Month,
        Year,
    }

    /// <summary>
    /// 24 * 60 * 60 * 1000.
    /// </summary>
    public const long MILLISECONDS_BY_DAY = 86400000;
    public const int MINUTES_PER_HOUR = 60;
    public const int MINUTES_PER_DAY = 24 * MINUTES_PER_HOUR;
    public const int DAYS_PER_WEEK = 7;

    /// <summary>
    /// Sampled by GetDefaultColorFromMinute, where minute 0 of the day maps to 0 and minute 1439
    /// maps to 1.
    /// </summary>
    [SerializeField]
    Gradient _colorByMinute;

    /// <summary>
    /// Day buckets keyed by GetKeyFromDate(startDateWithOverride). When an item's start can change,
    /// it must be removed before the change and added back after it, so that it lands in the right
    /// bucket. Buckets are never deleted except by ResetItems, so a bucket may be an empty list.
    /// </summary>
    Dictionary<string, List<CalendarItem>> _itemsByDay;
    /// <summary>
    /// Holds only items with a non-empty id. Items without an id are reachable only through the day
    /// buckets. If two instances share an id, the last one added wins.
    /// </summary>
    Dictionary<string, CalendarItem> _itemsById;
    List<CalendarSource> _sources;
    /// <summary>
    /// Zero or below means no account. SaveToDisk writes nothing then, and LoadFromDisk is not
    /// called. The value also names the cache subfolder "u" + id.
    /// </summary>
    int _accountId = 0;
    /// <summary>
    /// Month keys (yyyy-MM) whose cache files must be rewritten. The set is cleared only after a
    /// complete save or after a load.
    /// </summary>
    HashSet<string> _dirtyMonths = new HashSet<string>();

    private const string CACHE_FOLDER = "CalendarCache";
    /// <summary>
    /// Seconds. Each ScheduleSaveToDisk restarts the timer, so a burst of changes is written once,
    /// two seconds after the last change.
    /// </summary>
    private const float SAVE_DELAY = 2f;

    // -------------------------------------------------------------------------
    public List<CalendarSource> sources
    {
        get
        {
            return _sources;
        }
    }

    /// <summary>
    /// Returns a new list, so callers may iterate it while items are added or removed. Returns null
    /// only when the id index has not been created.
    /// </summary>
    public IEnumerable<CalendarItem> allItems
    {
        get
        {
            if (_itemsById == null)
                return null;
            return new List<CalendarItem>(_itemsById.Values);
        }
    }

    public event Action<CalendarEvent, CalendarItem> onCalendarEventAction;

    // -------------------------------------------------------------------------
    public static string ConvertTimeInSecond(float timeInSecond, bool showSeconds = false)
    {
        int minutes = Mathf.FloorToInt((timeInSecond % 3600) / 60);
        int hour = Mathf.FloorToInt(timeInSecond / 3600);
        if (showSeconds)
        {
            int seconds = Mathf.FloorToInt(timeInSecond % 60);
            return string.Format("{0:00}:{1:00}:{2:00}", hour, minutes, seconds);
        }
        else
        {
            return string.Format("{0:00}:{1:00}", hour, minutes);
        }
    }

    // -------------------------------------------------------------------------
    public IEnumerator FetchSourcesEnum()
    {
        string token = AppManager.instance.userManager.token;
        WebServiceApiCalendarGetSources ws = new WebServiceApiCalendarGetSources(token);
        yield return ws.Run();
        if (!ws.hasFailed)
        {
            InitSources(ws.GetResultAsList());
        }
    }

    /// <summary>
    /// Passes the requested range to the merging InitItems overload, so cached items outside
    /// from..to are kept. Unlike InitItems, notify defaults to false here.
    /// </summary>
    public IEnumerator FetchEventsEnum(DateTime from, DateTime to, bool notify = false)
    {
        string token = AppManager.instance.userManager.token;
        WebServiceApiCalendarGetEvents ws = new WebServiceApiCalendarGetEvents(token, from, to);
        yield return ws.Run();
        if (!ws.hasFailed)
        {
            InitItems(ws.GetResultAsList(), from, to, notify);
        }
    }

    /// <summary>
    /// Replaces the whole list. A null list leaves an empty list, not null.
    /// </summary>
    public void InitSources(List<object> list)
    {
        _sources = new List<CalendarSource>();
        if (list != null)
        {
            foreach (object item in list)
            {
                _sources.Add(new CalendarSource(item as Dictionary<string, object>));
            }
        }
    }

    /// <summary>
    /// Appends without checking whether a source with the same id already exists.
    /// </summary>
    public CalendarSource AddSource(Dictionary<string, object> dic)
    {
        if (dic == null)
            return null;
        if (_sources == null)
            _sources = new List<CalendarSource>();
        CalendarSource source = new CalendarSource(dic);
        _sources.Add(source);
        return source;
    }

    public void RemoveSource(CalendarSource source)
    {
        if (_sources != null && _sources.Contains(source))
        {
            _sources.Remove(source);
        }
    }

    /// <summary>
    /// Linear scan that returns the first source with a matching id. Returns null when there are no
    /// sources or no match.
    /// </summary>
    public CalendarSource GetSourceFromId(string id)
    {
        if (_sources != null)
        {
            foreach (CalendarSource source in _sources)
            {
                if (source.id == id)
                    return source;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first matching source only, even if several sources share the provider.
    /// </summary>
    public CalendarSource GetSourceFromProvider(string provider)
    {
        if (_sources != null)
        {
            foreach (CalendarSource source in _sources)
            {
                if (source.provider == provider)
                    return source;
            }
        }
        return null;
    }

    // -------------------------------------------------------------------------
    public void SetAccount(int userId)
    {
        if (userId == _accountId)
            return;

        // A pending save must run before _accountId changes, because SaveToDisk picks its folder
        // from _accountId. Run later, it would write the old account's months into the new
        // account's folder.
        if (IsInvoking(nameof(SaveToDisk)))
        {
            CancelInvoke(nameof(SaveToDisk));
            SaveToDisk();
        }

        // Clearing the dirty months stops any months of the old account from being saved under the
        // new id.
        _dirtyMonths.Clear();
        ResetItems();
        _sources = new List<CalendarSource>();
        _accountId = userId;

        // For an id of zero or below the manager stays empty, which acts as a logged-out state.
        if (userId > 0)
        {
            // LoadFromDisk merges into the indexes, which ResetItems has just emptied.
            LoadFromDisk();
        }

        // Raised on every actual account change, including logout, so views can redraw from the
        // new contents.
        onCalendarEventAction?.Invoke(CalendarEvent.ITEM_INIT_DONE, null);
    }
    
    /// <summary>
    /// Clears the existing dictionaries in place rather than replacing them. Sources and dirty
    /// months are left alone. Lists that GetItemsForDay handed out earlier are detached from the
    /// index but not emptied.
    /// </summary>
    public void ResetItems()
    {
        if (_itemsByDay != null)
        {
            _itemsByDay.Clear();
        }
        else
        {
            _itemsByDay = new Dictionary<string, List<CalendarItem>>();
        }

        if (_itemsById != null)
        {
            _itemsById.Clear();
        }
        else
        {
            _itemsById = new Dictionary<string, CalendarItem>();
        }
    }

    /// <summary>
    /// Replaces every item at once. First it marks the month of each current item dirty, so
    /// SaveToDisk rewrites those files or deletes them if they end up empty. Without this, months
    /// that no longer have items would keep stale cache files.
    /// </summary>
    public void InitItems(List<object> list, bool notify = true)
    {
        if (_itemsByDay != null)
        {
            foreach (List<CalendarItem> items in _itemsByDay.Values)
            {
                foreach (CalendarItem item in items)
                {
                    MarkMonthDirty(item);
                }
            }
        }
        ResetItems();
        if (list != null && list.Count > 0)
        {
            foreach (object item in list)
            {
                // An entry that is not a dictionary is passed to the constructor as null.
                CalendarItem calendarItem = new CalendarItem(item as Dictionary<string, object>);
                AddItem(calendarItem, false);
            }
        }
        if (notify)
        {
            onCalendarEventAction?.Invoke(CalendarEvent.ITEM_INIT_DONE, null);
        }
        ScheduleSaveToDisk();
    }

    /// <summary>
    /// Merges a server result for one date range into the cache. It takes the items currently in
    /// the range, then updates entries whose id is already known (anywhere, not just in the range)
    /// and adds unknown ones. Finally it removes range items the server did not return. For
    /// example, with cached ids A and B in the range and a server list of A and C: A is updated, C
    /// is added and B is removed. Items outside the range are untouched.
    /// </summary>
    public void InitItems(List<object> list, DateTime from, DateTime to, bool notify = true)
    {
        Dictionary<string, CalendarItem> snapshot = GetItemsInRangeById(from, to);
        HashSet<string> apiIds = new HashSet<string>();

        if (list != null)
        {
            foreach (object item in list)
            {
                // Entries that are not dictionaries are skipped entirely and do not count as
                // returned ids.
                if (!(item is Dictionary<string, object> data))
                    continue;

                string itemId = DicTools.GetValueString(data, "id");
                if (!string.IsNullOrEmpty(itemId))
                    apiIds.Add(itemId);

                CalendarItem existing = string.IsNullOrEmpty(itemId) ? null : GetItemFromId(itemId);
                if (existing != null)
                {
                    // The item is removed before UpdateData, while its start is still the old one.
                    // This lets RemoveItemFromIndex find it in the old bucket and mark the old
                    // month dirty. AddItem then files it under the new start.
                    RemoveItemFromIndex(existing);
                    existing.UpdateData(data);
                    AddItem(existing, false);
                }
                else
                {
                    CalendarItem calendarItem = new CalendarItem(data);
                    AddItem(calendarItem, false);
                }
            }
        }

        // Snapshot keys are ids. Items in the range without an id are never in the snapshot, so
        // this step never removes them.
        foreach (KeyValuePair<string, CalendarItem> kv in snapshot)
        {
            if (!apiIds.Contains(kv.Key))
                RemoveItemFromIndex(kv.Value);
        }

        if (notify)
        {
            onCalendarEventAction?.Invoke(CalendarEvent.ITEM_INIT_DONE, null);
        }
        ScheduleSaveToDisk();
        NotificationsManager.RefreshRecurring7Days();
        NotificationsManager.CheckPauseSuggestion();
    }

    /// <summary>
    /// Walks day keys from from.Date to to.Date inclusive, ignoring the time of day. It returns
    /// range items with a non-empty id; for a duplicate id the later one wins.
    /// </summary>
    Dictionary<string, CalendarItem> GetItemsInRangeById(DateTime from, DateTime to)
    {
        Dictionary<string, CalendarItem> result = new Dictionary<string, CalendarItem>();
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
        {
            string key = GetKeyFromDate(day);
            if (_itemsByDay.TryGetValue(key, out List<CalendarItem> items))
            {
                foreach (CalendarItem item in items)
                {
                    if (item != null && !string.IsNullOrEmpty(item.id))
                        result[item.id] = item;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// First looks in the bucket of the item's current start. If the item is not there, it scans
    /// every bucket, which covers an item whose start changed after it was indexed. The id entry is
    /// removed only when the item was found in a bucket. The month marked dirty is the one from the
    /// current start.
    /// </summary>
    void RemoveItemFromIndex(CalendarItem item)
    {
        if (item == null)
            return;

        MarkMonthDirty(item);
        string key = GetKeyFromDate(item.startDateWithOverride);
        if (_itemsByDay.TryGetValue(key, out List<CalendarItem> items) && items.Remove(item))
        {
            if (!string.IsNullOrEmpty(item.id))
                _itemsById.Remove(item.id);
            return;
        }

        foreach (List<CalendarItem> bucket in _itemsByDay.Values)
        {
            if (bucket.Remove(item))
            {
                if (!string.IsNullOrEmpty(item.id))
                    _itemsById.Remove(item.id);
                return;
            }
        }
    }

    /// <summary>
    /// The month comes from startDateWithOverride, the same field SaveToDisk uses to group items
    /// into files. The two must stay in step.
    /// </summary>
    void MarkMonthDirty(CalendarItem item)
    {
        if (item == null)
            return;

        _dirtyMonths.Add(item.startDateWithOverride.ToString("yyyy-MM"));
        ScheduleSaveToDisk();
    }

    /// <summary>
    /// Zero-padded year-month-day. It is used as the key for the day buckets and, through
    /// GetItemsInRangeById and GetItems, for lookups.
    /// </summary>
    public string GetKeyFromDate(DateTime date)
    {
        return date.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// A null item throws when its start is read. The Contains check keeps an instance from
    /// appearing twice in one bucket, and the id index and dirty month are touched only on a real
    /// insertion. The ITEM_ADDED event fires even when the item was already present.
    /// </summary>
    public void AddItem(CalendarItem item, bool notify = true)
    {
        string key = GetKeyFromDate(item.startDateWithOverride);
        List<CalendarItem> items;
        if (!_itemsByDay.TryGetValue(key, out items))
        {
            items = new List<CalendarItem>();
            _itemsByDay.Add(key, items);
        }
        if (!items.Contains(item))
        {
            items.Add(item);
            if (!string.IsNullOrEmpty(item.id))
                _itemsById[item.id] = item;
            MarkMonthDirty(item);
        }
        if (notify)
        {
            onCalendarEventAction?.Invoke(CalendarEvent.ITEM_ADDED, item);
        }
    }

    /// <summary>
    /// Unlike RemoveItemFromIndex, this checks only the bucket of the current start day. The
    /// ITEM_REMOVED event is raised whether or not anything was removed.
    /// </summary>
    public void RemoveItem(CalendarItem item, bool notify = true)
    {
        string key = GetKeyFromDate(item.startDateWithOverride);
        if (_itemsByDay.TryGetValue(key, out List<CalendarItem> items) && items.Remove(item))
        {
            if (!string.IsNullOrEmpty(item.id))
                _itemsById.Remove(item.id);
            MarkMonthDirty(item);
        }

        if (notify)
        {
            onCalendarEventAction?.Invoke(CalendarEvent.ITEM_REMOVED, item);
        }
    }

    /// <summary>
    /// The remove, update, add order re-files the item when the new data moves its start. It also
    /// marks both the old and the new month dirty.
    /// </summary>
    public void UpdateItem(CalendarItem item, Dictionary<string, object> dic, bool notify = true)
    {
        RemoveItemFromIndex(item);
        item.UpdateData(dic);
        AddItem(item, false);
        if (notify)
        {
            onCalendarEventAction?.Invoke(CalendarEvent.ITEM_UPDATED, item);
        }
    }

    /// <summary>
    /// Same re-indexing as UpdateItem, because an annotation can override the start used for
    /// bucketing.
    /// </summary>
    public void UpdateAnnotation(CalendarItem item, Dictionary<string, object> dic, bool notify = true)
    {
        RemoveItemFromIndex(item);
        item.UpdateAnnotation(dic);
        AddItem(item, false);
        MarkMonthDirty(item);
        if (notify)
        {
            onCalendarEventAction?.Invoke(CalendarEvent.ANNOTATION_UPDATED, item);
        }
    }

    public void NeedUpdateViews()
    {
        onCalendarEventAction?.Invoke(CalendarEvent.NEED_UPDATED_VIEWS, null);
    }

    // Per-occurrence extra.override must not be sent with all / this_and_following.
    static void StripOverrideForSeriesScope(Dictionary<string, object> annotation)
    {
        if (annotation == null)
            return;
        DicTools.GetValueDictionary(annotation, "extra")?.Remove("override");
    }

    /// <summary>
    /// Sends an edit to the server and applies the result locally. Sources whose provider is
    /// "internal" get the full payload on the update-event endpoint. Other providers are annotated
    /// instead, through the series-scope endpoint for recurring items or the single-annotation
    /// endpoint otherwise. onError receives a message and ends the coroutine on missing input or a
    /// failed call. onSuccess runs only after the local update and NeedUpdateViews.
    /// </summary>
    public IEnumerator PatchEventEnum(CalendarItem item, Dictionary<string, object> internalPayload, Dictionary<string, object> annotationDic, string scope = null, Action onSuccess = null, Action<string> onError = null)
    {
        if (item == null)
        {
            onError?.Invoke("item is null");
            yield break;
        }

        string token = AppManager.instance.userManager.token;
        CalendarSource source = GetSourceFromId(item.sourceId);
        bool isInternal = source != null && source.provider == "internal";
        // The scope is compared as a string with the enum names. Any other scope, or none, is
        // treated as one occurrence.
        bool seriesScope = !string.IsNullOrEmpty(scope) &&
            (scope == CalendarRecurrence.Scope.all.ToString() ||
             scope == CalendarRecurrence.Scope.this_and_following.ToString());

        // Runs before the provider branch, so the override is stripped on every path. It changes
        // the caller's dictionaries in place.
        if (seriesScope)
        {
            if (internalPayload != null)
                StripOverrideForSeriesScope(DicTools.GetValueDictionary(internalPayload, "annotation"));
            StripOverrideForSeriesScope(annotationDic);
        }

        if (isInternal)
        {
            if (internalPayload == null)
            {
                onError?.Invoke("internalPayload is null");
                yield break;
            }
            // Written into the caller's payload dictionary, which is then sent as is.
            if (!string.IsNullOrEmpty(scope))
                internalPayload["scope"] = scope;

            WebServiceApiCalendarUpdateEvent ws = new WebServiceApiCalendarUpdateEvent(token, item.id, internalPayload);
            yield return ws.Run();
            if (ws.hasFailed)
            {
                onError?.Invoke(ws.error);
                yield break;
            }
            Dictionary<string, object> result = ws.GetResultAsDic();
            Dictionary<string, object> payload = result != null ? DicTools.GetValueDictionary(result, "event") : null;
            // If the response has no "event", the local item keeps its old data, but views are
            // still refreshed and onSuccess still runs.
            if (payload != null)
                UpdateItem(item, payload, true);
            if (seriesScope)
            {
                yield return AppManager.instance.userManager.FetchTodoListsEnum();
            }
            NeedUpdateViews();
            onSuccess?.Invoke();
            yield break;
        }

        if (annotationDic == null)
        {
            onError?.Invoke("annotationDic is null");
            yield break;
        }

        // The same scope test as seriesScope, plus a recurrence. A non-recurring external item
        // with a series scope therefore falls through to the single-occurrence annotation below.
        bool useServerSeriesOverride = item.recurrence != null &&
            !string.IsNullOrEmpty(scope) &&
            (scope == CalendarRecurrence.Scope.all.ToString() ||
             scope == CalendarRecurrence.Scope.this_and_following.ToString());

        if (useServerSeriesOverride)
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                ["scope"] = scope,
                ["annotation"] = annotationDic,
            };
            WebServiceApiCalendarApplyAnnotationScope wsScope = new WebServiceApiCalendarApplyAnnotationScope(token, item.id, body);
            yield return wsScope.Run();
            if (wsScope.hasFailed)
            {
                onError?.Invoke(wsScope.error);
                yield break;
            }
            Dictionary<string, object> resultScope = wsScope.GetResultAsDic();
            Dictionary<string, object> payloadScope = resultScope != null ? DicTools.GetValueDictionary(resultScope, "event") : null;
            // Falls back to applying the sent annotation locally when the server returns no event.
            if (payloadScope != null)
                UpdateItem(item, payloadScope, true);
            else
                UpdateAnnotation(item, annotationDic, true);
            yield return AppManager.instance.userManager.FetchTodoListsEnum();
            NeedUpdateViews();
            onSuccess?.Invoke();
            yield break;
        }

        // The identifiers added here let the server match the occurrence: the source id as an
        // integer, the external id and the recurrence id. They are written into the caller's
        // dictionary and are later stored in the item by UpdateAnnotation.
        annotationDic["source_id"] = ConvertTools.ToInt32(item.sourceId);
        annotationDic["external_id"] = item.externalId;
        annotationDic["recurrence_id"] = item.recurrenceId;
        // A start_utc supplied by the caller is kept. Otherwise the item's UTC start is sent in
        // round-trip "o" format.
        if (!annotationDic.ContainsKey("start_utc"))
            annotationDic["start_utc"] = item.startDateUtc.ToString("o");
        WebServiceApiCalendarSetAnnotation wsAnnotation = new WebServiceApiCalendarSetAnnotation(token, annotationDic);
        yield return wsAnnotation.Run();
        if (wsAnnotation.hasFailed)
        {
            onError?.Invoke(wsAnnotation.error);
            yield break;
        }
        // The local item changes only after the server has accepted the annotation.
        UpdateAnnotation(item, annotationDic, true);
        NeedUpdateViews();
        onSuccess?.Invoke();
    }

    /// <summary>
    /// Day returns a one-element list. Week returns seven entries from Monday to Sunday. Any entry
    /// is null when that day has no bucket, so callers must check each one.
    /// </summary>
    public List<List<CalendarItem>> GetItems(DateTime date, Period period)
    {
        List<List<CalendarItem>> list = null;
        switch (period)
        {
            case Period.Day:
                list = new List<List<CalendarItem>>() { GetItemsForDay(date) };
                break;
            case Period.Week:
                DateTime firstDate = GetFirstDayOfWeek(date);
                for (int i = 0; i < 7; ++i)
                {
                    List<CalendarItem> itemsForDay = GetItemsForDay(firstDate.AddDays(i));
                    if (list == null)
                    {
                        list = new List<List<CalendarItem>> { itemsForDay };
                    }
                    else
                    {
                        list.Add(itemsForDay);
                    }

                }
                break;
            case Period.Month:
                break;
        }
        return list;
    }

    /// <summary>
    /// Items from each day bucket in order, joined into a new list that shares the item instances.
    /// The loop compares full DateTime values, so the day of endDate is included only when its time
    /// of day is not earlier than startDate's.
    /// </summary>
    public List<CalendarItem> GetItems(DateTime startDate, DateTime endDate)
    {
        List<CalendarItem> items = new List<CalendarItem>();

        for (var dayToAdd = startDate; dayToAdd <= endDate; dayToAdd = dayToAdd.AddDays(1))
        {
            List<CalendarItem> itemsForDay = GetItemsForDay(dayToAdd);
            if (itemsForDay != null && itemsForDay.Count > 0)
            {
                items.AddRange(itemsForDay);
            }
        }
        return items;
    }

    /// <summary>
    /// Day gives midnight and Week gives Monday at midnight. Other periods return the date
    /// unchanged, time included.
    /// </summary>
    public DateTime GetFirstDate(DateTime date, Period period)
    {
        switch (period)
        {
            case Period.Day:
                return date.Date;
            case Period.Week:
                return GetFirstDayOfWeek(date).Date;
        }
        return date;
    }

    /// <summary>
    /// Builds a step curve of remaining energy. x is in hours from GetFirstDate and y starts at the
    /// period's maximum. Items are taken in order of end time, and each effectiveEnergy is added at
    /// slot ceil(hours to its end) / step, with integer division. Example for a day with maxPerDay
    /// 10 and one item of energy -3 ending at 9.5 hours: ceil gives 10, so the points are (0,10),
    /// (1..9,10), (10,7) and then (11..24,7).
    /// </summary>
    public List<Vector2> GetValuesForGraphicFromItems(DateTime date, Period period, UserEnergySettings energySettings)
    {
        int energyLeft = 0;
        int step = 1;
        int limit = 24;
        DateTime firstDate = GetFirstDate(date, period);
        switch (period)
        {
            case Period.Day:
                energyLeft = energySettings.maxPerDay;
                break;
            case Period.Week:
                energyLeft = energySettings.maxPerDay * 7;
                // For a week the slots are 6 hours wide, so limit is 168 / 6 = 28 and the last
                // point is at x = 168. An item ending 15 hours after Monday lands in slot 15 / 6 =
                // 2, at x = 12.
                step = 6;
                limit = (24 * 7) / step;
                break;
        }

        List<Vector2> points = new List<Vector2>();

        List<List<CalendarItem>> lists = GetItems(date, period);
        List<CalendarItem> calendarItems = null;
        if (lists != null && lists.Count > 0)
        {
            foreach (List<CalendarItem> items in lists)
            {
                if (items != null && items.Count > 0)
                {
                    if (calendarItems == null)
                    {
                        calendarItems = new List<CalendarItem>();
                    }
                    calendarItems.AddRange(items);
                }
            }
        }
        points.Add(new Vector2(0, energyLeft));
        var indexPreviousStep = 0;
        if (calendarItems != null && calendarItems.Count > 0)
        {
            calendarItems.Sort((CalendarItem a, CalendarItem b) => a.endDateWithOverride.CompareTo(b.endDateWithOverride));
            while (calendarItems.Count > 0)
            {
                CalendarItem item = calendarItems[0];
                // Items with zero energy that come first in a slot are dropped without adding a
                // point.
                if (item.effectiveEnergy != 0)
                {
                    int diffTime = Mathf.CeilToInt((float)(item.endDateWithOverride - firstDate).TotalHours) / step;
                    int lastIndex = diffTime;
                    for (var i = indexPreviousStep + 1; i < diffTime; ++i)
                    {
                        points.Add(new Vector2(i * step, energyLeft));
                    }
                    // Consumes every following item that lands in the same slot, zero-energy ones
                    // included, so one point carries their combined energy.
                    while (lastIndex == diffTime)
                    {
                        energyLeft += item.effectiveEnergy;
                        calendarItems.RemoveAt(0);
                        if (calendarItems.Count == 0)
                        {
                            break;
                        }
                        item = calendarItems[0];
                        lastIndex = Mathf.CeilToInt((float)(item.endDateWithOverride - firstDate).TotalHours) / step;
                    }
                    points.Add(new Vector2(diffTime * step, energyLeft));
                    indexPreviousStep = diffTime;
                }
                else
                {
                    // On ignore les items avec 0 énergie pour le moment
                    calendarItems.RemoveAt(0);
                }
            }
        }

        // Extends the last value flat to the end of the period. With no items, or when GetItems
        // returns null, this yields a flat line at the starting energy.
        for (var i = indexPreviousStep + 1; i <= limit; ++i)
        {
            points.Add(new Vector2(i * step, energyLeft));
        }
        return points;
    }

    public DateTime GetFirstDayOfWeek(DateTime date)
    {
        // Makes Monday the first day: Sunday (0) counts as 7, so a Sunday goes back 6 days. The
        // time of day is truncated, so the result is Monday at midnight.
        int ajustedDayOfWeek = ((int)date.DayOfWeek == 0 ? 7 : (int)date.DayOfWeek) - 1;
        return date.Date.AddDays(-ajustedDayOfWeek);
    }

    /// <summary>
    /// Returns the live bucket, not a copy, so changing the returned list changes the index.
    /// Returns null only when the day never had a bucket; a day whose items were all removed gives
    /// an empty list.
    /// </summary>
    public List<CalendarItem> GetItemsForDay(DateTime date)
    {
        string key = GetKeyFromDate(date);
        if (_itemsByDay.TryGetValue(key, out List<CalendarItem> itemsForDay))
        {
            return itemsForDay;
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Searches every bucket. An item matches when any search term appears in its title,
    /// description or location, and when it has any of the given tags. A blank keyword or an empty
    /// tag list turns that filter off, and with both off every item is returned.
    /// </summary>
    public List<CalendarItem> GetItemsWithConditions(string keyword, List<string> tags)
    {
        List<CalendarItem> result = new List<CalendarItem>();
        bool keywordOption = !string.IsNullOrWhiteSpace(keyword);
        bool tagsOption = tags != null && tags.Count > 0;
        string[] keywords = null;
        if(keywordOption)
        {
            // Lowercases the input and splits it on spaces, keeping a double-quoted phrase as one
            // term with its quotes trimmed. For example, Team "weekly sync" gives the terms team
            // and weekly sync.
            keywords = Regex.Matches(keyword.ToLower(), @"[\""].+?[\""]|[^ ]+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
        }
        
        foreach (KeyValuePair<string, List<CalendarItem>> entry in _itemsByDay)
        {
            GetItemsWithConditions(entry.Value, result, keywordOption, tagsOption, keywords, tags);
        }

        return result;
    }

    /// <summary>
    /// Same matching rules as the method above, limited to the items GetItems(startDate, endDate)
    /// returns for the range.
    /// </summary>
    public List<CalendarItem> GetItemsWithConditions(string keyword, List<string> tags, DateTime startDate, DateTime endDate)
    {
        List<CalendarItem> result = new List<CalendarItem>();
        List<CalendarItem> range = GetItems(startDate, endDate);

        bool keywordOption = !string.IsNullOrWhiteSpace(keyword);
        bool tagsOption = tags != null && tags.Count > 0;
        string[] keywords = null;
        if (keywordOption)
        {
            keywords = Regex.Matches(keyword.ToLower(), @"[\""].+?[\""]|[^ ]+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
        }

        GetItemsWithConditions(range, result, keywordOption, tagsOption, keywords, tags);
        return result;
    }

    /// <summary>
    /// Appends matches to the caller's result list. itemList must not be null.
    /// </summary>
    void GetItemsWithConditions(List<CalendarItem> itemList, List<CalendarItem> result, bool keywordOption, bool tagsOption, string[] keywords, List<string> tags)
    {
        if (result == null)
        {
            result = new List<CalendarItem>();
        }
        foreach (CalendarItem item in itemList)
        {
            bool conditionsKeyword = !keywordOption;
            bool conditionsTags = !tagsOption;

            if (keywordOption)
            {
                foreach (string keywordToSearch in keywords)
                {
                    if (item.title.ToLower().Contains(keywordToSearch.ToLower()) || item.description.ToLower().Contains(keywordToSearch) || item.location.ToLower().Contains(keywordToSearch))
                    {
                        conditionsKeyword = true;
                        break;
                    }
                }
            }

            if (tagsOption)
            {
                foreach (string tag in tags)
                {
                    if (item.tags != null && item.tags.Contains(tag))
                    {
                        conditionsTags = true;
                        break;
                    }
                }
            }

            if (conditionsKeyword && conditionsTags)
            {
                result.Add(item);
            }
        }
    }

    /// <summary>
    /// Returns null for a null or empty id, before the index exists, or when no item has the id.
    /// </summary>
    public CalendarItem GetItemFromId(string id)
    {
        if (string.IsNullOrEmpty(id) || _itemsById == null)
            return null;
        _itemsById.TryGetValue(id, out CalendarItem item);
        return item;
    }

    /// <summary>
    /// Uses the source's hex color when one is set, with white if it fails to parse. Otherwise
    /// all-day items get the skin's REMAINING_COLOR, and the rest are colored by start minute.
    /// </summary>
    public Color GetDefaultColorFromItem(CalendarItem item)
    {
        if (item != null && !string.IsNullOrEmpty(item.sourceId))
        {
            CalendarSource source = GetSourceFromId(item.sourceId);
            if (source != null && !string.IsNullOrEmpty(source.colorHex))
            {
                return UtilsColor.FromHTML(source.colorHex, Color.white);
            }
        }
        if (item.allDay)
        {
            return UISkinManager.currentModel.GetColor(UISkinDefinition.SkinColorDefinitions.REMAINING_COLOR);
        }

        return GetDefaultColorFromMinute(item.startMinute);
    }

    /// <summary>
    /// Divides by 1439, the last minute of the day, so minute 0 maps to 0 and 1439 maps to 1.
    /// Minute 720 gives about 0.5.
    /// </summary>
    public Color GetDefaultColorFromMinute(int minute)
    {
        float time = (float)minute / (24 * 60 - 1);
        return _colorByMinute.Evaluate(time);
    }

    /// <summary>
    /// The indexes must exist before any add or lookup. The cleanup deletes only .json files
    /// directly in the CacheFolder root. Per-account data lives in u&lt;id&gt; subfolders, which
    /// Directory.GetFiles without a search option does not enter.
    /// </summary>
    void Awake()
    {
        ResetItems();
        DeleteSharedLegacyCache();
    }

    /// <summary>
    /// Flushes a pending save so changes made within the last SAVE_DELAY are not lost.
    /// </summary>
    void OnDestroy()
    {
        if (IsInvoking(nameof(SaveToDisk)))
        {
            CancelInvoke(nameof(SaveToDisk));
            SaveToDisk();
        }
        _itemsByDay = null;
    }

    /// <summary>
    /// persistentDataPath/CalendarCache/u&lt;accountId&gt;, so each account has its own folder.
    /// </summary>
    string GetCacheFolderPath()
    {
        return Path.Combine(Application.persistentDataPath, CACHE_FOLDER, "u" + _accountId);
    }

    void DeleteSharedLegacyCache()
    {
        try
        {
            string legacyFolder = Path.Combine(Application.persistentDataPath, CACHE_FOLDER);
            if (!Directory.Exists(legacyFolder))
                return;
            foreach (string file in Directory.GetFiles(legacyFolder, "*.json"))
            {
                File.Delete(file);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CalendarManager] Legacy cache cleanup failed: " + e.Message);
        }
    }

    string GetCacheFilePath(string monthKey)
    {
        return Path.Combine(GetCacheFolderPath(), monthKey + ".json");
    }

    /// <summary>
    /// Does nothing when no month is dirty. Otherwise it replaces any pending call, so the save
    /// runs SAVE_DELAY seconds after the latest change.
    /// </summary>
    void ScheduleSaveToDisk()
    {
        if (_dirtyMonths.Count == 0)
            return;

        CancelInvoke(nameof(SaveToDisk));
        Invoke(nameof(SaveToDisk), SAVE_DELAY);
    }

    /// <summary>
    /// Rewrites only dirty months. It walks all buckets once, using a visited set so an instance
    /// found in more than one bucket is written once, and groups each item's GetDataAsDic under its
    /// start month. If an exception occurs, the warning is logged and the dirty set is kept, so the
    /// next scheduled save writes those months again.
    /// </summary>
    void SaveToDisk()
    {
        if (_dirtyMonths.Count == 0 || _accountId <= 0)
            return;
        try
        {
            string folder = GetCacheFolderPath();
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            Dictionary<string, List<object>> maps = new Dictionary<string, List<object>>();
            foreach (string key in _dirtyMonths)
            {
                maps[key] = new List<object>();
            }

            HashSet<CalendarItem> visited = new HashSet<CalendarItem>();
            foreach (List<CalendarItem> bucket in _itemsByDay.Values)
            {
                foreach (CalendarItem item in bucket)
                {
                    if (item == null || !visited.Add(item))
                        continue;

                    string key = item.startDateWithOverride.ToString("yyyy-MM");
                    if (maps.TryGetValue(key, out List<object> list))
                        list.Add(item.GetDataAsDic());
                }
            }

            foreach (KeyValuePair<string, List<object>> kv in maps)
            {
                string filePath = GetCacheFilePath(kv.Key);
                // A dirty month with no remaining items has its file deleted instead of being
                // written empty.
                if (kv.Value.Count == 0)
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    continue;
                }

                // Writes to a .tmp file and then replaces or moves it into place. A failure during
                // the write leaves the previous month file intact.
                string tmpPath = filePath + ".tmp";
                File.WriteAllText(tmpPath, JSON.Serialize(kv.Value, false));
                if (File.Exists(filePath))
                    File.Replace(tmpPath, filePath, null);
                else
                    File.Move(tmpPath, filePath);
            }

            _dirtyMonths.Clear();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CalendarManager] SaveToDisk failed: " + e.Message);
        }
    }

    /// <summary>
    /// Merges every month file of the current account into the indexes without raising item events.
    /// A file that cannot be read or parsed is skipped with a warning, and the other months still
    /// load. Files whose root is not a list are skipped silently.
    /// </summary>
    void LoadFromDisk()
    {
        try
        {
            string folder = GetCacheFolderPath();
            if (!Directory.Exists(folder))
                return;

            foreach (string filePath in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    string json = File.ReadAllText(filePath);
                    if (!(JSON.Deserialize(json) is List<object> list))
                        continue;
                    foreach (object entry in list)
                    {
                        if (entry is Dictionary<string, object> data)
                        {
                            CalendarItem item = new CalendarItem(data);
                            AddItem(item, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[CalendarManager] Cache month skipped ({Path.GetFileName(filePath)}): {e.Message}");
                }
            }

            // AddItem marked every loaded month dirty. Clearing the set keeps the scheduled save
            // from rewriting files that were just read.
            _dirtyMonths.Clear();
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CalendarManager] LoadFromDisk failed: " + e.Message);
        }
    }
}
