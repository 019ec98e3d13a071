/*
 * Narrows a free-text search with extra filters on named tag categories. SearchCategory first runs
 * the inherited Search on tagSearch, then applies each CategorySearch in turn to what is left, so
 * an element must pass every filter to be returned. A filter reads the element's tags for one
 * category. It keeps the element if each space-separated word is contained in some tag, or, in
 * exact mode, if one tag equals the whole search text.
 */
using System;
using System.Collections.Generic;

namespace ExternalTools.Common.Utils
{
    public class CategoryResearcher<T> : Researcher<T> where T : ICategorySearchable
    {
        /// <summary>
        /// Describes one category filter; its values are set only by the constructor, so a filter
        /// cannot change after it is created.
        /// </summary>
        public class CategorySearch
        {
            public string category { get; private set; }
            public string search { get; private set; }

            /// <summary>
            /// When true, the search text is compared as one whole string against whole tags
            /// instead of being split into words and matched as substrings.
            /// </summary>
            public bool bPerfectlyEqual { get; private set; }

            public CategorySearch(string category, string search, bool perfectlyEqual = false)
            {
                this.category = category;
                this.search = search;
                this.bPerfectlyEqual = perfectlyEqual;
            }
        }


        public T[] SearchCategory(string tagSearch, params CategorySearch[] categorySearchs)
        {
            // Free-text filtering comes first; a category filter whose search is null or empty is
            // skipped and leaves this result unchanged.
            T[] elems = Search(tagSearch);

            for (int i = 0; i < categorySearchs.Length; i++)
            {
                List<T> elemsList = new List<T>(elems);

                string[] searchs;
                if (!categorySearchs[i].bPerfectlyEqual)
                {
                    // Example: search "red dark" against the tag "Dark Red" gives the words "red"
                    // and "dark", both contained in the lowercased tag, so the element is kept; in
                    // exact mode the same pair fails.
                    searchs = (categorySearchs[i].search ?? string.Empty).Split(s_separator);
                }
                else
                {
                    searchs = new string[1] { categorySearchs[i].search };
                }

                if (!string.IsNullOrEmpty(categorySearchs[i].search))
                {
                    // Tags are fetched once per element into a list parallel to elemsList, so both
                    // lists must always be trimmed at the same index.
                    List<List<string>> catTagsList = new List<List<string>>();
                    foreach (var elem in elemsList)
                    {
                        ICategorySearchable searchable = elem;
                        catTagsList.Add(new List<string>(searchable.GetCategoriesTags(categorySearchs[i].category)));
                    }

                    for (int j = 0; j < searchs.Length; j++)
                    {
                        for (int k = 0; k < elemsList.Count; k++)
                        {
                            bool bFound = false;

                            for (int m = 0; m < catTagsList[k].Count; m++)
                            {
                                if (!categorySearchs[i].bPerfectlyEqual)
                                {
                                    if ((!isCaseSensitive && catTagsList[k][m].ToLowerInvariant().Contains(searchs[j].ToLowerInvariant())) ||
                                        (isCaseSensitive && catTagsList[k][m].Contains(searchs[j])))
                                    {
                                        bFound = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    if ((!isCaseSensitive && catTagsList[k][m].ToLowerInvariant() == (searchs[j].ToLowerInvariant())) ||
                                       (isCaseSensitive && catTagsList[k][m] == searchs[j]))
                                    {
                                        bFound = true;
                                        break;
                                    }
                                }

                            }

                            // One word with no matching tag drops the element; k steps back so the
                            // element shifted into this slot is still checked.
                            if (!bFound)
                            {
                                elemsList.RemoveAt(k);
                                catTagsList.RemoveAt(k);
                                k--;
                            }
                        }
                    }
                    elems = elemsList.ToArray();
                }
            }

            return elems;
        }
    }
}
