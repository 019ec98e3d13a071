namespace App.Wellness
{
    /// <summary>
    /// Chart aggregation window for the wellness menu. One widget, N states,
    /// bars recomputed per state.
    /// Période d'agrégation des synthèses bien-être (alimente les tables wellness_*_synthesis côté serveur).
    /// </summary>
    public enum WellnessPeriod
    {
        /// <summary>
        /// The members must stay aligned with the server's synthesis periods.
        /// </summary>
        Day,
        Week,
        Month,
        SixMonths,
        Year,
    }

    public static class WellnessPeriodExtensions
    {
        /// <summary>Wire format stays in English lowercase whatever the
        /// UI language, so it stays machine-friendly.</summary>
        public static string ToApiString(this WellnessPeriod p)
        {
            return p switch
            {
                WellnessPeriod.Day => "day",
                WellnessPeriod.Week => "week",
                WellnessPeriod.Month => "month",
                WellnessPeriod.SixMonths => "6months",
                WellnessPeriod.Year => "year",
                _ => "week",
            };
        }

        public static int BucketCount(this WellnessPeriod p)
        {
            return p switch
            {
                WellnessPeriod.Day => 1,
                WellnessPeriod.Week => 7,
                WellnessPeriod.Month => 30,
                WellnessPeriod.SixMonths => 24,
                WellnessPeriod.Year => 12,
                _ => 7,
            };
        }
    }
}
