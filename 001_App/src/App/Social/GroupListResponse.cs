/*
 * Parses a list of groups: a total from "total" and Group objects from "items". Entries that are
 * not dictionaries are dropped.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class GroupListResponse
    {
        public const string KEY_ITEMS = "items";

        public const string KEY_TOTAL = "total";

        public int Total;

        public List<Group> Items = new List<Group>();

        //--------------------------------------------------------------------------------------------------------------------
        public GroupListResponse(Dictionary<string, object> dic)
        {
            if (dic == null)
            {
                return;
            }

            // Read before the items check, so a payload with a total but no list still reports it.
            // Total is not derived from Items, so the two can differ, for example when entries are
            // skipped below.
            Total = DicTools.GetValueInt32(dic, KEY_TOTAL);

            List<object> items = DicTools.GetValueList(dic, KEY_ITEMS);
            if (items == null)
            {
                return;
            }

            foreach (object raw in items)
            {
                Dictionary<string, object> itemDic = raw as Dictionary<string, object>;
                if (itemDic == null)
                {
                    continue;
                }

                Items.Add(new Group(itemDic));
            }
        }
    }
}
