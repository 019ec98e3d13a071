/*
 * Builds the list of Message objects from a response dictionary with items and a total; Total is
 * read as sent, not counted from Items.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Messaging
{
    public class MessageListResponse
    {
        public const string KEY_ITEMS = "items";
        public const string KEY_TOTAL = "total";

        public List<Message> Items = new List<Message>();
        public int Total;

        public MessageListResponse(Dictionary<string, object> dic)
        {
            if (dic == null) return;

            Total = DicTools.GetValueInt32(dic, KEY_TOTAL, 0);

            List<object> items = DicTools.GetValueList(dic, KEY_ITEMS);
            if (items == null) return;

            // Only string-keyed dictionary entries become messages; other entries are dropped.
            foreach (object it in items)
            {
                if (it is Dictionary<string, object> item_dic)
                {
                    Items.Add(new Message(item_dic));
                }
            }
        }
    }
}
