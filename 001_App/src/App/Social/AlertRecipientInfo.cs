/*
 * Reads one recipient row (name, channel, delivered flag) from a parsed dictionary; Alert builds
 * these for its recipient list and counts the delivered ones.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Social {

    /// <summary>One recipient row of an alert.</summary>
    public class AlertRecipientInfo {
        public const string KEY_NAME      = "name";
        public const string KEY_CHANNEL   = "channel";
        public const string KEY_DELIVERED = "delivered";

        public string Name;
        public string Channel;
        public bool   Delivered;

        public AlertRecipientInfo(Dictionary<string, object> dic) {
            // A null dictionary leaves Name and Channel null and Delivered false, the same values
            // used for missing keys.
            if (dic == null) return;
            Name      = DicTools.GetValueString(dic, KEY_NAME,      null);
            Channel   = DicTools.GetValueString(dic, KEY_CHANNEL,   null);
            Delivered = DicTools.GetValueBool  (dic, KEY_DELIVERED, false);
        }
    }
}
