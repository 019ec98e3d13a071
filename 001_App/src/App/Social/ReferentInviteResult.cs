/*
 * Reads the reply to a referent invitation. The mode tells whether an internal in-app request or
 * an external invite was created, and the reply also carries a status, the invite id and the
 * relationship id.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class ReferentInviteResult
    {
        public const string KEY_MODE = "mode";

        public const string KEY_STATUS = "status";

        public const string KEY_ID = "id";

        public const string KEY_RELATIONSHIP_ID = "relationship_id";

        public const string MODE_EXTERNAL_INVITE = "external_invite";

        public const string MODE_INTERNAL_REQUEST = "internal_request";

        public const string ERROR_SELF_INVITE = "self_invite";

        public string Mode;

        public string Status;

        public int InviteId;

        public int RelationshipId;

        //--------------------------------------------------------------------------------------------------------------------
        public ReferentInviteResult(Dictionary<string, object> dic)
        {
            // A null dictionary leaves Mode and Status null, so both flags are false and both ids
            // are 0.
            if (dic == null)
            {
                return;
            }

            Mode = DicTools.GetValueString(dic, KEY_MODE);
            Status = DicTools.GetValueString(dic, KEY_STATUS);
            // The invite id comes from the generic "id" key.
            InviteId = DicTools.GetValueInt32(dic, KEY_ID);
            RelationshipId = DicTools.GetValueInt32(dic, KEY_RELATIONSHIP_ID);
        }

        //--------------------------------------------------------------------------------------------------------------------
        public bool IsInternalRequest => Mode == MODE_INTERNAL_REQUEST;

        /// <summary>
        /// Compares against the literal "accepted", the same text as
        /// ReferentInvite.STATUS_ACCEPTED.
        /// </summary>
        public bool IsAlreadyAccepted => Status == "accepted";
    }
}
