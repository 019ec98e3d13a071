/*
 * Keeps a list of tagged items and filters it by free text split on spaces, using substring checks
 * that are lowered with ToLowerInvariant unless case sensitivity is on. Search keeps only items
 * for which every word appears inside at least one of their tags. Match and the static IsTagged
 * test one item and succeed as soon as any word is found in any tag. Search and Match read
 * isCaseSensitive, while IsTagged takes its own flag.
 */
using System.Collections.Generic;

namespace ExternalTools.Common.Utils
{
    public class Researcher<T> where T : ISearchable
    {
        /// <summary>
        /// Read on each call to Search and Match, so a change applies to the next search with no
        /// rebuild.
        /// </summary>
        public bool isCaseSensitive = false;

        /// <summary>
        /// Only a single space splits queries; repeated spaces give empty words, which every method
        /// here skips.
        /// </summary>
        public static readonly char s_separator = ' ';

        /// <summary>
        /// List of searchable items that are stored in current research manager.
        /// </summary>
        public List<T> targets => searchables;

        /// <summary>
        /// Backing list behind targets and all searches; AddTarget never checks for duplicates, so
        /// an item can appear more than once.
        /// </summary>
        protected List<T> searchables = new List<T>();

        public Researcher(params T[] targets)
        {
            AddTarget(targets);
        }

        /// <summary>
        /// Clears and refills the same list object, so a reference taken earlier through targets
        /// sees the new items.
        /// </summary>
        public void SetTargets(params T[] targets)
        {
            searchables.Clear();
            AddTarget(targets);
        }

        /// <summary>
        /// Get all items that correspond to the searched text.
        /// </summary>
        /// <param name="search">Text to search</param>
        /// <returns>Returns all items that correspond to the search</returns>
        public T[] Search(string search)
        {
            string[] searchs = search.Split(s_separator);
            // Works on a copy, so removing items that do not match never changes the stored
            // targets.
            List<T> elemsList = new List<T>(searchables);

            // An empty query returns every target; a query made only of spaces does too, because
            // each split word is empty and skipped.
            if (string.IsNullOrEmpty(search))
                return elemsList.ToArray();

            // Tags are read once per item into a list parallel to elemsList, so indexes in both
            // stay aligned after each removal.
            List<List<string>> tagsList = new List<List<string>>();
            foreach (var elem in elemsList)
            {
                ISearchable searchable = elem;
                tagsList.Add(new List<string>(searchable.GetSearchableTags()));
            }

            //Boucle Searchs
            for (int i = 0; i < searchs.Length; i++)
            {
                string search_str = searchs[i];
                if (!string.IsNullOrEmpty(search_str))
                {
                    if (!isCaseSensitive)
                        search_str = search_str.ToLowerInvariant();

                    //Boucle elems
                    for (int j = 0; j < elemsList.Count; j++)
                    {
                        //Boucle tags
                        bool bFound = false;
                        for (int k = 0; k < tagsList[j].Count; k++)
                        {
                            string tag = tagsList[j][k];
                            if (!string.IsNullOrEmpty(tag))
                            {
                                if (!isCaseSensitive)
                                    tag = tag.ToLowerInvariant();

                                // Example: the query "red car" against the tags ["Red", "Sports
                                // car"] finds "red" in "red" and "car" in "sports car", so the
                                // item survives; "red bike" drops it on the second word.
                                if (tag.Contains(search_str))
                                {
                                    bFound = true;
                                    break;
                                }
                            }
                        }
                        //If NOT found => remove
                        if (!bFound)
                        {
                            // Removing from both lists and stepping j back means the item that
                            // moved into index j is still checked.
                            elemsList.RemoveAt(j);
                            tagsList.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }

            return elemsList.ToArray();
        }

        /// <summary>
        /// Check if item found using tags defined in search.
        /// </summary>
        public bool Match(T elem, string search)
        {
            // Unlike Search, a query made only of spaces returns false here, since no non-empty
            // word is left to match.
            if (string.IsNullOrEmpty(search))
                return true;

            string[] searchs = search.Split(s_separator);
            string[] tags = elem.GetSearchableTags();

            //Boucle Searchs
            for (int i = 0; i < searchs.Length; i++)
            {
                string search_str = searchs[i];
                if (!string.IsNullOrEmpty(search_str))
                {
                    if (!isCaseSensitive)
                        search_str = search_str.ToLowerInvariant();

                    //Boucle tags
                    for (int k = 0; k < tags.Length; k++)
                    {
                        string tag = tags[k];
                        if (!string.IsNullOrEmpty(tag))
                        {
                            if (!isCaseSensitive)
                                tag = tag.ToLowerInvariant();

                            if (tag.Contains(search_str))
                            {
                                // One word found in one tag is enough, so "red bike" matches an
                                // item tagged "Red".
                                return true;
                            }
                        }
                    }
                }

            }

            return false;
        }

        /// <summary>
        /// Check if item found using tags defined in search.
        /// </summary>
        public static bool IsTagged(string search, ISearchable searchable, bool useCaseSensitive = false)
        {
            // Static form of Match that takes the case rule as an argument instead of reading
            // isCaseSensitive.
            if (string.IsNullOrEmpty(search))
                return true;

            string[] searchs = search.Split(s_separator);
            string[] tags = searchable.GetSearchableTags();

            // Words and tags are walked from last to first; the order does not change the result,
            // because the first hit returns true.
            for (int i = searchs.Length - 1; i >= 0; i--)
            {
                if (!string.IsNullOrEmpty(searchs[i]))
                {
                    for (int j = tags.Length - 1; j >= 0; j--)
                    {
                        if (!string.IsNullOrEmpty(tags[j]))
                        {
                            if (useCaseSensitive && tags[j].Contains(searchs[i]))
                            {
                                return true;
                            }
                            else if (!useCaseSensitive && tags[j].ToLowerInvariant().Contains(searchs[i].ToLowerInvariant()))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Add item to searchable list.
        /// </summary>
        public void AddTarget(T v)
        {
            searchables.Add(v);
        }

        /// <summary>
        /// Add items to searchable list.
        /// </summary>
        public void AddTarget(params T[] v)
        {
            searchables.AddRange(v);
        }

        /// <summary>
        /// Remove element from researcher.
        /// </summary>
        public void RemoveTarget(T v)
        {
            // List.Remove drops only the first equal entry, so an item added twice is still
            // present once.
            searchables.Remove(v);
        }

        /// <summary>
        /// Clear researched items.
        /// </summary>
        public void Clear()
        {
            // After this, Search returns an empty array for any query.
            searchables.Clear();
        }
    }
}
