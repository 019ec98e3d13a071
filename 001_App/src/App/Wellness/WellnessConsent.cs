using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Wellness
{
    /// <summary>
    /// Per-indicator consent for the wellness statistics.
    ///
    /// The consent dictionary mirrors the wellness JSON's indicators list —
    /// an indicator with no entry is treated as enabled; only an explicit
    /// false disables it.
    /// </summary>
    public class WellnessConsent
    {
        // Indicator names are the exact keys in the wellness JSON — keep in sync.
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

        public Dictionary<string, bool> Indicators = new Dictionary<string, bool>();

        public WellnessConsent(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            foreach (var kv in dic)
                Indicators[kv.Key] = ConvertTools.ToBool(kv.Value, false);
        }

        /// <summary>True unless the user explicitly refused this indicator.
        /// An absent entry counts as enabled.</summary>
        public bool IsEnabled(string name)
        {
            if (Indicators == null) return true;
            // An absent name counts as enabled; only a stored false turns it off.
            return !Indicators.TryGetValue(name, out bool v) || v;
        }

        public void SetEnabled(string name, bool enabled)
        {
            Indicators[name] = enabled;
        }

        /// <summary>
        /// The subset of this consent that differs from <paramref name="reference"/>
        /// (the snapshot taken when the menu opened). Returned as a JSON-ready
        /// partial dict — only the indicators that actually changed are included.
        /// A null reference counts as everything enabled.
        /// </summary>
        public Dictionary<string, object> DiffAgainst(WellnessConsent reference)
        {
            var diff = new Dictionary<string, object>();
            // Only the known names are compared, so extra keys stored in Indicators never appear
            // in the diff.
            foreach (var name in AllNames)
            {
                bool current = IsEnabled(name);
                // With no reference every indicator is compared to enabled, so the diff holds only
                // the refused ones.
                bool baseline = reference == null || reference.IsEnabled(name);
                // Values are boxed bools so the dict can be sent as JSON as it stands.
                if (current != baseline) diff[name] = current;
            }
            return diff;
        }
    }
}
