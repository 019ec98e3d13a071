/*
 * Parses one group membership (group, user, role, join time, display name and avatar URL) and
 * answers role checks against the three known roles.
 */
using ExternalTools.Common.Tools;
using System;
using System.Collections.Generic;

namespace App.Social
{
    public class GroupMember
    {
        public const string KEY_GROUP_ID = "group_id";

        public const string KEY_USER_ID = "user_id";

        public const string KEY_ROLE = "role";

        public const string KEY_JOINED_AT = "joined_at";

        public const string KEY_DISPLAY_NAME = "display_name";

        public const string KEY_AVATAR_URL = "avatar_url";

        public const string ROLE_OWNER = "owner";

        public const string ROLE_MODERATOR = "moderator";

        public const string ROLE_MEMBER = "member";

        public int GroupId;

        public int UserId;

        public string Role;

        public DateTime JoinedAt;

        public string DisplayName;

        public string AvatarUrl;

        //--------------------------------------------------------------------------------------------------------------------
        public GroupMember(Dictionary<string, object> dic)
        {
            // A null dictionary leaves Role null, so every role check returns false.
            if (dic == null)
            {
                return;
            }

            GroupId = DicTools.GetValueInt32(dic, KEY_GROUP_ID);
            UserId = DicTools.GetValueInt32(dic, KEY_USER_ID);
            Role = DicTools.GetValueString(dic, KEY_ROLE);
            DisplayName = DicTools.GetValueString(dic, KEY_DISPLAY_NAME);
            AvatarUrl = DicTools.GetValueString(dic, KEY_AVATAR_URL);

            // The TryParse result is ignored, so a missing or unparsable joined_at leaves JoinedAt
            // at DateTime.MinValue.
            DateTime.TryParse(DicTools.GetValueString(dic, KEY_JOINED_AT), out JoinedAt);
        }

        //--------------------------------------------------------------------------------------------------------------------
        public bool IsOwner => Role == ROLE_OWNER;

        public bool IsModerator => Role == ROLE_MODERATOR;

        /// <summary>
        /// True for owner or moderator only. A plain member, an unknown role or a null role gives
        /// false, and the comparison is exact and case-sensitive, so "Owner" fails.
        /// </summary>
        public bool CanModerate => Role == ROLE_OWNER || Role == ROLE_MODERATOR;
    }
}
