/*
 * Builds the list of Conversation objects from a response dictionary holding an items list and a
 * total. Total is read as sent rather than counted, so it can differ from Items.Count.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Messaging
{
    public class ConversationListResponse
    {
        public const string KEY_ITEMS = "items";
        public const string KEY_TOTAL = "total";

        public List<Conversation> Items = new List<Conversation>();
        public int Total;

        public ConversationListResponse(Dictionary<string, object> dic)
        {
            if (dic == null) return;

            Total = DicTools.GetValueInt32(dic, KEY_TOTAL, 0);

            List<object> items = DicTools.GetValueList(dic, KEY_ITEMS);
            if (items == null) return;

            // Entries that are not string-keyed dictionaries are skipped silently, so Items can be
            // shorter than the raw list.
            foreach (object it in items)
            {
                if (it is Dictionary<string, object> item_dic)
                {
                    Items.Add(new Conversation(item_dic));
                }
            }
        }
    }
}
