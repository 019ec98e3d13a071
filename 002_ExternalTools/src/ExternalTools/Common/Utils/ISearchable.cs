namespace ExternalTools.Common.Utils
{
    /// <summary>
    /// Something a Researcher can find by its tags.
    /// </summary>
    public interface ISearchable
    {
        string[] GetSearchableTags();
    }
}
