/*
 * Parses a list response into its reported total and its alerts, building one Alert for each
 * dictionary item.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Social {

    /// <summary>List of alerts with the total count.</summary>
    public class AlertListResponse {
        public const string KEY_ITEMS = "items";
        public const string KEY_TOTAL = "total";

        public int              Total;
        public List<Alert>      Items = new List<Alert>();

        public AlertListResponse(Dictionary<string, object> dic) {
            if (dic == null) return;
            // Total is taken from the payload and never checked against Items.Count; skipped
            // non-dictionary items do not change it.
            Total = DicTools.GetValueInt32(dic, KEY_TOTAL, 0);
            List<object> list = DicTools.GetValueList(dic, KEY_ITEMS);
            if (list == null) return;
            foreach (object o in list) {
                if (o is Dictionary<string, object> d)
                    Items.Add(new Alert(d));
            }
        }
    }
}
