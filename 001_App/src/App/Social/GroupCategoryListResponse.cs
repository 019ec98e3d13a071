/*
 * Turns a payload's "items" list into GroupCategory objects, skipping entries that are not
 * string-keyed dictionaries. Unlike the contact category list, it updates no cache.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class GroupCategoryListResponse
    {
        public const string KEY_ITEMS = "items";

        public List<GroupCategory> Items = new List<GroupCategory>();

        //--------------------------------------------------------------------------------------------------------------------
        public GroupCategoryListResponse(Dictionary<string, object> dic)
        {
            // A null payload or a missing list leaves Items empty, not null.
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
                Dictionary<string, object> itemDic = raw as Dictionary<string, object>;
                if (itemDic == null)
                {
                    continue;
                }

                Items.Add(new GroupCategory(itemDic));
            }
        }
    }
}
