/*
 * Turns a payload's "items" list into AlertType objects. Entries that are not string-keyed
 * dictionaries are skipped, and a null payload or a missing list leaves Items empty, never null.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class AlertTypeListResponse
    {
        public const string KEY_ITEMS = "items";

        public List<AlertType> Items = new List<AlertType>();

        //--------------------------------------------------------------------------------------------------------------------
        public AlertTypeListResponse(Dictionary<string, object> dic)
        {
            if (dic == null)
            {
                return;
            }

            List<object> items = DicTools.GetValueList(dic, KEY_ITEMS);
            if (items == null)
            {
                return;
            }

            foreach (object raw in items)
            {
                // The as-cast yields null for any other shape and for null entries, so these are
                // dropped silently. Items can therefore hold fewer entries than the raw list.
                Dictionary<string, object> itemDic = raw as Dictionary<string, object>;
                if (itemDic == null)
                {
                    continue;
                }

                Items.Add(new AlertType(itemDic));
            }
        }
    }
}
