/*
 * Turns a payload's "items" list into GroupMember objects, skipping entries that are not
 * dictionaries. Items stays empty, not null, when the payload or the list is missing.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class GroupMemberListResponse
    {
        public const string KEY_ITEMS = "items";

        public List<GroupMember> Items = new List<GroupMember>();

        //--------------------------------------------------------------------------------------------------------------------
        public GroupMemberListResponse(Dictionary<string, object> dic)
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
                // For example, items [ {…}, "x", null ] yield a single member.
                Dictionary<string, object> itemDic = raw as Dictionary<string, object>;
                if (itemDic == null)
                {
                    continue;
                }

                Items.Add(new GroupMember(itemDic));
            }
        }
    }
}
