namespace ExternalTools.LangManager
{
    /// <summary>
    /// A listener of L, told when the current language changes.
    /// </summary>
    public interface ITextLocalizer
    {
        void OnLanguageChanged();
    }
}
