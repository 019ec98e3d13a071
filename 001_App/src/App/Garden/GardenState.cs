using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Garden
{
    /// <summary>
    /// The garden as the server computed it over the scoring window: the visual state ("dry",
    /// "normal" or "lush"), the overall score in percent, how many animals and how much fountain
    /// flow to show, and the score of each weighted criterion.
    /// </summary>
    public class GardenState
    {
        public const string KEY_VISUAL_STATE = "visual_state";
        public const string KEY_SCORE_PERCENT = "score_percent";
        public const string KEY_ANIMALS = "animals";
        public const string KEY_FOUNTAIN_FLOW = "fountain_flow";
        public const string KEY_BREAKDOWN = "breakdown";

        /// <summary>One criterion's score, 0 to 100; null when the window holds no data for it.</summary>
        public class CriterionScore
        {
            public const string KEY_CRITERION_KEY = "criterion_key";
            public const string KEY_SCORE = "score";

            public string CriterionKey;
            public float? Score;

            public CriterionScore(Dictionary<string, object> dic)
            {
                CriterionKey = DicTools.GetValueString(dic, KEY_CRITERION_KEY);
                if (DicTools.GetValue(dic, KEY_SCORE) != null)
                    Score = DicTools.GetValueFloat(dic, KEY_SCORE);
            }
        }

        public string VisualState = "normal";
        public int ScorePercent;
        public int Animals;
        public int FountainFlow;
        public List<CriterionScore> Breakdown = new List<CriterionScore>();

        public GardenState(Dictionary<string, object> dic)
        {
            if (dic == null)
                return;
            // Missing keys keep the defaults above: a "normal" garden at 0% with no animals.
            VisualState = DicTools.GetValueString(dic, KEY_VISUAL_STATE, VisualState);
            ScorePercent = DicTools.GetValueInt32(dic, KEY_SCORE_PERCENT);
            Animals = DicTools.GetValueInt32(dic, KEY_ANIMALS);
            FountainFlow = DicTools.GetValueInt32(dic, KEY_FOUNTAIN_FLOW);
            var items = DicTools.GetValueList(dic, KEY_BREAKDOWN);
            if (items == null)
                return;
            foreach (var item in items)
            {
                // Non-dictionary entries are skipped, as in CriterionCatalog.
                if (item is Dictionary<string, object> itemDic)
                    Breakdown.Add(new CriterionScore(itemDic));
            }
        }

        /// <summary>
        /// The criterion's score as a 0–1 ratio (a score of 80 gives 0.8), or null when the
        /// breakdown has no score for it.
        /// </summary>
        public float? GetCriterionScoreRatio(string criterionKey)
        {
            foreach (var entry in Breakdown)
            {
                if (entry.CriterionKey == criterionKey)
                    return entry.Score / 100f;
            }
            return null;
        }
    }
}
