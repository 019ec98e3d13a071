/*
 * Builds the list of AppNotification objects from a response dictionary with items and a total.
 * Total is read as sent rather than counted, and entries that are not string-keyed dictionaries
 * are skipped.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Notifications
{
    public class AppNotificationListResponse
    {
        public const string KEY_ITEMS = "items";
        public const string KEY_TOTAL = "total";

        public List<AppNotification> Items = new List<AppNotification>();
        public int Total;

        public AppNotificationListResponse(Dictionary<string, object> dic)
        {
            if (dic == null) return;

            Total = DicTools.GetValueInt32(dic, KEY_TOTAL, 0);

            List<object> items = DicTools.GetValueList(dic, KEY_ITEMS);
            if (items == null) return;

            foreach (object it in items)
            {
                if (it is Dictionary<string, object> item_dic)
                {
                    Items.Add(new AppNotification(item_dic));
                }
            }
        }
    }
}
