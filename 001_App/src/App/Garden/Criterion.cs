/*
 * Builds criteria from loosely typed dictionary data: CriterionCatalog walks a list, given
 * directly or read from a dictionary's "items" entry, and turns each element that is a
 * Dictionary<string, object> into a Criterion. A null input leaves the catalog empty instead of
 * throwing.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Garden
{
    /// <summary>
    /// One evaluation criterion parsed from a dictionary: a key and a description.
    /// </summary>
    public class Criterion
    {
        public const string KEY_KEY = "key";
        public const string KEY_DESCRIPTION = "description";

        public string Key;
        public string Description;

        /// <summary>
        /// A null dictionary leaves both Key and Description null.
        /// </summary>
        public Criterion(Dictionary<string, object> dic)
        {
            if (dic == null)
                return;
            Key = DicTools.GetValueString(dic, KEY_KEY);
            Description = DicTools.GetValueString(dic, KEY_DESCRIPTION);
        }
    }

    /// <summary>An ordered set of criteria, parsed from a raw list or from a dictionary's "items" list.</summary>
    public class CriterionCatalog
    {
        public const string KEY_ITEMS = "items";

        public List<Criterion> Criteria = new List<Criterion>();

        public CriterionCatalog(List<object> raw)
        {
            if (raw == null)
                return;
            foreach (var item in raw)
            {
                // Elements that are not dictionaries are skipped, so Criteria can hold fewer
                // entries than raw while keeping the input order.
                if (item is Dictionary<string, object> dic)
                    Criteria.Add(new Criterion(dic));
            }
        }

        public CriterionCatalog(Dictionary<string, object> dic)
        {
            if (dic == null)
                return;
            var items = DicTools.GetValueList(dic, KEY_ITEMS);
            // Without an "items" list the catalog stays empty.
            if (items == null)
                return;
            foreach (var item in items)
            {
                if (item is Dictionary<string, object> itemDic)
                    Criteria.Add(new Criterion(itemDic));
            }
        }
    }
}
