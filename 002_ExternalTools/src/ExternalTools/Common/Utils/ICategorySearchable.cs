namespace ExternalTools.Common.Utils
{
    /// <summary>
    /// Something a CategoryResearcher can also find by the tags of one category.
    /// </summary>
    public interface ICategorySearchable : ISearchable
    {
        string[] GetCategoriesTags(string sCategory);
    }
}
