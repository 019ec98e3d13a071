/*
 * Parses one email invitation sent to a referent: numeric id, name, masked email and status.
 * IsPending is true only while the status is "sent".
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class ReferentInvite
    {
        public const string KEY_ID = "id";

        public const string KEY_NAME = "name";

        public const string KEY_EMAIL_MASKED = "email_masked";

        public const string KEY_STATUS = "status";

        public const string STATUS_SENT = "sent";
        
        public const string STATUS_ACCEPTED = "accepted";
        
        public const string STATUS_EXPIRED = "expired";
        
        public const string STATUS_REVOKED = "revoked";

        public int Id;

        public string Name;

        public string EmailMasked;

        public string Status;

        //--------------------------------------------------------------------------------------------------------------------
        public ReferentInvite(Dictionary<string, object> dic)
        {
            // A null dictionary leaves Status null, so the invite does not count as pending.
            if (dic == null)
            {
                return;
            }

            Id = DicTools.GetValueInt32(dic, KEY_ID);
            Name = DicTools.GetValueString(dic, KEY_NAME);
            EmailMasked = DicTools.GetValueString(dic, KEY_EMAIL_MASKED);
            // Accepted, expired, revoked and any unknown status all make IsPending false.
            Status = DicTools.GetValueString(dic, KEY_STATUS);
        }

        //--------------------------------------------------------------------------------------------------------------------
        public bool IsPending => Status == STATUS_SENT;
    }
}
