namespace App.Social
{
    /// <summary>Contrat commun entre SocialCategory et SocialGroup pour les ScrollLists.</summary>
    public interface ISocialCategory
    {
        /// <summary>
        /// SocialCategory and SocialGroup both implement this, so a ScrollList can show either one.
        /// </summary>
        int Id { get; }
        string Name { get; }
        string DisplayName { get; }
        string Kind { get; }
        int Count { get; }
        bool IsSystem { get; }
        bool IsAll { get; }
        string Color { get; }
        bool ShowBadge { get; }
    }
}
