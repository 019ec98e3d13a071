/*
 * Turns a payload's "items" list into ContactCategory objects, skipping entries that are not
 * dictionaries, and then replaces the shared ContactCategoryCache with them.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class ContactCategoryListResponse
    {
        public const string KEY_ITEMS = "items";

        public List<ContactCategory> Items = new List<ContactCategory>();

        //--------------------------------------------------------------------------------------------------------------------
        public ContactCategoryListResponse(Dictionary<string, object> dic)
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
                // Entries that are not dictionaries are dropped here, so they never reach the
                // cache either.
                Dictionary<string, object> itemDic = raw as Dictionary<string, object>;
                if (itemDic == null)
                {
                    continue;
                }

                Items.Add(new ContactCategory(itemDic));
            }

            // Runs only when the list was found. A null payload or a missing "items" returns
            // earlier and keeps the previous cache, while an empty list clears it.
            ContactCategoryCache.Set(Items);
        }
    }
}
