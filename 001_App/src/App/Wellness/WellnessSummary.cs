using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExternalTools.Common.Tools;

namespace App.Wellness
{
    /// <summary>
    /// A single time-bucket's values for one indicator. The wire format
    /// keeps every series named explicitly so the UI can pick colors and
    /// legend labels without scheme inference.
    /// </summary>
    public class WellnessBar
    {
        public const string KEY_BUCKET = "bucket";
        public const string KEY_VALUES = "values";

        public DateTime bucket;
        public Dictionary<string, float> values = new Dictionary<string, float>();
        public bool isValid;

        /// <summary>
        /// Parse a bucket label and return its wall-clock time verbatim,
        /// so the UI re-displays the stored wall-clock regardless of the
        /// user's current device timezone.
        ///
        /// Labels without an offset are read as local time; the returned
        /// <see cref="DateTimeOffset.DateTime"/> is the clock time as
        /// written, whatever the offset.
        ///
        /// InvariantCulture because ISO 8601 strings carry '-'/':'
        /// which are not universally interpreted across cultures.
        /// </summary>
        public static bool TryParseWallClock(string s, out DateTime value)
        {
            value = default;
            if (string.IsNullOrEmpty(s)) return false;
            if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                                         DateTimeStyles.AssumeLocal, out var dto)) return false;
            // The clock time as written is kept and the offset dropped;
            // "2026-05-08T08:00:00+09:00" gives 08:00 on any device.
            value = dto.DateTime;
            return true;
        }

        public WellnessBar(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            // A missing or unparsable bucket leaves isValid false, and WellnessIndicator then
            // drops the bar.
            isValid = TryParseWallClock(
                DicTools.GetValueString(dic, KEY_BUCKET, null), out bucket);

            var valuesNode = DicTools.GetValueDictionary(dic, KEY_VALUES);
            if (valuesNode != null)
            {
                foreach (var kv in valuesNode)
                    values[kv.Key] = ConvertTools.ToFloat(kv.Value, 0f);
            }
        }
    }

    /// <summary>
    /// One indicator's computation over the full window.
    ///
    /// <para>
    /// <see cref="seriesKeys"/> is OPTIONAL — the UI uses it as the
    /// authoritative segment order and falls back to bars[*].values when
    /// missing.
    /// </para>
    /// </summary>
    public class WellnessIndicator
    {
        public const string KEY_NAME = "name";
        public const string KEY_PERIOD = "period";
        public const string KEY_ANCHOR = "anchor";
        public const string KEY_BARS = "bars";
        public const string KEY_SERIES_KEYS = "series_keys";

        // ----- known indicator names (single source of truth on the UI side)
        public const string NAME_ACTIVITY_TYPE = "activity_type";
        public const string NAME_ACTIVITY_QUALITY = "activity_quality";
        public const string NAME_FEELINGS = "feelings";
        public const string NAME_ENERGY = "energy";
        public const string NAME_USAGE = "usage";
        public const string NAME_TASKS_COMPLETION = "tasks_completion";

        public static readonly string[] AllNames =
        {
            NAME_ACTIVITY_TYPE,
            NAME_ACTIVITY_QUALITY,
            NAME_FEELINGS,
            NAME_ENERGY,
            NAME_USAGE,
            NAME_TASKS_COMPLETION,
        };

        public string name;
        public string period;
        public DateTime anchor;
        public List<WellnessBar> bars = new List<WellnessBar>();
        public List<string> seriesKeys;

        public WellnessIndicator(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            name = DicTools.GetValueString(dic, KEY_NAME, null);
            period = DicTools.GetValueString(dic, KEY_PERIOD, null);
            // A missing or bad anchor leaves the default DateTime; the result is not checked.
            WellnessBar.TryParseWallClock(DicTools.GetValueString(dic, KEY_ANCHOR, null), out anchor);

            var barsNode = DicTools.GetValueList(dic, KEY_BARS);
            if (barsNode != null)
            {
                foreach (var raw in barsNode)
                {
                    // Entries that are not objects are skipped, as are bars whose bucket did not
                    // parse.
                    if (raw is Dictionary<string, object> bd)
                    {
                        var bar = new WellnessBar(bd);
                        if (bar.isValid) bars.Add(bar);
                    }
                }
            }

            var keysArray = DicTools.GetValueListAsStringArray(dic, KEY_SERIES_KEYS);
            // An empty array is treated as absent, so seriesKeys stays null and the UI falls back
            // to keys found in bars.
            if (keysArray != null && keysArray.Length > 0)
                seriesKeys = new List<string>(keysArray);
        }

        public IEnumerable<string> AllSeriesKeys
        {
            get
            {
                var seen = new HashSet<string>();
                foreach (var bar in bars)
                    foreach (var key in bar.values.Keys)
                        if (seen.Add(key)) yield return key;
            }
        }

        public bool IsEmpty
        {
            get
            {
                if (bars == null || bars.Count == 0) return true;
                // Bars that all have no values count as empty, even if the list is not.
                return bars.All(b => b.values.Count == 0);
            }
        }
    }

    /// <summary>
    /// One cached "state" payload — holds <see cref="indicators"/> keyed by
    /// indicator name (e.g. "activity_type", "feelings", …).
    /// </summary>
    public class WellnessSummary
    {
        public const string KEY_INDICATORS = "indicators";
        public Dictionary<string, WellnessIndicator> indicators =
            new Dictionary<string, WellnessIndicator>();

        public WellnessSummary(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            var indicatorsNode = DicTools.GetValueDictionary(dic, KEY_INDICATORS);
            if (indicatorsNode == null) return;

            foreach (var kv in indicatorsNode)
            {
                if (kv.Value is Dictionary<string, object> ic)
                {
                    var indicator = new WellnessIndicator(ic);
                    // A payload without a name takes its dictionary key; an indicator with the
                    // same name as an earlier one replaces it.
                    if (string.IsNullOrEmpty(indicator.name)) indicator.name = kv.Key;
                    indicators[indicator.name] = indicator;
                }
            }
        }
    }

    /// <summary>
    /// Display prefs blob. Element is enabled if missing — visually-safe default.
    /// </summary>
    public class WellnessDisplayPrefs
    {
        public Dictionary<string, bool> enabled = new Dictionary<string, bool>();

        public WellnessDisplayPrefs(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            foreach (var kv in dic)
                enabled[kv.Key] = ConvertTools.ToBool(kv.Value, false);
        }

        public bool IsEnabled(string name)
        {
            if (enabled == null) return true;
            return !enabled.TryGetValue(name, out bool v) || v;
        }

        public static WellnessDisplayPrefs AllEnabled()
        {
            var dis = new WellnessDisplayPrefs(null);
            foreach (var name in WellnessIndicator.AllNames)
                dis.enabled[name] = true;
            return dis;
        }
    }
}
