using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Garden
{
    /// <summary>
    /// The user's garden scoring settings, in the shape the settings screen sends back: whether
    /// the garden is on, the weight (1 to 100) of each criterion that counts, and how many days
    /// the score covers.
    /// </summary>
    public class GardenSettings
    {
        public const string KEY_ENABLED = "enabled";
        public const string KEY_CRITERIA_WEIGHTS = "criteria_weights";
        public const string KEY_SCORING_WINDOW_DAYS = "scoring_window_days";

        public bool Enabled = true;
        /// <summary>A criterion absent from the weights, or weighted 0, does not count.</summary>
        public Dictionary<string, int> CriteriaWeights = new Dictionary<string, int>();
        public int ScoringWindowDays = 7;

        public GardenSettings(Dictionary<string, object> dic)
        {
            if (dic == null)
                return;
            Enabled = DicTools.GetValueBool(dic, KEY_ENABLED, Enabled);
            ScoringWindowDays = DicTools.GetValueInt32(dic, KEY_SCORING_WINDOW_DAYS, ScoringWindowDays);
            var weights = DicTools.GetValueDictionary(dic, KEY_CRITERIA_WEIGHTS);
            if (weights == null)
                return;
            foreach (var kv in weights)
                CriteriaWeights[kv.Key] = DicTools.GetValueInt32(weights, kv.Key);
        }
    }
}
