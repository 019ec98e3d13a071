/*
 * Parses a payload whose "items" list pairs each alert type with recipient ids, and keeps the
 * result as a map from type to id strings. The dictionary constructor walks the list and skips
 * entries that are not dictionaries or whose type is null or empty. ForType reads the map
 * afterwards. When two entries share a type, the later one replaces the earlier.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class AlertRecipientDefaults
    {
        public const string KEY_ITEMS = "items";

        public const string KEY_TYPE = "type";

        public const string KEY_RECIPIENT_IDS = "recipient_ids";

        /// <summary>
        /// Only the dictionary constructor fills this, so an instance built with the parameterless
        /// constructor returns null from ForType for every type.
        /// </summary>
        public Dictionary<string, List<string>> ByType = new Dictionary<string, List<string>>();

        //--------------------------------------------------------------------------------------------------------------------
        public AlertRecipientDefaults()
        {
        }

        //--------------------------------------------------------------------------------------------------------------------
        public AlertRecipientDefaults(Dictionary<string, object> dic)
        {
            // A null payload leaves ByType empty instead of throwing.
            if (dic == null)
            {
                return;
            }

            List<object> items = DicTools.GetValueList(dic, KEY_ITEMS);
            if (items == null)
            {
                return;
            }

            foreach (object entry in items)
            {
                Dictionary<string, object> entryDic = entry as Dictionary<string, object>;
                if (entryDic == null)
                {
                    continue;
                }

                string type = DicTools.GetValueString(entryDic, KEY_TYPE);
                if (string.IsNullOrEmpty(type))
                {
                    continue;
                }

                // The indexer assignment overwrites a duplicate type instead of throwing as Add
                // would. For example, two "crisis" entries with [1] and then [2,3] leave
                // ["2","3"].
                ByType[type] = ParseIds(DicTools.GetValueList(entryDic, KEY_RECIPIENT_IDS));
            }
        }

        //--------------------------------------------------------------------------------------------------------------------
        public List<string> ForType(string type)
        {
            // Gives null both for a null type and for a type absent from the map, so callers
            // cannot tell the two apart. The list returned is the stored one, so changes made to
            // it show up in ByType.
            return type != null && ByType.TryGetValue(type, out List<string> ids) ? ids : null;
        }

        //--------------------------------------------------------------------------------------------------------------------
        private static List<string> ParseIds(List<object> raw)
        {
            // Never returns null: a missing list gives an empty one, so a type present with no ids
            // maps to an empty list rather than null.
            List<string> result = new List<string>();

            if (raw == null)
            {
                return result;
            }

            foreach (object id in raw)
            {
                if (id == null)
                {
                    continue;
                }

                // Ids are kept as their ToString text, so a numeric 5 and a string "5" end up
                // identical.
                result.Add(id.ToString());
            }

            return result;
        }
    }
}
