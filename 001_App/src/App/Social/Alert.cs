/*
 * Turns one alert entry of a parsed response dictionary into typed fields and a list of recipient
 * rows, then counts how many of those recipients report delivery.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Social {

    /// <summary>
    /// Summary of one alert, with its recipients and their delivery state.
    /// </summary>
    public class Alert {
        public const string KEY_ID         = "id";
        public const string KEY_TYPE       = "type";
        public const string KEY_CREATED_AT = "created_at";
        public const string KEY_RECIPIENTS = "recipients";

        public int      Id;
        public string   Type;
        public DateTime CreatedAt;
        public List<AlertRecipientInfo> Recipients = new List<AlertRecipientInfo>();

        public Alert(Dictionary<string, object> dic) {
            if (dic == null) return;
            Id   = DicTools.GetValueInt32 (dic, KEY_ID,   0);
            Type = DicTools.GetValueString(dic, KEY_TYPE, null);
            // TryParse leaves CreatedAt at DateTime.MinValue when the value is missing or is not a
            // date, so a missing timestamp does not stop the parse.
            DateTime.TryParse(DicTools.GetValueString(dic, KEY_CREATED_AT, null), out CreatedAt);
            List<object> recs = DicTools.GetValueList(dic, KEY_RECIPIENTS);
            if (recs != null) {
                foreach (object r in recs) {
                    // Entries that are not dictionaries are skipped, so TotalCount can be lower
                    // than the number of raw entries.
                    if (r is Dictionary<string, object> rd)
                        Recipients.Add(new AlertRecipientInfo(rd));
                }
            }
        }

        public int TotalCount => Recipients.Count;

        /// <summary>
        /// Recomputed on each read by a full pass over Recipients; three rows with one delivered
        /// give 1, against a TotalCount of 3.
        /// </summary>
        public int DeliveredCount {
            get {
                int d = 0;
                foreach (AlertRecipientInfo r in Recipients) if (r.Delivered) d++;
                return d;
            }
        }
    }
}
