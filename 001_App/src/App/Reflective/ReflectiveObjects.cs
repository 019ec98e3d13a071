/*
 * Turns dictionary-shaped API payloads into typed objects for reflective sessions, messages,
 * syntheses and preferences, and turns preferences and synthesis lists back into dictionaries.
 * Each data type has an empty constructor and a dictionary constructor; the dictionary constructor
 * returns at once on null, so the field initializers stay in place. The list, pair and created
 * wrappers read nested sub-dictionaries and hand each one to the matching item constructor,
 * skipping any entry that is not itself a dictionary. The static extension classes map enum values
 * to and from API strings and localization keys, returning a fixed default for anything unmatched,
 * and the period extension also computes calendar date ranges.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Reflective
{
    /// <summary>
    /// Session record built from an API dictionary, with one KEY_ constant per field it reads.
    /// </summary>
    public class ReflectiveSession
    {
        public const string KEY_ID = "id";
        public const string KEY_USER_ID = "user_id";
        public const string KEY_PERIOD_START = "period_start";
        public const string KEY_PERIOD_END = "period_end";
        public const string KEY_PERIOD_LABEL = "period_label";
        public const string KEY_STATUS = "status";
        public const string KEY_AI_PERSONA_SNAPSHOT = "ai_persona_snapshot";
        public const string KEY_INDICATOR_SNAPSHOT = "indicator_snapshot";
        public const string KEY_CREATED_AT = "created_at";
        public const string KEY_UPDATED_AT = "updated_at";
        public const string KEY_CLOSED_AT = "closed_at";

        public int id;
        public int userId;
        public System.DateTime periodStart;
        public System.DateTime periodEnd;
        public string periodLabel;
        public ReflectiveStatus status;
        /// <summary>
        /// Kept as the raw nested dictionary from the payload, with no typed wrapper; null when the
        /// key is absent or not a dictionary, as reported by DicTools.
        /// </summary>
        public Dictionary<string, object> aiPersonaSnapshot;
        public Dictionary<string, object> indicatorSnapshot;
        public System.DateTime createdAt;
        public System.DateTime updatedAt;
        /// <summary>
        /// Nullable, unlike the other timestamps, so that a session that is still open can be told
        /// apart from a parse failure.
        /// </summary>
        public System.DateTime? closedAt;

        public ReflectiveSession() { }

        public ReflectiveSession(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            // Numbers are read through ConvertTools.ToFloat, with 0f passed as its second
            // argument, and the int cast truncates any fractional part, so 12.9 becomes 12.
            id = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_ID), 0f);
            userId = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_USER_ID), 0f);
            // DateTime.TryParse sets the out field to DateTime.MinValue when the string is missing
            // or cannot be parsed, so a bad date does not throw; the same holds for every TryParse
            // in this file.
            System.DateTime.TryParse(DicTools.GetValueString(dic, KEY_PERIOD_START), out periodStart);
            System.DateTime.TryParse(DicTools.GetValueString(dic, KEY_PERIOD_END), out periodEnd);
            periodLabel = DicTools.GetValueString(dic, KEY_PERIOD_LABEL);
            // Unknown or missing status strings fall back to Open in FromApiString.
            status = ReflectiveStatusExtensions.FromApiString(DicTools.GetValueString(dic, KEY_STATUS));
            aiPersonaSnapshot = DicTools.GetValueDictionary(dic, KEY_AI_PERSONA_SNAPSHOT);
            indicatorSnapshot = DicTools.GetValueDictionary(dic, KEY_INDICATOR_SNAPSHOT);
            System.DateTime.TryParse(DicTools.GetValueString(dic, KEY_CREATED_AT), out createdAt);
            System.DateTime.TryParse(DicTools.GetValueString(dic, KEY_UPDATED_AT), out updatedAt);
            string closedStr = DicTools.GetValueString(dic, KEY_CLOSED_AT);
            // closedAt ends up null when the string is empty, missing or unparsable, and otherwise
            // holds the parsed time.
            closedAt = (!string.IsNullOrEmpty(closedStr) && System.DateTime.TryParse(closedStr, out var parsed)) ? parsed : (System.DateTime?)null;
        }
    }

    /// <summary>
    /// Page of sessions plus a total count; total comes from the payload and is not derived from
    /// items.Count.
    /// </summary>
    public class ReflectiveSessionList
    {
        public const string KEY_ITEMS = "items";
        public const string KEY_TOTAL = "total";

        /// <summary>
        /// Initialized here, so callers get an empty list, never null, even when dic is null or has
        /// no items array.
        /// </summary>
        public List<ReflectiveSession> items = new List<ReflectiveSession>();
        public int total;

        public ReflectiveSessionList() { }

        public ReflectiveSessionList(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            total = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_TOTAL), 0f);
            List<object> list = DicTools.GetValueList(dic, KEY_ITEMS);
            if (list == null) return;
            foreach (object o in list)
            {
                // Elements that are not dictionaries are skipped without error, so items can be
                // shorter than the raw array.
                if (o is Dictionary<string, object> d) items.Add(new ReflectiveSession(d));
            }
        }
    }

    /// <summary>
    /// Chat message in a session; its optional metadata can carry a pending_action object that
    /// describes an action proposed to the user.
    /// </summary>
    public class ReflectiveMessage
    {
        public const string KEY_ID = "id";
        public const string KEY_SESSION_ID = "session_id";
        public const string KEY_ROLE = "role";
        public const string KEY_CONTENT = "content";
        public const string KEY_TOKEN_COUNT = "token_count";
        public const string KEY_LLM_MODEL = "llm_model";
        public const string KEY_LATENCY_MS = "latency_ms";
        public const string KEY_CREATED_AT = "created_at";
        public const string KEY_METADATA = "metadata";

        public const string META_PENDING_ACTION = "pending_action";
        public const string META_ACTION = "action";
        public const string META_PARAMS = "params";
        public const string META_CONFIRMED_AT = "confirmed_at";
        public const string META_CANCELLED_AT = "cancelled_at";

        /// <summary>
        /// Action names that the pending_action "action" field may hold; this class only stores the
        /// constants and does not check the field against them.
        /// </summary>
        public const string ACTION_CREATE_EVENT = "create_event";
        public const string ACTION_UPDATE_EVENT = "update_event";
        public const string ACTION_DELETE_EVENT = "delete_event";
        public const string ACTION_LOG_ENERGY = "log_energy";

        public int id;
        public int sessionId;
        /// <summary>
        /// Defaults to User, which matches the fallback in ReflectiveRoleExtensions.FromApiString.
        /// </summary>
        public ReflectiveRole role = ReflectiveRole.User;
        public string content;
        public int tokenCount;
        public string llmModel;
        public int latencyMs;
        public System.DateTime createdAt;
        public Dictionary<string, object> metadata;

        /// <summary>
        /// All of these properties recompute from metadata on each access, with no caching, so
        /// changing metadata changes their results at once.
        /// </summary>
        public bool HasPendingAction => GetPendingAction() != null;
        /// <summary>
        /// Confirmed means pending_action has a non-empty confirmed_at string; the timestamp itself
        /// is not parsed.
        /// </summary>
        public bool IsConfirmed => !string.IsNullOrEmpty(GetPendingActionField(META_CONFIRMED_AT));
        public bool IsCancelled => !string.IsNullOrEmpty(GetPendingActionField(META_CANCELLED_AT));
        /// <summary>
        /// True once either confirmed_at or cancelled_at is set; a message with no pending action
        /// gives false, because both fields read as null.
        /// </summary>
        public bool IsResolved => IsConfirmed || IsCancelled;
        public string PendingActionName => GetPendingActionField(META_ACTION);
        public Dictionary<string, object> PendingActionParams => GetPendingActionDict(META_PARAMS);

        /// <summary>
        /// Shared lookup behind the properties; it returns null when metadata is null or has no
        /// pending_action dictionary, which every caller below passes through as null.
        /// </summary>
        private Dictionary<string, object> GetPendingAction()
        {
            if (metadata == null) return null;
            return DicTools.GetValueDictionary(metadata, META_PENDING_ACTION);
        }

        private string GetPendingActionField(string key)
        {
            var pa = GetPendingAction();
            return pa != null ? DicTools.GetValueString(pa, key) : null;
        }

        private Dictionary<string, object> GetPendingActionDict(string key)
        {
            var pa = GetPendingAction();
            return pa != null ? DicTools.GetValueDictionary(pa, key) : null;
        }

        public ReflectiveMessage() { }
        /// <summary>
        /// Fills fields from an API message dictionary; keys that are absent leave numbers at 0 and
        /// createdAt at DateTime.MinValue.
        /// </summary>
        public ReflectiveMessage(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            id = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_ID), 0f);
            sessionId = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_SESSION_ID), 0f);
            role = ReflectiveRoleExtensions.FromApiString(DicTools.GetValueString(dic, KEY_ROLE));
            content = DicTools.GetValueString(dic, KEY_CONTENT);
            tokenCount = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_TOKEN_COUNT), 0f);
            llmModel = DicTools.GetValueString(dic, KEY_LLM_MODEL);
            latencyMs = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_LATENCY_MS), 0f);
            System.DateTime.TryParse(DicTools.GetValueString(dic, KEY_CREATED_AT), out createdAt);
            // Metadata is stored as-is; the pending-action properties above read from it lazily.
            metadata = DicTools.GetValueDictionary(dic, KEY_METADATA);
        }
    }

    /// <summary>
    /// One page of messages; hasMore marks that more messages exist beyond this page, and no total
    /// count is kept.
    /// </summary>
    public class ReflectiveMessageList
    {
        public const string KEY_ITEMS = "items";
        public const string KEY_HAS_MORE = "has_more";

        public List<ReflectiveMessage> items = new List<ReflectiveMessage>();
        public bool hasMore;

        public ReflectiveMessageList() { }

        public ReflectiveMessageList(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            // ConvertTools.ToBool gets false as its second argument, so a missing has_more key
            // leaves hasMore false.
            hasMore = ConvertTools.ToBool(DicTools.GetValue(dic, KEY_HAS_MORE), false);
            List<object> list = DicTools.GetValueList(dic, KEY_ITEMS);
            if (list == null) return;
            foreach (object o in list)
            {
                if (o is Dictionary<string, object> d) items.Add(new ReflectiveMessage(d));
            }
        }
    }

    /// <summary>
    /// Response holding the message the user sent and the assistant's reply; either side stays null
    /// when its key is missing or not a dictionary.
    /// </summary>
    public class ReflectiveMessagePair
    {
        public const string KEY_USER_MESSAGE = "user_message";
        public const string KEY_ASSISTANT_MESSAGE = "assistant_message";

        public ReflectiveMessage userMessage;
        public ReflectiveMessage assistantMessage;

        public ReflectiveMessagePair() { }

        public ReflectiveMessagePair(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            Dictionary<string, object> u = DicTools.GetValueDictionary(dic, KEY_USER_MESSAGE);
            if (u != null) userMessage = new ReflectiveMessage(u);
            Dictionary<string, object> a = DicTools.GetValueDictionary(dic, KEY_ASSISTANT_MESSAGE);
            if (a != null) assistantMessage = new ReflectiveMessage(a);
        }
    }

    /// <summary>
    /// Response to session creation: the new session and an opening greeting message, each null
    /// when absent.
    /// </summary>
    public class ReflectiveSessionCreated
    {
        public const string KEY_SESSION = "session";
        public const string KEY_GREETING = "greeting";

        public ReflectiveSession session;
        public ReflectiveMessage greeting;

        public ReflectiveSessionCreated() { }

        public ReflectiveSessionCreated(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            Dictionary<string, object> s = DicTools.GetValueDictionary(dic, KEY_SESSION);
            if (s != null) session = new ReflectiveSession(s);
            Dictionary<string, object> g = DicTools.GetValueDictionary(dic, KEY_GREETING);
            if (g != null) greeting = new ReflectiveMessage(g);
        }
    }

    /// <summary>
    /// Summary produced for a session; its topics, requests and conclusions lists sit under a
    /// nested "structured" object, not at the top level.
    /// </summary>
    public class ReflectiveSynthesis
    {
        public const string KEY_ID = "id";
        public const string KEY_USER_ID = "user_id";
        public const string KEY_SESSION_ID = "session_id";
        public const string KEY_TITLE = "title";
        public const string KEY_PERIOD_LABEL = "period_label";
        public const string KEY_BODY = "body";
        public const string KEY_PREVIEW = "preview";
        public const string KEY_STRUCTURED = "structured";
        public const string KEY_TOPICS = "topics";
        public const string KEY_REQUESTS = "requests";
        public const string KEY_CONCLUSIONS = "conclusions";
        public const string KEY_VERSION = "version";
        public const string KEY_CREATED_AT = "created_at";

        public int id;
        public int userId;
        public int sessionId;
        public string title;
        public string periodLabel;
        public string body;
        public string preview;
        /// <summary>
        /// The constructor overwrites these lists via ParseStringList, which returns an empty list
        /// rather than null, so they are non-null after construction.
        /// </summary>
        public List<string> topics = new List<string>();
        public List<string> requests = new List<string>();
        public List<string> conclusions = new List<string>();
        public int version;
        public System.DateTime createdAt;

        public ReflectiveSynthesis() { }

        public ReflectiveSynthesis(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            id = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_ID), 0f);
            userId = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_USER_ID), 0f);
            sessionId = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_SESSION_ID), 0f);
            title = DicTools.GetValueString(dic, KEY_TITLE);
            periodLabel = DicTools.GetValueString(dic, KEY_PERIOD_LABEL);
            body = DicTools.GetValueString(dic, KEY_BODY);
            preview = DicTools.GetValueString(dic, KEY_PREVIEW);
            version = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_VERSION), 0f);
            System.DateTime.TryParse(DicTools.GetValueString(dic, KEY_CREATED_AT), out createdAt);
            // structured may be null; ParseStringList handles that by returning empty lists.
            Dictionary<string, object> structured = DicTools.GetValueDictionary(dic, KEY_STRUCTURED);
            topics = ParseStringList(structured, KEY_TOPICS);
            requests = ParseStringList(structured, KEY_REQUESTS);
            conclusions = ParseStringList(structured, KEY_CONCLUSIONS);
        }

        /// <summary>
        /// Rebuilds the nested structured object with the same three keys the constructor reads, so
        /// the result can be parsed back by ParseStringList.
        /// </summary>
        public Dictionary<string, object> BuildStructuredDict()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            // A null list is written as an empty list, so the output always contains all three
            // keys with list values.
            dic.Add(KEY_TOPICS, topics ?? new List<string>());
            dic.Add(KEY_REQUESTS, requests ?? new List<string>());
            dic.Add(KEY_CONCLUSIONS, conclusions ?? new List<string>());
            return dic;
        }

        /// <summary>
        /// Collects the elements of dic[key] as strings, using ToString on each non-null element;
        /// for example the array [a, null, 3] gives ["a", "3"].
        /// </summary>
        private static List<string> ParseStringList(Dictionary<string, object> dic, string key)
        {
            List<string> result = new List<string>();
            // The explicit cast keeps the GetValueList result typed as List<object>; a null dic
            // skips the lookup entirely.
            List<object> list = dic != null ? (List<object>)DicTools.GetValueList(dic, key) : null;
            if (list == null) return result;
            foreach (object o in list)
            {
                if (o != null) result.Add(o.ToString());
            }
            return result;
        }
    }

    /// <summary>
    /// Page of syntheses with a server-side total, built the same way as ReflectiveSessionList.
    /// </summary>
    public class ReflectiveSynthesisList
    {
        public const string KEY_ITEMS = "items";
        public const string KEY_TOTAL = "total";

        public List<ReflectiveSynthesis> items = new List<ReflectiveSynthesis>();
        public int total;

        public ReflectiveSynthesisList() { }

        public ReflectiveSynthesisList(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            total = (int)ConvertTools.ToFloat(DicTools.GetValue(dic, KEY_TOTAL), 0f);
            List<object> list = DicTools.GetValueList(dic, KEY_ITEMS);
            if (list == null) return;
            foreach (object o in list)
            {
                if (o is Dictionary<string, object> d) items.Add(new ReflectiveSynthesis(d));
            }
        }
    }

    /// <summary>
    /// User preferences for the reflective feature; the field initializers are the defaults used
    /// when a key is absent.
    /// </summary>
    public class ReflectivePrefs
    {
        public const string KEY_ENABLED = "enabled";
        public const string KEY_ADDRESS_FORM = "address_form";
        public const string KEY_WARMTH = "warmth";
        public const string KEY_ENCOURAGEMENT = "encouragement";
        public const string KEY_DEFAULT_PERIOD = "default_period";
        public const string KEY_SEND_INDICATOR_SUMMARY = "send_indicator_summary";

        /// <summary>
        /// addressForm has no initializer, so it starts at the enum's zero value.
        /// </summary>
        public bool enabled = true;
        public ReflectiveAddressForm addressForm;
        public int warmth = 60;
        public int encouragement = 50;
        public ReflectivePeriod defaultPeriod = ReflectivePeriod.Week;
        public bool sendIndicatorSummary = true;

        public ReflectivePrefs() { }

        public ReflectivePrefs(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            // Each key is applied only when present, so a partial dictionary updates just those
            // fields and keeps the other defaults; an explicit null value is still passed to the
            // converter.
            if (dic.ContainsKey(KEY_ENABLED)) enabled = ConvertTools.ToBool(dic[KEY_ENABLED]);
            if (dic.ContainsKey(KEY_ADDRESS_FORM)) addressForm = ReflectiveAddressFormExtensions.FromApiString(DicTools.GetValueString(dic, KEY_ADDRESS_FORM));
            // The conversion truncates, so 72.8 gives warmth 72; no range check is made on warmth
            // or encouragement.
            if (dic.ContainsKey(KEY_WARMTH)) warmth = (int)ConvertTools.ToFloat(dic[KEY_WARMTH]);
            if (dic.ContainsKey(KEY_ENCOURAGEMENT)) encouragement = (int)ConvertTools.ToFloat(dic[KEY_ENCOURAGEMENT]);
            if (dic.ContainsKey(KEY_DEFAULT_PERIOD)) defaultPeriod = ReflectivePeriodExtensions.FromApiString(DicTools.GetValueString(dic, KEY_DEFAULT_PERIOD));
            if (dic.ContainsKey(KEY_SEND_INDICATOR_SUMMARY)) sendIndicatorSummary = ConvertTools.ToBool(dic[KEY_SEND_INDICATOR_SUMMARY]);
        }

        /// <summary>
        /// Writes all six preference keys, whatever their values, converting the enums to their API
        /// strings; the key names match the ones the dictionary constructor reads.
        /// </summary>
        public Dictionary<string, object> ToApiDict()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add(KEY_ENABLED, enabled);
            dic.Add(KEY_ADDRESS_FORM, addressForm.ToApiString());
            dic.Add(KEY_WARMTH, warmth);
            dic.Add(KEY_ENCOURAGEMENT, encouragement);
            dic.Add(KEY_DEFAULT_PERIOD, defaultPeriod.ToApiString());
            dic.Add(KEY_SEND_INDICATOR_SUMMARY, sendIndicatorSummary);
            return dic;
        }
    }

    /// <summary>
    /// Maps ReflectiveStatus to and from API strings and localization keys.
    /// </summary>
    public static class ReflectiveStatusExtensions
    {
        public const string API_OPEN = "open";
        public const string API_CLOSED = "closed";
        public const string API_ARCHIVED = "archived";

        public static string ToApiString(this ReflectiveStatus s)
        {
            switch (s)
            {
                case ReflectiveStatus.Open: return API_OPEN;
                case ReflectiveStatus.Closed: return API_CLOSED;
                case ReflectiveStatus.Archived: return API_ARCHIVED;
            }
            // Reached only for enum values not listed in the switch; it maps them to open.
            return API_OPEN;
        }

        /// <summary>
        /// A null or unknown string matches no case, because a switch on a null string does not
        /// throw, and so yields Open.
        /// </summary>
        public static ReflectiveStatus FromApiString(string s)
        {
            switch (s)
            {
                case API_OPEN: return ReflectiveStatus.Open;
                case API_CLOSED: return ReflectiveStatus.Closed;
                case API_ARCHIVED: return ReflectiveStatus.Archived;
            }
            return ReflectiveStatus.Open;
        }

        /// <summary>
        /// Gives the localization key for a status; values not listed fall back to the Open key.
        /// </summary>
        public static string ToLocKey(this ReflectiveStatus s)
        {
            switch (s)
            {
                case ReflectiveStatus.Open: return "ReflectiveStatus_Open";
                case ReflectiveStatus.Closed: return "ReflectiveStatus_Closed";
                case ReflectiveStatus.Archived: return "ReflectiveStatus_Archived";
            }
            return "ReflectiveStatus_Open";
        }
    }

    /// <summary>
    /// Maps ReflectiveRole to and from API strings; unknown values in both directions map to user.
    /// </summary>
    public static class ReflectiveRoleExtensions
    {
        public const string API_SYSTEM = "system";
        public const string API_USER = "user";
        public const string API_ASSISTANT = "assistant";

        public static string ToApiString(this ReflectiveRole r)
        {
            switch (r)
            {
                case ReflectiveRole.System: return API_SYSTEM;
                case ReflectiveRole.User: return API_USER;
                case ReflectiveRole.Assistant: return API_ASSISTANT;
            }
            return API_USER;
        }

        public static ReflectiveRole FromApiString(string s)
        {
            switch (s)
            {
                case API_SYSTEM: return ReflectiveRole.System;
                case API_USER: return ReflectiveRole.User;
                case API_ASSISTANT: return ReflectiveRole.Assistant;
            }
            return ReflectiveRole.User;
        }
    }

    /// <summary>
    /// Maps ReflectivePeriod to and from API strings and localization keys, and computes date
    /// ranges; Week is the fallback in every direction.
    /// </summary>
    public static class ReflectivePeriodExtensions
    {
        public const string API_DAY = "day";
        public const string API_WEEK = "week";
        public const string API_MONTH = "month";
        /// <summary>
        /// The six-month API string differs in form from its enum name SixMonths, so both have to
        /// be matched exactly.
        /// </summary>
        public const string API_SIX_MONTHS = "6months";
        public const string API_YEAR = "year";

        public static string ToApiString(this ReflectivePeriod p)
        {
            switch (p)
            {
                case ReflectivePeriod.Day: return API_DAY;
                case ReflectivePeriod.Week: return API_WEEK;
                case ReflectivePeriod.Month: return API_MONTH;
                case ReflectivePeriod.SixMonths: return API_SIX_MONTHS;
                case ReflectivePeriod.Year: return API_YEAR;
            }
            return API_WEEK;
        }

        public static ReflectivePeriod FromApiString(string s)
        {
            switch (s)
            {
                case API_DAY: return ReflectivePeriod.Day;
                case API_WEEK: return ReflectivePeriod.Week;
                case API_MONTH: return ReflectivePeriod.Month;
                case API_SIX_MONTHS: return ReflectivePeriod.SixMonths;
                case API_YEAR: return ReflectivePeriod.Year;
            }
            return ReflectivePeriod.Week;
        }

        public static string ToLocKey(this ReflectivePeriod p)
        {
            switch (p)
            {
                case ReflectivePeriod.Day: return "ReflectivePeriod_Day";
                case ReflectivePeriod.Week: return "ReflectivePeriod_Week";
                case ReflectivePeriod.Month: return "ReflectivePeriod_Month";
                case ReflectivePeriod.SixMonths: return "ReflectivePeriod_SixMonths";
                case ReflectivePeriod.Year: return "ReflectivePeriod_Year";
            }
            return "ReflectivePeriod_Week";
        }

        /// <summary>
        /// Returns an inclusive start and end date, both at midnight, for the period that contains
        /// anchor; callers wanting an end-of-day bound must add the time themselves.
        /// </summary>
        public static (System.DateTime start, System.DateTime end) PeriodRange(this ReflectivePeriod p, System.DateTime anchor)
        {
            // Dropping the time of day makes every returned bound a whole date, so the ranges
            // compare cleanly by day.
            anchor = anchor.Date;
            switch (p)
            {
                case ReflectivePeriod.Day:
                    return (anchor, anchor);
                case ReflectivePeriod.Week:
                {
                    // DayOfWeek counts Sunday as 0 up to Saturday as 6, so shift is the offset to
                    // Monday; for a Wednesday (3), shift = 1 - 3 = -2, which goes back two days.
                    int shift = 1 - (int)anchor.DayOfWeek;
                    // Only Sunday gives a positive shift (1); subtracting 7 turns it into -6, so
                    // Sunday belongs to the week that began the previous Monday and weeks run
                    // Monday to Sunday.
                    if (shift > 0) shift -= 7;
                    System.DateTime monday = anchor.AddDays(shift);
                    return (monday, monday.AddDays(6));
                }
                case ReflectivePeriod.Month:
                {
                    System.DateTime first = new System.DateTime(anchor.Year, anchor.Month, 1);
                    // Going to the first of the next month and stepping back one day gives the
                    // true last day (28, 29, 30 or 31) without a month-length table.
                    System.DateTime last = first.AddMonths(1).AddDays(-1);
                    return (first, last);
                }
                case ReflectivePeriod.SixMonths:
                {
                    System.DateTime firstOfCurrent = new System.DateTime(anchor.Year, anchor.Month, 1);
                    // The span is the current month plus the five before it; for an anchor in
                    // March, start is October 1 of the prior year and end is March 31.
                    System.DateTime start = firstOfCurrent.AddMonths(-5);
                    System.DateTime end = firstOfCurrent.AddMonths(1).AddDays(-1);
                    return (start, end);
                }
                case ReflectivePeriod.Year:
                    // Calendar year, January 1 to December 31 of the anchor's year.
                    return (new System.DateTime(anchor.Year, 1, 1), new System.DateTime(anchor.Year, 12, 31));
            }
            // Reached only for enum values not listed in the switch; it returns the single anchor
            // day.
            return (anchor, anchor);
        }
    }
}
