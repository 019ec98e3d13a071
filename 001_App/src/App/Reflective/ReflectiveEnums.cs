namespace App.Reflective
{
    /// <summary>Rôle dans un échange LLM (copié du serveur).</summary>
    public enum ReflectiveRole
    {
        /// <summary>
        /// This mirrors the server roles, so names and order should stay in step with it.
        /// </summary>
        System,
        User,
        Assistant
    }

    /// <summary>Statut d'une conversation réflective.</summary>
    public enum ReflectiveStatus
    {
        Open,
        Closed,
        Archived
    }

    /// <summary>Période d'une synthèse réflective.</summary>
    public enum ReflectivePeriod
    {
        /// <summary>
        /// These periods match WellnessPeriod member for member.
        /// </summary>
        Day,
        Week,
        Month,
        SixMonths,
        Year
    }

    /// <summary>Forme d'adresse choisie par l'utilisateur (notamment pour le LLM System Prompt).</summary>
    public enum ReflectiveAddressForm
    {
        Vous,
        Tu
    }
}
