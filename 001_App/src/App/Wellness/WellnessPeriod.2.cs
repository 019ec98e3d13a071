namespace App.Wellness
{
    /// <summary>Période d'agrégation des synthèses bien-être (alimente les tables wellness_*_synthesis côté serveur).</summary>
    public enum WellnessPeriod
    {
        /// <summary>
        /// The members must stay aligned with the server's synthesis periods.
        /// </summary>
        Day,
        Week,
        Month,
        SixMonths,
        Year
    }
}
