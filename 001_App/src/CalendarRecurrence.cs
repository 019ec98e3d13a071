/*
 * Holds an event recurrence rule read from a string-keyed dictionary, lets editors change it
 * through setters, writes it back with GetDataAsDic and renders a localized one-line summary. The
 * fields mirror the dictionary keys one to one. UpdateData overwrites all five at once, while each
 * setter changes one or two. The static GetDisplayText overloads chain from an instance to raw
 * values, then to BuildWeekDaysText and BuildEndText, which turn day codes and the count or end
 * date into localized text through ReplaceTokens.
 */
using ExternalTools.Common.Tools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using L = ExternalTools.LangManager.L;

public class CalendarRecurrence
{
    // Ex : "until": "2021-01-08T14:00:00.000",

    // Ex : "recurrence": { "frequency": "DAILY", "interval": 2 }
    public const string KEY_FREQUENCY = "frequency";

    // Ex : "recurrence": { "frequency": "WEEKLY", "by_week_day": ["MO", "WE", "FR"] }
    public const string KEY_BY_WEEK_DAY = "by_week_day";

    // Ex : "recurrence": { "frequency": "DAILY", "count": 30 }
    public const string KEY_COUNT = "count";

    // Ex : "recurrence": { "frequency": "DAILY", "interval": 2 }
    public const string KEY_INTERVAL = "interval";

    // Ex : "recurrence": {"frequency": "DAILY", "until": "2021-04-14T00:00:00.000Z"}
    public const string KEY_UNTIL = "until";

    /* Get Values */

    private string _frequency;
    public string frequency { get { return _frequency; } }

    public FrequencyType frequencyType
    {
        get
        {
            FrequencyType res;
            // Enum.TryParse without the ignoreCase flag is case-sensitive, so "weekly" gives NONE
            // here although GetDisplayText upper-cases before matching. A null frequency also
            // fails and gives NONE, while a numeric string such as "1" parses to WEEKLY.
            bool success = Enum.TryParse(_frequency, out res);
            return (!success) ? FrequencyType.NONE : res;
        }
    }

    private string[] _byWeekDay;
    public string[] byWeekDay { get { return _byWeekDay; } }

    private int _count;
    public int count { get { return _count; } }

    private int _interval;
    /// <summary>
    /// Values below 1, such as a zero or missing interval, read as 1. The raw field is kept
    /// unchanged, and GetDataAsDic writes that raw value.
    /// </summary>
    public int interval { get { return _interval >= 1 ? _interval : 1; } }

    private string _until;
    public string until { get { return _until; } }

    /// <summary>
    /// True for any frequency whose rule is open-ended, repeats every single period and names no
    /// weekdays. Because it reads the clamped interval, a stored interval of 0 still counts: DAILY
    /// with interval 0 is simple, DAILY with interval 2 is not.
    /// </summary>
    public bool isSimple { get { return string.IsNullOrEmpty(_until) && _count == 0 && interval == 1 && (_byWeekDay == null || _byWeekDay.Length == 0); } }

    public CalendarRecurrence(Dictionary<string, object> dic)
    {
        UpdateData(dic);
    }

    /// <summary>
    /// Every field is replaced, so a key missing from dic resets that field to whatever DicTools
    /// returns for an absent key instead of keeping the old value.
    /// </summary>
    public void UpdateData(Dictionary<string, object> dic)
    {
        _frequency = DicTools.GetValueString(dic, KEY_FREQUENCY);
        _byWeekDay = DicTools.GetValueListAsStringArray(dic, KEY_BY_WEEK_DAY);
        _count = DicTools.GetValueInt32(dic, KEY_COUNT);
        _interval = DicTools.GetValueInt32(dic, KEY_INTERVAL);
        _until = DicTools.GetValueString(dic, KEY_UNTIL);
    }

    /// <summary>
    /// No clamping happens here: 0 or a negative value is stored as is, read back as 1 by interval
    /// but written raw by GetDataAsDic.
    /// </summary>
    public void SetInterval(int interval)
    {
        _interval = interval;
    }

    public void SetCount(int count)
    {
        _count = count;
    }

    public void SetFrequency(FrequencyType frequencyType)
    {
        // Stores the enum name, so NONE becomes "NONE", which GetDisplayText does not match and
        // renders as an empty string.
        _frequency = frequencyType.ToString();
    }

    public void ResetUntil()
    {
        _until = null;
    }

    public void SetUntil(DateTime date)
    {
        // The "o" round-trip format keeps the DateTime kind: a UTC date ends in "Z", a local one
        // carries its offset, and an unspecified one has neither.
        _until = date.ToString("o");
    }

    public void SetByWeekDay(string[] byWeekDay)
    {
        _byWeekDay = byWeekDay;
    }

    /// <summary>
    /// Keeps count and until mutually exclusive. param must be a boxed DateTime for DATE and a
    /// boxed int for COUNT; null or another boxed type such as long throws in the unboxing cast. An
    /// EndType outside the three cases changes nothing.
    /// </summary>
    public void SetEndType(EndType endType, object param = null)
    {
        switch (endType)
        {
            case EndType.NEVER:
                _count = 0;
                _until = null;
                break;
            case EndType.DATE:
                _count = 0;
                _until = ((DateTime)param).ToString("o");
                break;
            case EndType.COUNT:
                _count = (int)param;
                _until = null;
                break;
        }
    }

    /* Transform data */

    public Dictionary<string, object> GetDataAsDic()
    {
        Dictionary<string, object> dataDic = new Dictionary<string, object>();
        dataDic[KEY_FREQUENCY] = _frequency;
        // The comparison is exact and case-sensitive, so weekdays are written only when the
        // frequency text is exactly "WEEKLY". For any other frequency, stored weekdays are left
        // out of the output.
        if (_frequency == FrequencyType.WEEKLY.ToString())
        {
            List<object> values = null;
            if (_byWeekDay != null)
            {
                // The day codes are copied into a new List<object>, so the output holds a list
                // rather than the instance's own array.
                values = new List<object>();
                foreach (string day in _byWeekDay)
                    values.Add(day);
            }
            if (values != null)
                dataDic[KEY_BY_WEEK_DAY] = values;
        }
        // A count of 0 means no count limit and is omitted. The interval, by contrast, is always
        // written, even when it is 0.
        if (_count > 0)
            dataDic[KEY_COUNT] = _count;
        dataDic[KEY_INTERVAL] = _interval;
        if (!string.IsNullOrEmpty(_until))
            dataDic[KEY_UNTIL] = _until;
        return dataDic;
    }

    /* Create data */
    public static Dictionary<string, object> CreateNewDataDic()
    {
        // The default is a daily rule repeating every day, with no count or end date.
        Dictionary<string, object> reminderDic = new Dictionary<string, object>();
        reminderDic[KEY_FREQUENCY] = FrequencyType.DAILY.ToString();
        reminderDic[KEY_INTERVAL] = 1;
        return reminderDic;
    }

    public string GetDisplayText()
    {
        return GetDisplayText(this);
    }

    public static string GetDisplayText(CalendarRecurrence recurrence)
    {
        if (recurrence == null) return "";
        string frequency = recurrence.frequency;
        int interval = recurrence.interval;
        // A count of 0 becomes null so BuildEndText falls through to the until date.
        int? count = recurrence.count > 0 ? recurrence.count : (int?)null;
        string until = recurrence.until;
        string[] byDay = recurrence.byWeekDay;
        return GetDisplayText(frequency, interval, count, until, byDay);
    }

    public static string GetDisplayText(string frequency, int interval = 1, int? count = null, string until = null, string[] byWeekDay = null)
    {
        // Blank or whitespace-only frequency text yields an empty string.
        if (string.IsNullOrWhiteSpace(frequency)) return "";

        // Trimming and upper-casing let " weekly" match the WEEKLY case. An interval of 0 or below
        // is shown as 1.
        string freq = frequency.Trim().ToUpperInvariant();
        if (interval <= 0) interval = 1;

        // 1) Base : fréquence + jours de la semaine
        string baseText = "";
        // Example: WEEKLY, interval 2, days ["MO","WE","FR"] and count 5 give the WeeklyInterval
        // text with %COUNT% set to "2", a space and the multiple-days text. Then come the
        // separator, a space and the CountMultiple text with %COUNT% set to "5".
        switch (freq)
        {
            case "DAILY":
                baseText = interval == 1 ? L.Get("Global_Recurrence_Daily") : ReplaceTokens(L.Get("Global_Recurrence_DailyInterval"), ("%COUNT%", interval.ToString()));
                break;

            case "WEEKLY":
                baseText = interval == 1 ? L.Get("Global_Recurrence_Weekly") : ReplaceTokens(L.Get("Global_Recurrence_WeeklyInterval"), ("%COUNT%", interval.ToString()));

                // by day (si présent)
                string byDayText = BuildWeekDaysText(byWeekDay);
                if (!string.IsNullOrEmpty(byDayText)) baseText = $"{baseText} {byDayText}";

                break;

            case "MONTHLY":
                baseText = interval == 1 ? L.Get("Global_Recurrence_Monthly") : ReplaceTokens(L.Get("Global_Recurrence_MonthlyInterval"), ("%COUNT%", interval.ToString()));
                break;

            case "YEARLY":
                baseText = interval == 1 ? L.Get("Global_Recurrence_Yearly") : ReplaceTokens(L.Get("Global_Recurrence_YearlyInterval"), ("%COUNT%", interval.ToString()));
                break;

            default:
                // An unrecognized frequency, including "NONE", returns an empty string even when
                // count or until are set.
                return "";
        }

        // 2) End : count or until
        string endText = BuildEndText(count, until);
        if (!string.IsNullOrEmpty(endText))
            baseText = baseText + L.Get("Global_Recurrence_Separator") + " " + endText;

        return baseText;
    }

    private static string BuildEndText(int? count, string until)
    {
        // Priority: count > until
        if (count.HasValue && count.Value > 0)
        {
            // A count of exactly 1 uses the singular text with no number; 2 or more fills %COUNT%.
            return count.Value == 1 ? L.Get("Global_Recurrence_CountSingle") : ReplaceTokens(L.Get("Global_Recurrence_CountMultiple"), ("%COUNT%", count.Value.ToString()));
        }

        // Parsing uses the current culture. RoundtripKind keeps a "Z" value as UTC instead of
        // shifting it to local time, so a midnight UTC value shows that same calendar day. An
        // unparsable until gives an empty end text, and the "/" in the output format becomes the
        // current culture's date separator.
        if (!string.IsNullOrEmpty(until) &&
            DateTime.TryParse(until, null, DateTimeStyles.RoundtripKind, out DateTime untilDate))
        {
            return ReplaceTokens(L.Get("Global_Recurrence_Until"), ("%DATE%", untilDate.ToString("dd/MM/yyyy")));
        }

        return "";
    }

    static string BuildWeekDaysText(string[] byWeekDay)
    {
        if (byWeekDay == null || byWeekDay.Length == 0) return "";

        // Sécurité + normalisation
        var days = byWeekDay
                    .Select(GetDayTextKey)
                    .Where(k => !string.IsNullOrEmpty(k))
                    .Select(k => L.Get(k))
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();

        // Codes with no mapping, such as "1MO", and days whose localized text is empty are
        // dropped, so this count can be smaller than the input; order and duplicates are kept.
        if (days.Count == 0) return "";

        if (days.Count == 1)
            return ReplaceTokens(L.Get("Global_Recurrence_OnDay"), ("%DAY%", days[0]));

        if (days.Count == 2)
            return ReplaceTokens(L.Get("Global_Recurrence_OnDayTwo"), ("%DAY1%", days[0]), ("%DAY2%", days[1]));

        // 3 jours ou plus : "lun., mer. et ven."
        var first = string.Join(", ", days.Take(days.Count - 1));
        var last = days.Last();
        return ReplaceTokens(L.Get("Global_Recurrence_OnDayMultiple"), ("%DAYS%", first), ("%DAYLAST%", last));
    }

    static string GetDayTextKey(string icalDay)
    {
        if (string.IsNullOrWhiteSpace(icalDay)) return "";

        // Matching ignores case and surrounding whitespace, so " mo" maps to Global_Date_Days_1,
        // and so on through SU at Global_Date_Days_7.
        switch (icalDay.Trim().ToUpperInvariant())
        {
            case "MO": return "Global_Date_Days_1";
            case "TU": return "Global_Date_Days_2";
            case "WE": return "Global_Date_Days_3";
            case "TH": return "Global_Date_Days_4";
            case "FR": return "Global_Date_Days_5";
            case "SA": return "Global_Date_Days_6";
            case "SU": return "Global_Date_Days_7";
            default: return ""; // valeur inconnue (ou variantes type "1MO") -> on ignore
        }
    }

    static string ReplaceTokens(string source, params (string token, string value)[] replacements)
    {
        // A null or empty source comes back unchanged. Replacements apply in the given order with
        // ordinal String.Replace, so text inserted by one pair is searched again by the later
        // pairs.
        if (string.IsNullOrEmpty(source)) return source;

        string result = source;
        foreach (var r in replacements)
            result = result.Replace(r.token, r.value);

        return result;
    }

    public enum FrequencyType
    {
        DAILY,
        WEEKLY,
        MONTHLY,
        YEARLY,
        /// <summary>
        /// NONE is what frequencyType returns when the stored text does not parse.
        /// </summary>
        NONE
    }

    public enum EndType
    {
        /// <summary>
        /// Picks which of count and until SetEndType fills; NEVER clears both.
        /// </summary>
        NEVER,
        DATE,
        COUNT
    }

    public enum Scope   // where the recurrence must apply
    {
        single,             // only the selected one
        this_and_following, // the selected one and those after it
        all                 // every recurrence
    }
}
