/*
 * Describes one calendar feed: its provider, name, URL, color, sync times and failure state, read
 * from a dictionary in the constructor and written back by GetDataAsDic. Sync times are stored as
 * UTC epoch timestamps and exposed converted to local time. The health and brokenDays properties
 * derive status from the enabled flag, the disabled reason and the first failure time, which the
 * setters and ClearFailureState change.
 */
using ExternalTools.Common.Tools;
using ExternalTools.Common.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

public class CalendarSource
{
    public enum Health { OK, FAILING, PAUSED, ARCHIVED, DISABLED }

    public const string PROVIDER_INTERNAL = "internal";
    public const string PROVIDER_ICS = "ics";
    public const string PROVIDER_GOOGLE = "google";
    public const string PROVIDER_APPLE = "apple";

    public const string REASON_USER_DISABLED = "user_disabled";
    public const string REASON_USER_ARCHIVED = "user_archived";
    public const string REASON_TOO_MANY_FAILURES = "too_many_failures";

    public const string KEY_ID = "id";
    public const string KEY_PROVIDER = "provider";
    public const string KEY_DISPLAY_NAME = "display_name";
    public const string KEY_URL = "url";
    public const string KEY_ENABLED = "enabled";
    public const string KEY_COLOR = "color";
    public const string KEY_LAST_SYNCED_AT = "last_synced_at";
    public const string KEY_NEXT_SYNCED_AT = "next_sync_at";
    public const string KEY_LAST_EFFECTIVE_URL = "last_effective_url";
    public const string KEY_DISABLED_REASON = "disabled_reason";
    public const string KEY_FIRST_FAILED_AT = "first_failed_at";
    public const string KEY_LAST_ERROR = "last_error";

    /// <summary>
    /// Has no entry for the internal provider; GetProvider maps any value outside these three to
    /// PROVIDER_INTERNAL.
    /// </summary>
    public enum Provider
    {
        ICS,
        GOOGLE,
        APPLE
    }

    private string _id;
    public string id { get { return _id; } }

    private string _provider;
    public string provider { get { return _provider; } }

    private string _displayName;
    public string displayName { get { return _displayName; } }

    private string _url;
    public string url { get { return _url; } }

    private bool _enabled;
    public bool enabled { get { return _enabled; } }

    private string _colorHex;
    public string colorHex { get { return _colorHex; } }

    /// <summary>
    /// Stays 0 when the source text is missing or unparsable, and is then still converted like any
    /// other timestamp.
    /// </summary>
    private long _lastSyncedAt;
    public DateTime lastSyncedAt { get { return UtilsDateFormat.GetDateTimeFromUTCTimeStamp(_lastSyncedAt).ToLocalTime(); } }

    private long _nextSyncedAt;
    public DateTime nextSyncedAt { get { return UtilsDateFormat.GetDateTimeFromUTCTimeStamp(_nextSyncedAt).ToLocalTime(); } }

    private string _lastEffectiveUrl;
    public string lastEffectiveUrl { get { return _lastEffectiveUrl; } }

    private string _disabledReason;
    public string disabledReason { get { return _disabledReason; } }

    private string _lastError;
    public string lastError { get { return _lastError; } }

    /// <summary>
    /// DateTime.MinValue marks that no failure is recorded; any other value is the UTC time of the
    /// first failure.
    /// </summary>
    private DateTime _firstFailedAt = DateTime.MinValue;

    public bool hasFailed => _firstFailedAt != DateTime.MinValue;

    public int brokenDays
    {
        get
        {
            if (!hasFailed) return 0;
            // Whole days are truncated and then raised to at least 1: a failure 3 hours ago gives
            // 1, 36 hours gives 1 and 50 hours gives 2.
            int days = (int)(DateTime.UtcNow - _firstFailedAt).TotalDays;
            return days < 1 ? 1 : days;
        }
    }

    public Health health
    {
        get
        {
            // An enabled source is OK or FAILING whatever its disabled reason says. When disabled,
            // the reason decides: too_many_failures gives PAUSED, user_archived gives ARCHIVED,
            // and user_disabled, null or any other text gives DISABLED.
            if (_enabled)                                  return hasFailed ? Health.FAILING : Health.OK;
            if (_disabledReason == REASON_TOO_MANY_FAILURES) return Health.PAUSED;
            if (_disabledReason == REASON_USER_ARCHIVED)    return Health.ARCHIVED;
            return Health.DISABLED;
        }
    }

    public void SetEnabled(bool enabled) { _enabled = enabled; }
    public void SetColor(string hex)     { _colorHex = hex; }

    public void SetDisplayName(string name) { _displayName = name; }
    public void SetUrl(string url)          { _url = url; }

    /// <summary>
    /// Leaves the enabled flag alone, so a disabled source cleared here reports DISABLED rather
    /// than PAUSED or ARCHIVED.
    /// </summary>
    public void ClearFailureState()
    {
        _disabledReason = null;
        _lastError      = null;
        _firstFailedAt  = DateTime.MinValue;
    }

    public static string GetProvider(Provider provider)
    {
        switch (provider)
        {
            case Provider.ICS: return PROVIDER_ICS;
            case Provider.GOOGLE: return PROVIDER_GOOGLE;
            case Provider.APPLE: return PROVIDER_APPLE;
            default: return PROVIDER_INTERNAL;
        }
    }

    public CalendarSource(Dictionary<string, object> dic)
    {
        _id = DicTools.GetValueString(dic, KEY_ID);
        _provider = DicTools.GetValueString(dic, KEY_PROVIDER);
        _displayName = DicTools.GetValueString(dic, KEY_DISPLAY_NAME);
        _url = DicTools.GetValueString(dic, KEY_URL);
        _enabled = DicTools.GetValueBool(dic, KEY_ENABLED);
        _colorHex = DicTools.GetValueString(dic, KEY_COLOR);
        DateTime parseResult;
        // TryParse uses the current culture and no styles; ToUniversalTime treats an unspecified
        // result as local time before converting it to UTC.
        if (DateTime.TryParse(DicTools.GetValueString(dic, KEY_LAST_SYNCED_AT), out parseResult)) _lastSyncedAt = UtilsDateFormat.GetTimestampFromUnixEpoch(parseResult.ToUniversalTime());
        if (DateTime.TryParse(DicTools.GetValueString(dic, KEY_NEXT_SYNCED_AT), out parseResult)) _nextSyncedAt = UtilsDateFormat.GetTimestampFromUnixEpoch(parseResult.ToUniversalTime());
        _lastEffectiveUrl = DicTools.GetValueString(dic, KEY_LAST_EFFECTIVE_URL);
        _disabledReason   = DicTools.GetValueString(dic, KEY_DISABLED_REASON);
        _lastError        = DicTools.GetValueString(dic, KEY_LAST_ERROR);
        // A missing or unparsable value leaves the MinValue marker, so hasFailed stays false.
        if (DateTime.TryParse(DicTools.GetValueString(dic, KEY_FIRST_FAILED_AT), out DateTime failedAt))
            _firstFailedAt = failedAt.ToUniversalTime();
    }

    public override string ToString()
    {
        return string.Format("{0} - {1} --> provider:{2} enabled:{3}", _id, _displayName, _provider, _enabled);
    }

    public Dictionary<string, object> GetDataAsDic()
    {
        Dictionary<string, object> res = new Dictionary<string, object>();
        res[KEY_ID] = _id;
        res[KEY_PROVIDER] = _provider;
        res[KEY_DISPLAY_NAME] = _displayName;
        // url is written only when non-empty and first_failed_at only when a failure is recorded;
        // every other key is written even when null.
        if (!string.IsNullOrEmpty(_url)) res[KEY_URL] = _url;
        res[KEY_ENABLED] = _enabled;
        res[KEY_COLOR] = _colorHex;
        // Both sync times are always written, so a timestamp that stayed 0 is saved as the date
        // that 0 converts to rather than left out.
        res[KEY_LAST_SYNCED_AT] = UtilsDateFormat.GetDateTimeFromUTCTimeStamp(_lastSyncedAt).ToString("o");
        res[KEY_NEXT_SYNCED_AT] = UtilsDateFormat.GetDateTimeFromUTCTimeStamp(_nextSyncedAt).ToString("o");
        res[KEY_LAST_EFFECTIVE_URL] = _lastEffectiveUrl;
        res[KEY_DISABLED_REASON]    = _disabledReason;
        res[KEY_LAST_ERROR]         = _lastError;
        if (_firstFailedAt != DateTime.MinValue) res[KEY_FIRST_FAILED_AT] = _firstFailedAt.ToString("o");
        return res;
    }
}
