/*
 * Models calendar events and the user data attached to them as objects that are built from
 * string-keyed dictionaries through DicTools and written back by each type's GetDataAsDic.
 * CalendarItem.UpdateData parses ids, text fields and date strings (stored as UTC Unix
 * timestamps), then hands nested dictionaries to CalendarAnnotation, CalendarRecurrence,
 * CalendarAnnotationSource and CalendarReminder. An annotation holds color, planned and actual
 * energy and tags, and may carry a CalendarExtra whose override is itself a CalendarItem. The
 * *WithOverride members read that override only when the annotation source allows it, field by
 * field, and fall back to the item's own values. Serialization leaves out fields that are unset or
 * empty.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine;
using App.Managers;
using ExternalTools.Common.Utils;

/// <summary>
/// User data attached to one calendar item: display color, planned and actual energy points, tag
/// ids and an optional CalendarExtra.
/// </summary>
public class CalendarAnnotation
{
    public const string KEY_COLOR = "color";
    public const string KEY_PLANNED_ENERGY = "energy_planned_points";
    public const string KEY_ACTUAL_ENERGY = "energy_points";
    public const string KEY_EXTRA = "extra";
    public const string KEY_SOURCE_ID = "source_id";
    public const string KEY_EXTERNAL_ID = "external_id";
    public const string KEY_RECURRENCE_ID = "recurrence_id";
    public const string KEY_START_UTC = "start_utc";
    public const string KEY_TAGS = "tags";

    string _colorString = null;
    int _actualEnergy = 0;
    /// <summary>
    /// Separates "no actual energy recorded" from a recorded value of 0; when false, GetDataAsDic
    /// writes null for the actual energy key.
    /// </summary>
    bool _hasActualEnergy = false;
    int _plannedEnergy = 0;
    List<string> _tags = null;
    CalendarExtra _extra = null;

    /// <summary>
    /// The color is stored as an HTML string and converted on every read, with Color.magenta passed
    /// as the fallback.
    /// </summary>
    public Color color
    {
        get { return UtilsColor.FromHTML(_colorString, Color.magenta); }
        set { _colorString = UtilsColor.ToHTML(value); }
    }

    public int actualEnergy => _actualEnergy;
    public int plannedEnergy => _plannedEnergy;
    public bool hasActualEnergy => _hasActualEnergy;
    public List<string> tags => _tags;

    public CalendarExtra extra => _extra;


    /// <summary>
    /// Defaults go through a dictionary and the normal constructor so they take the same parsing
    /// path as server data: a null actual energy leaves hasActualEnergy false, and an empty tag
    /// list gives a non-null, empty tags list.
    /// </summary>
    public static CalendarAnnotation CreateDefaultAnnotation(Color color)
    {
        Dictionary<string, object> dic = new Dictionary<string, object>
        {
            { KEY_COLOR, UtilsColor.ToHTML(color) },
            { KEY_PLANNED_ENERGY, 0 },
            { KEY_ACTUAL_ENERGY, null },
            { KEY_EXTRA, null },
            { KEY_TAGS, new List<object>() }
        };

        return new CalendarAnnotation(dic);
    }

    public CalendarAnnotation(Dictionary<string, object> dic)
    {
        UpdateData(dic);
    }

    /// <summary>
    /// Overwrites every field from the dictionary, so color, tags and extra are reset to null when
    /// their keys are missing.
    /// </summary>
    public void UpdateData(Dictionary<string, object> dic)
    {
        _colorString = DicTools.GetValueString(dic, KEY_COLOR, null);
        _actualEnergy = DicTools.GetValueInt32(dic, KEY_ACTUAL_ENERGY);
        // Only the presence of a non-null value matters here, so an explicit 0 counts as recorded
        // actual energy.
        _hasActualEnergy = DicTools.GetValue(dic, KEY_ACTUAL_ENERGY) != null;
        _plannedEnergy = DicTools.GetValueInt32(dic, KEY_PLANNED_ENERGY);

        List<object> tagList = DicTools.GetValueList(dic, KEY_TAGS);
        if (tagList == null)
            _tags = null;
        else
        {
            _tags = new List<string>();
            // Each element is cast to string, so a non-string entry throws InvalidCastException,
            // while a null entry is added as null.
            foreach (string tag in tagList)
                _tags.Add(tag);
        }

        // The extra is rebuilt rather than updated in place, so any previous CalendarExtra and its
        // override item are dropped.
        UpdateExtra(DicTools.GetValueDictionary(dic, KEY_EXTRA));
    }

    public void UpdateExtra(Dictionary<string, object> dicExtra)
    {
        if(dicExtra != null)
        {
            _extra = new CalendarExtra(dicExtra);
        }
        else
        {
            _extra = null;
        }
    }

    /// <summary>
    /// Creates the list on demand and ignores duplicate ids, so tags stay unique when added through
    /// this method.
    /// </summary>
    public void AddTag(string tagId)
    {
        if (_tags == null)
            _tags = new List<string>();

        if (!_tags.Contains(tagId))
            _tags.Add(tagId);
    }

    /// <summary>
    /// Removes only the first matching id and does nothing when there is no tag list.
    /// </summary>
    public void RemoveTag(string tagId)
    {
        if (_tags != null)
            _tags.Remove(tagId);
    }

    public void SetPlannedEnergy(int value)
    {
        _plannedEnergy = value;
    }

    /// <summary>
    /// Once set, actual energy stays recorded; only UpdateData with a null actual energy clears the
    /// flag again.
    /// </summary>
    public void SetActualEnergy(int value)
    {
        _actualEnergy = value;
        _hasActualEnergy = true;

    }

    /// <summary>
    /// Color and both energies are always written, with actual energy as null when not recorded,
    /// mirroring how UpdateData reads it. Tags and extra are written only when non-null, so a null
    /// tag list stays null after a round trip.
    /// </summary>
    public Dictionary<string, object> GetDataAsDic()
    {
        Dictionary<string, object> dicAnnotation = new Dictionary<string, object>();

        dicAnnotation[KEY_COLOR] = _colorString;
        dicAnnotation[KEY_ACTUAL_ENERGY] = _hasActualEnergy ? _actualEnergy : (int?)null;
        dicAnnotation[KEY_PLANNED_ENERGY] = _plannedEnergy;

        List<object> tagList = null;
        if(_tags != null)
        {
            // Tags are copied into a new List<object>, so changes to the returned dictionary do
            // not reach _tags.
            tagList = new List<object>();
            foreach (string tag in _tags)
                tagList.Add(tag);
        }

        if (tagList != null)
            dicAnnotation[KEY_TAGS] = tagList;

        if(_extra != null)
            dicAnnotation[KEY_EXTRA] = _extra.GetDataAsDic();

        return dicAnnotation;
    }
}

/// <summary>
/// Flags describing where an item's annotation applies; CalendarItem.effectiveOverride uses the two
/// override flags to decide whether an override item is shown. The range start is kept as the raw
/// string, unparsed.
/// </summary>
public class CalendarAnnotationSource
{
    public const string KEY_HAS_SERIES_BASE = "has_series_base";
    public const string KEY_HAS_RANGE_OVERRIDE = "has_range_override";
    public const string KEY_HAS_OCCURRENCE_OVERRIDE = "has_occurrence_override";
    public const string KEY_RANGE_EFFECTIVE_FROM = "range_effective_from_utc";

    public bool hasSeriesBase { get; private set; }
    public bool hasRangeOverride { get; private set; }
    public bool hasOccurrenceOverride { get; private set; }
    public string rangeEffectiveFrom { get; private set; }

    public CalendarAnnotationSource(Dictionary<string, object> dic)
    {
        UpdateData(dic);
    }

    /// <summary>
    /// Missing keys read as false or null, while GetDataAsDic always writes all four keys,
    /// including a null range start.
    /// </summary>
    public void UpdateData(Dictionary<string, object> dic)
    {
        hasSeriesBase = DicTools.GetValueBool(dic, KEY_HAS_SERIES_BASE, false);
        hasRangeOverride = DicTools.GetValueBool(dic, KEY_HAS_RANGE_OVERRIDE, false);
        hasOccurrenceOverride = DicTools.GetValueBool(dic, KEY_HAS_OCCURRENCE_OVERRIDE, false);
        rangeEffectiveFrom = DicTools.GetValueString(dic, KEY_RANGE_EFFECTIVE_FROM, null);
    }

    public Dictionary<string, object> GetDataAsDic()
    {
        return new Dictionary<string, object>
        {
            { KEY_HAS_SERIES_BASE, hasSeriesBase },
            { KEY_HAS_RANGE_OVERRIDE, hasRangeOverride },
            { KEY_HAS_OCCURRENCE_OVERRIDE, hasOccurrenceOverride },
            { KEY_RANGE_EFFECTIVE_FROM, rangeEffectiveFrom }
        };
    }
}

/// <summary>
/// Optional extra annotation data: an override CalendarItem and a thumb string. THUMB_UP and
/// THUMB_DOWN are provided, but any string is stored as given.
/// </summary>
public class CalendarExtra
{
    public const string KEY_OVERRIDE = "override";
    public const string KEY_THUMB = "thumb";

    public const string THUMB_UP = "up";
    public const string THUMB_DOWN = "down";

    CalendarItem _overridedItem = null;
    public CalendarItem overridedItem => _overridedItem;

    string _thumb = null;
    public string thumb => _thumb;

    public CalendarExtra(Dictionary<string, object> dic)
    {
        UpdateData(dic);
    }

    /// <summary>
    /// Thumb-only constructor, which leaves the override item null.
    /// </summary>
    public CalendarExtra(string thumb)
    {
        UpdateThumb(thumb);
    }

    /// <summary>
    /// An existing override item is updated in place, a new one is created when needed, and it is
    /// cleared when the key is absent. The thumb is read again on every call.
    /// </summary>
    public void UpdateData(Dictionary<string, object> dic)
    {
        Dictionary<string, object> dicOverride = DicTools.GetValueDictionary(dic, KEY_OVERRIDE);
        if (dicOverride != null)
        {
            if (_overridedItem == null)
                _overridedItem = new CalendarItem(dicOverride);
            else
                _overridedItem.UpdateData(dicOverride);
        }
        else
        {
            _overridedItem = null;
        }

        _thumb = DicTools.GetValueString(dic, KEY_THUMB);
    }

    /// <summary>
    /// Keys are left out when null, so an extra with neither an override nor a thumb serializes as
    /// an empty dictionary.
    /// </summary>
    public Dictionary<string, object> GetDataAsDic()
    {
        Dictionary<string, object> dicExtra = new Dictionary<string, object>();

        if(overridedItem != null)
        {
            dicExtra[KEY_OVERRIDE] = overridedItem.GetDataAsDic();
        }

        if(_thumb != null)
        {
            dicExtra[KEY_THUMB] = _thumb;
        }

        return dicExtra;
    }

    public void UpdateThumb(string thumb)
    {
        _thumb = thumb;
    }
}

/// <summary>
/// One calendar event with its own fields plus nested annotation, recurrence, annotation source and
/// reminders. The override item stored in the annotation's extra shares this type.
/// </summary>
public class CalendarItem
{
    public const string KEY_ID = "id"; //Only for server
    public const string KEY_SOURCE_ID = "source_id";
    public const string KEY_EXTERNAL_ID = "external_id";
    public const string KEY_RECURRENCE_ID = "recurrence_id";
    public const string KEY_RECURRENCE = "recurrence";
    public const string KEY_CLEAR_RECURRENCE = "clear_recurrence";
    public const string KEY_SERIES_ID = "series_id";
    public const string KEY_TITLE = "title";
    public const string KEY_START = "start";
    public const string KEY_END = "end";
    public const string KEY_LOCATION = "location";
    public const string KEY_DESCRIPTION = "description";
    public const string KEY_ALL_DAY = "all_day";
    public const string KEY_ANNOTATION = "annotation";
    public const string KEY_ANNOTATION_SOURCE = "annotation_source";
    public const string KEY_EVENT_RESULT = "event";
    public const string KEY_MODE = "mode";
    public const string KEY_TZID = "tzid";
    public const string KEY_SCOPE = "scope";
    public const string KEY_REMINDERS = "reminders";
    public const string KEY_HAS_TODO_LISTS = "has_todo_lists";

    string _id = null;
    string _sourceId = null;
    string _externalId = null;
    string _recurrenceId = null;
    string _seriesId = null;
    string _title = null;
    /// <summary>
    /// A timestamp of 0 means unset. Override lookups, CompareWithOverride and GetDataAsDic all
    /// treat 0 that way.
    /// </summary>
    long _startTimestamp = 0;
    long _endTimestamp = 0;
    string _location = null;
    string _description = null;
    /// <summary>
    /// Null means the all_day key was absent, which lets an override leave the base all-day value
    /// alone.
    /// </summary>
    bool? _allDay;
    CalendarAnnotation _annotation;
    CalendarRecurrence _recurrence;
    CalendarAnnotationSource _annotationSource;
    List<CalendarReminder> _reminders;
    bool _hasTodoLists = false;

    /// <summary>
    /// Runtime-only flag; GetDataAsDic does not write it.
    /// </summary>
    public bool energyAlert { get; set; }

    public string id => _id;
    public string sourceId => _sourceId;
    public string externalId => _externalId;
    public string recurrenceId => _recurrenceId;
    public string seriesId => _seriesId;
    public bool hasTodoLists => _hasTodoLists;

    public string title => _title;

    /// <summary>
    /// Returns the override item only when one exists and the annotation source allows it. With no
    /// annotation source the override is always used. With a source, at least one of
    /// hasOccurrenceOverride or hasRangeOverride must be true, so a source with only hasSeriesBase
    /// set gives null.
    /// </summary>
    CalendarItem effectiveOverride
    {
        get
        {
            var over = _annotation?.extra?.overridedItem;
            if (over == null)
                return null;

            if (_annotationSource == null)
                return over;

            if (!_annotationSource.hasOccurrenceOverride && !_annotationSource.hasRangeOverride)
                return null;

            return over;
        }
    }

    /// <summary>
    /// An empty or null override title falls back to the base title, so an override can change the
    /// time without blanking the name.
    /// </summary>
    public string titleWithOverride
    {
        get
        {
            CalendarItem overrideItem = effectiveOverride;
            if(overrideItem != null)
            {
                string overrideTitle = overrideItem.title;
                if (!string.IsNullOrEmpty(overrideTitle))
                    return overrideTitle;
            }

            return _title;
        }
    }

    public long startTimestamp => _startTimestamp;

    /// <summary>
    /// The override's start is used only when it is above 0, since 0 means the override did not set
    /// it.
    /// </summary>
    public long startTimestampWithOverride
    {
        get
        {
            CalendarItem overrideItem = effectiveOverride;
            if(overrideItem != null && overrideItem.startTimestamp > 0)
                return overrideItem.startTimestamp;

            return _startTimestamp;
        }
    }


    public long endTimestamp => _endTimestamp;

    public long endTimestampWithOverride
    {
        get
        {
            CalendarItem overrideItem = effectiveOverride;
            if(overrideItem != null && overrideItem.endTimestamp > 0)
                return overrideItem.endTimestamp;

            return _endTimestamp;
        }
    }

    /// <summary>
    /// Returns an empty string instead of null, so callers and the override checks never receive
    /// null.
    /// </summary>
    public string location
    {
        get
        {
            if (_location == null)
                return string.Empty;

            return _location;
        }
    }

    public string locationWithOverride
    {
        get
        {
            CalendarItem overrideItem = effectiveOverride;
            if(overrideItem != null)
            {
                string overrideLocation = overrideItem.location;
                if (!string.IsNullOrEmpty(overrideLocation))
                    return overrideLocation;
            }

            return location;
        }
    }

    public string description
    {
        get
        {
            if (_description == null)
                return string.Empty;

            return _description;
        }
    }

    public string descriptionWithOverride
    {
        get
        {
            CalendarItem overrideItem = effectiveOverride;
            if(overrideItem != null)
            {
                string overrideDescription = overrideItem.description;
                if (!string.IsNullOrEmpty(overrideDescription))
                    return overrideDescription;
            }

            return description;
        }
    }

    /// <summary>
    /// True only when the effective override actually changes a field it sets; an override
    /// identical to the base fields gives false.
    /// </summary>
    public bool hasOverride => CompareWithOverride(effectiveOverride);

    //UTC
    public DateTime startDateUtc => UtilsDateFormat.GetDateTimeFromUTCTimeStamp(this.startTimestamp);
    /// <summary>
    /// Timestamps are converted with UtilsDateFormat, and the local variants below call ToLocalTime
    /// on these, so they depend on the device time zone.
    /// </summary>
    public DateTime startDateUtcWithOverride => UtilsDateFormat.GetDateTimeFromUTCTimeStamp(this.startTimestampWithOverride);
    public DateTime endDateUtc => UtilsDateFormat.GetDateTimeFromUTCTimeStamp(this.endTimestamp);
    public DateTime endDateUtcWithOverride => UtilsDateFormat.GetDateTimeFromUTCTimeStamp(this.endTimestampWithOverride);

    public DateTime startDate => startDateUtc.ToLocalTime();
    public DateTime startDateWithOverride => startDateUtcWithOverride.ToLocalTime();

    public DateTime endDate => endDateUtc.ToLocalTime();
    public DateTime endDateWithOverride => endDateUtcWithOverride.ToLocalTime();

    /// <summary>
    /// Uses culture-dependent formats: {0:d} is the short date and {1:t}/{2:t} are short times. For
    /// example, a 09:00–10:30 event titled "Gym" gives something like "05/03/2024 - 09:00 - 10:30 -
    /// Gym", depending on culture. All values include overrides.
    /// </summary>
    public string GetEventSummaryLine()
    {
        var eventSummary = string.Format("{0:d} - {1:t} - {2:t} - {3}", startDateWithOverride, startDateWithOverride, endDateWithOverride, titleWithOverride);
        return eventSummary;
    }

    public bool hasAllDayValue => _allDay.HasValue;
    /// <summary>
    /// An unset all-day value reads as false.
    /// </summary>
    public bool allDay => hasAllDayValue ? _allDay.Value : false;
    public bool allDayWithOverride
    {
        get
        {
            CalendarItem overrideItem = effectiveOverride;
            if(overrideItem != null && overrideItem.hasAllDayValue)
                return overrideItem.allDay;

            return allDay;
        }
    }

    public CalendarAnnotation annotation => _annotation;

    /// <summary>
    /// Minutes since local midnight, for example 09:30 gives 570. An event ending the next day can
    /// have endMinute below startMinute, so the real length comes from duration.
    /// </summary>
    public int startMinute => (int)startDate.Hour * 60 + startDate.Minute;
    public int startMinuteWithOverride => (int)startDateWithOverride.Hour * 60 + startDateWithOverride.Minute;
    public int endMinute => (int)endDate.Hour * 60 + endDate.Minute;
    public int endMinuteWithOverride => (int)endDateWithOverride.Hour * 60 + endDateWithOverride.Minute;
    /// <summary>
    /// Uses the override-aware local dates, so an override moving the end changes the duration.
    /// </summary>
    public TimeSpan duration => endDateWithOverride - startDateWithOverride;

    public int actualEnergy
    {
        get
        {
            if (_annotation != null)
                return _annotation.actualEnergy;

            return 0;
        }
    }

    public int plannedEnergy
    {
        get
        {
            if (_annotation != null)
                return _annotation.plannedEnergy;

            return 0;
        }
    }

    public bool hasActualEnergy => _annotation != null && _annotation.hasActualEnergy;

    /// <summary>
    /// Uses actual energy when it was recorded, otherwise planned: planned 5 with no actual gives
    /// 5, while a recorded actual of 0 gives 0.
    /// </summary>
    public int effectiveEnergy => !hasActualEnergy ? plannedEnergy : actualEnergy;

    /// <summary>
    /// Returns the annotation's live list, so changes made through it modify the annotation
    /// directly.
    /// </summary>
    public List<string> tags
    {
        get
        {
            if (_annotation?.tags != null)
                return _annotation.tags;

            return null;
        }
    }

    /// <summary>
    /// Removes a tag and subtracts its energy. Planned energy always drops. If the event has
    /// started and actual energy was recorded, actual drops by the same amount. If it has started
    /// and nothing was recorded, actual is left unset. If the event is still in the future, actual
    /// is set to the new planned value and marked recorded. Example: planned 8, actual 6, tagEnergy
    /// 3, past event gives planned 5 and actual 3; the same future event gives planned 5 and actual
    /// 5. No result is clamped, so values can go negative.
    /// </summary>
    public void RemoveTagAndAdjustEnergy(string tagId, int tagEnergy)
    {
        if (_annotation == null || _annotation.tags == null || !_annotation.tags.Contains(tagId))
            return;

        _annotation.RemoveTag(tagId);

        int plannedValue = _annotation.plannedEnergy - tagEnergy;
        _annotation.SetPlannedEnergy(plannedValue);

        // Compares local DateTime.Now with the override-aware local dates; an event is past once
        // its end is at or before now.
        DateTime now = DateTime.Now;
        bool isPast = endDateWithOverride <= now;
        bool isOngoing = !isPast && startDateWithOverride <= now;
        bool hasActual = isPast || isOngoing;

        if (hasActual && !_annotation.hasActualEnergy)
            return;

        _annotation.SetActualEnergy(hasActual ? _annotation.actualEnergy - tagEnergy : plannedValue);
    }


    public CalendarRecurrence recurrence => _recurrence;

    public CalendarAnnotationSource annotationSource => _annotationSource;

    public List<CalendarReminder> reminders => _reminders;
    /// <summary>
    /// Only the first reminder is exposed here; SetReminder edits this same slot.
    /// </summary>
    public CalendarReminder firstReminder => _reminders != null && _reminders.Count > 0 ? _reminders[0] : null;

    /*///////////////////////////////////////////////////////////////////////////////////

        Functions

    */ //////////////////////////////////////////////////////////////////////////////////
    
    public CalendarItem(Dictionary<string, object> dic)
    {
        UpdateData(dic);
    }
    
    /// <summary>
    /// Text fields are reset to null when missing. Start and end are only overwritten when
    /// DateTime.TryParse succeeds, so a missing or unparsable date keeps the previous timestamp. A
    /// parsed value with no time zone is treated as local by ToUniversalTime.
    /// </summary>
    public void UpdateData(Dictionary<string, object> dic)
    {
        _id = DicTools.GetValueString(dic, KEY_ID, null);
        _sourceId = DicTools.GetValueString(dic, KEY_SOURCE_ID, null);
        _externalId = DicTools.GetValueString(dic, KEY_EXTERNAL_ID, null);
        _recurrenceId = DicTools.GetValueString(dic, KEY_RECURRENCE_ID, null);
        _seriesId = DicTools.GetValueString(dic, KEY_SERIES_ID, null);
        _title = DicTools.GetValueString(dic, KEY_TITLE, null);

        DateTime dateTime;
        string dateTimeString = DicTools.GetValueString(dic, KEY_START, null);
        if (DateTime.TryParse(dateTimeString, out dateTime))
        {
            _startTimestamp = UtilsDateFormat.GetTimestampFromUnixEpoch(dateTime.ToUniversalTime());
        }

        dateTimeString = DicTools.GetValueString(dic, KEY_END, null);
        if (DateTime.TryParse(dateTimeString, out dateTime))
        {
            _endTimestamp = UtilsDateFormat.GetTimestampFromUnixEpoch(dateTime.ToUniversalTime());
        }

        _location = DicTools.GetValueString(dic, KEY_LOCATION, null);
        _description = DicTools.GetValueString(dic, KEY_DESCRIPTION, null);
        // all_day is nullable: a present key gives a bool (false if unreadable), and an absent key
        // gives null.
        _allDay = dic.ContainsKey(KEY_ALL_DAY) ? DicTools.GetValueBool(dic, KEY_ALL_DAY, false) : null;
        // A null annotation dictionary keeps the existing annotation, unlike recurrence and
        // annotation source, which are cleared when their keys are missing.
        UpdateAnnotation(DicTools.GetValueDictionary(dic, KEY_ANNOTATION));
        UpdateRecurrence(DicTools.GetValueDictionary(dic, KEY_RECURRENCE));
        UpdateRecurrenceSource(DicTools.GetValueDictionary(dic, KEY_ANNOTATION_SOURCE));
        UpdateReminders(DicTools.GetValueList(dic, KEY_REMINDERS));
        _hasTodoLists = DicTools.GetValueBool(dic, KEY_HAS_TODO_LISTS, false);
    }

    public void UpdateAnnotation(Dictionary<string, object> dicAnnotation)
    {
        if (dicAnnotation == null)
            return;

        if (_annotation == null)
            CreateAnnotation(dicAnnotation);
        else
            _annotation.UpdateData(dicAnnotation);
    }

    public void UpdateRecurrence(Dictionary<string, object> dicRecurrence)
    {
        if (dicRecurrence == null)
        {
            _recurrence = null;
        }
        else if(_recurrence == null)
        {
            CreateRecurence(dicRecurrence);
        }
        else
        {
            _recurrence.UpdateData(dicRecurrence);
        }
    }

    public void UpdateRecurrenceSource(Dictionary<string, object> dicRecurrenceSource)
    {
        if (dicRecurrenceSource == null)
        {
            _annotationSource = null;
        }
        else if(_annotationSource == null)
        {
            CreateAnnotationSource(dicRecurrenceSource);
        }
        else
        {
            _annotationSource.UpdateData(dicRecurrenceSource);
        }
    }

    /// <summary>
    /// Reminders are always rebuilt from the list, entries that are not dictionaries are skipped,
    /// and a null list clears them.
    /// </summary>
    public void UpdateReminders(List<object> list)
    {
        if (list == null)
        {
            _reminders = null;
            return;
        }

        _reminders = new List<CalendarReminder>();

        foreach (object reminderDic in list)
        {
            var dicReminder = reminderDic as Dictionary<string, object>;
            if (dicReminder != null)
                _reminders.Add(new CalendarReminder(dicReminder));
        }
    }

    /// <summary>
    /// Updates the first reminder in place, or adds one when the list is empty; any further
    /// reminders are untouched.
    /// </summary>
    public void SetReminder(int offsetMinutes, string scope = "single")
    {
        if(_reminders == null)
            _reminders = new List<CalendarReminder>();

        if(_reminders.Count > 0)
        {
            _reminders[0].UpdateData(new Dictionary<string, object>
            {
                { "offset_minutes", offsetMinutes },
                { KEY_SCOPE, scope }
            });
        }
        else
        {
            _reminders.Add(new CalendarReminder(new Dictionary<string, object>
            {
                { "offset_minutes", offsetMinutes },
                { KEY_SCOPE, scope }
            }));
        }
    }

    /// <summary>
    /// Leaves an empty list rather than null. GetDataAsDic treats both the same way and omits the
    /// reminders key.
    /// </summary>
    public void ClearReminders()
    {
        _reminders?.Clear();
    }

    public void AddTag(string tagId)
    {
        if(_annotation != null)
            _annotation.AddTag(tagId);
    }

    public void RemoveTag(string tagId)
    {
        if(_annotation != null)
            _annotation.RemoveTag(tagId);
    }

    /// <summary>
    /// Uses the base local dates and raw fields without overrides; null text fields print as empty
    /// lines.
    /// </summary>
    public override string ToString()
    {
        return this.startDate.ToString("dd/MM/yyyy HH:mm") + " --> " + this.endDate.ToString("dd/MM/yyyy HH:mm")+ ":\n" +
            this._title + "\n" + this._description + "\n" + this._location + "\n";
    }

    /// <summary>
    /// Replaces any existing annotation with defaults, taking the color from
    /// AppManager.instance.calendarManager, which must already be set up.
    /// </summary>
    public void CreateAnnotation()
    {
        Color color = AppManager.instance.calendarManager.GetDefaultColorFromItem(this);
        _annotation = CalendarAnnotation.CreateDefaultAnnotation(color);
    }

    /// <summary>
    /// A null dictionary leaves the current annotation as it is.
    /// </summary>
    public void CreateAnnotation(Dictionary<string, object> dic)
    {
        if(dic != null)
            _annotation = new CalendarAnnotation(dic);
    }

    public void CreateRecurence(Dictionary<string, object> dic)
    {
        if(dic != null)
            _recurrence = new CalendarRecurrence(dic);
    }

    public void CreateAnnotationSource(Dictionary<string, object> dic)
    {
        if (dic != null)
            _annotationSource = new CalendarAnnotationSource(dic);
    }

    /// <summary>
    /// Counts only fields the given item actually sets: a timestamp above 0, a non-empty title,
    /// location or description, or a present all-day value. For example, an override with title ""
    /// and start 0 against a base titled "A" gives false. Location and description are read through
    /// getters that never return null, then compared with the raw base fields.
    /// </summary>
    public bool CompareWithOverride(CalendarItem item)
    {
        if(item == null)
            return false;

        if(item.startTimestamp > 0 && _startTimestamp != item.startTimestamp)
            return true;

        if(item.endTimestamp > 0 && _endTimestamp != item.endTimestamp)
            return true;

        if(!string.IsNullOrEmpty(item.title) && _title != item.title)
            return true;

        if(!string.IsNullOrEmpty(item.location) && _location != item.location)
            return true;

        if(!string.IsNullOrEmpty(item.description) && _description != item.description)
            return true;

        if(item.hasAllDayValue && this.allDay != item.allDay)
            return true;

        return false;
    }


    /// <summary>
    /// Ids are stored as strings but written as numbers through ToLong and ToInt32. Dates are
    /// written in round-trip "o" format from the stored timestamps, and empty strings and zero
    /// timestamps are left out. Recurrence id, series id, has_todo_lists and energyAlert are not
    /// written.
    /// </summary>
    public Dictionary<string, object> GetDataAsDic()
    {
        Dictionary<string, object> dic = new Dictionary<string,object>();

        if(!string.IsNullOrEmpty(_id))
            dic[KEY_ID] = _id.ToLong();

        if(!string.IsNullOrEmpty(_sourceId))
            dic[KEY_SOURCE_ID] = _sourceId.ToInt32();

        if(!string.IsNullOrEmpty(_externalId))
            dic[KEY_EXTERNAL_ID] = _externalId;

        if(this._startTimestamp > 0)
            dic[KEY_START] = UtilsDateFormat.GetDateTimeFromUTCTimeStamp(_startTimestamp).ToString("o");

        if(this._endTimestamp > 0)
            dic[KEY_END] = UtilsDateFormat.GetDateTimeFromUTCTimeStamp(_endTimestamp).ToString("o");

        if(!string.IsNullOrEmpty(_location))
            dic[KEY_LOCATION] = _location;

        if(!string.IsNullOrEmpty(_title))
            dic[KEY_TITLE] = _title;

        if(!string.IsNullOrEmpty(_description))
            dic[KEY_DESCRIPTION] = _description;

        if(_allDay.HasValue)
            dic[KEY_ALL_DAY] = _allDay.Value;

        if(_annotation != null)
            dic[KEY_ANNOTATION] = _annotation.GetDataAsDic();

        if(_recurrence != null)
            dic[KEY_RECURRENCE] = _recurrence.GetDataAsDic();

        if(_annotationSource != null)
            dic[KEY_ANNOTATION_SOURCE] = _annotationSource.GetDataAsDic();

        // An empty reminder list is left out just like a null one, so the receiver cannot tell
        // them apart.
        if (_reminders != null && _reminders.Count > 0)
        {
            List<object> reminderList = new List<object>();

            foreach (CalendarReminder reminder in _reminders)
                reminderList.Add(reminder.GetDataAsDic());

            dic[KEY_REMINDERS] = reminderList;
        }

        return dic;
    }
}
