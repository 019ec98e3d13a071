using System;
using System.Collections;
using System.Collections.Generic;

namespace App.WebServices
{
    // limit/offset pagination helper for endpoints whose request classes don't paginate themselves.
    public static class PagedFetch
    {
        /// <summary>
        /// Page size requested from every endpoint.
        /// </summary>
        public const int PAGE_SIZE = 100;
        // Safety net against a misbehaving backend that never runs short
        public const int MAX_PAGES = 20;

        // Walks every page, parsing with the project's own list parsers.
        // `done(all, failed)` is only flagged failed when nothing was recovered
        public static IEnumerator All<T>(
            Func<int, int, WebServiceBase> make,
            Func<Dictionary<string, object>, List<T>> parse,
            Action<List<T>, bool> done)
        {
            // The offset is the count collected so far. Any item the server inserts mid-walk
            // shifts the later pages.
            List<T> all = new List<T>();
            bool failed = false;
            // Full-page detection uses the first page's parsed entry count; a short page ends the loop
            int stride = PAGE_SIZE;

            for (int page = 0; page < MAX_PAGES; page++)
            {
                WebServiceBase ws = make(PAGE_SIZE, all.Count);
                // Run(0) is awaited inside this coroutine, so the pages are fetched strictly one
                // after another.
                yield return ws.Run(0);

                if (ws.hasFailed)
                {
                    // A failure after at least one page returns the partial list as a success.
                    failed = all.Count == 0;
                    break;
                }

                Dictionary<string, object> dic = null;
                // A parse exception is treated as an empty page and ends the walk.
                try { dic = ws.GetResultAsDic(); } catch { dic = null; }

                List<T> pageItems = dic != null ? parse(dic) : null;
                if (pageItems == null || pageItems.Count == 0)
                    break;

                if (page == 0)
                    stride = pageItems.Count;

                all.AddRange(pageItems);

                if (pageItems.Count < stride)
                    break;
            }

            // Up to 20 × 100 = 2000 items before the cap stops the walk.
            done?.Invoke(all, failed);
        }

        // Stops as soon as `match` hits.
        // `done(null)` means "not found within the searched pages".
        public static IEnumerator Find<T>(
            Func<int, int, WebServiceBase> make,
            Func<Dictionary<string, object>, List<T>> parse,
            Func<T, bool> match,
            Action<T> done) where T : class
        {
            // T is a class, so null can mean "not found".
            T found = null;
            int stride = PAGE_SIZE;
            int seen = 0;

            for (int page = 0; page < MAX_PAGES && found == null; page++)
            {
                WebServiceBase ws = make(PAGE_SIZE, seen);
                yield return ws.Run(0);

                // A failure just stops the search and reports null.
                if (ws.hasFailed)
                    break;

                Dictionary<string, object> dic = null;
                try { dic = ws.GetResultAsDic(); } catch { dic = null; }

                List<T> pageItems = dic != null ? parse(dic) : null;
                if (pageItems == null || pageItems.Count == 0)
                    break;

                foreach (T item in pageItems)
                {
                    if (match(item))
                    {
                        found = item;
                        break;
                    }
                }

                if (page == 0)
                    stride = pageItems.Count;

                // Counts every item on the page, even those after a match. The loop exits on a
                // match anyway.
                seen += pageItems.Count;

                if (pageItems.Count < stride)
                    break;
            }

            done?.Invoke(found);
        }
    }
}
