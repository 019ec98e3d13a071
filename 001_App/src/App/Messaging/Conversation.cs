/*
 * Holds one conversation read from a dictionary of string keys to objects, and derives from it the
 * kind flags, the text shown for it, and whether a student sees a private-reply hint. The
 * constructor and UpdateData share one parsing path, so an existing object can be refreshed in
 * place from a newer dictionary. Optional ids become null when the lookup yields null, while plain
 * ids and counts are read with 0 as the fallback.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using App.Managers;
using ExternalTools.LangManager;

namespace App.Messaging
{
    public class Conversation
    {
        /// <summary>
        /// Dictionary keys read by UpdateData; each maps to the field of the matching name below.
        /// </summary>
        public const string KEY_ID                     = "id";
        public const string KEY_KIND                   = "kind";
        public const string KEY_GROUP_ID               = "group_id";
        public const string KEY_COURSE_ID              = "course_id";
        public const string KEY_PARENT_CONVERSATION_ID = "parent_conversation_id";
        public const string KEY_INITIATOR_USER_ID      = "initiator_user_id";
        public const string KEY_BROADCAST_MODE         = "broadcast_mode";
        public const string KEY_CREATED_AT             = "created_at";
        public const string KEY_UPDATED_AT             = "updated_at";
        public const string KEY_TITLE                  = "title";
        public const string KEY_LAST_MESSAGE_PREVIEW   = "last_message_preview";
        public const string KEY_UNREAD_COUNT           = "unread_count";
        public const string KEY_MUTED                  = "muted";
        public const string KEY_PEER_USER_ID           = "peer_user_id";
        public const string KEY_PEER_NAME              = "peer_name";

        /// <summary>
        /// Values compared against Kind; any other value, or a null Kind, leaves IsCourseChat,
        /// IsGroupChat and IsPrivateToAdmins all false.
        /// </summary>
        public const string KIND_GROUP_CHAT          = "group_chat";
        public const string KIND_COURSE_CHAT         = "course_chat";
        public const string KIND_PRIVATE_TO_ADMINS   = "private_to_admins";

        public int Id;
        public string Kind;
        public int? GroupId;
        public int? CourseId;
        public int? ParentConversationId;
        public int? InitiatorUserId;
        public bool BroadcastMode;
        public DateTime CreatedAt;
        public DateTime UpdatedAt;
        public string Title;
        public string LastMessagePreview;
        public int UnreadCount;
        public bool Muted;
        /// <summary>
        /// Read with 0 as the fallback; any positive value makes IsDirect true whatever Kind holds.
        /// </summary>
        public int PeerUserId;
        public string PeerName;

        public Conversation(Dictionary<string, object> dic)
        {
            UpdateData(dic);
        }

        /// <summary>
        /// Every field is reassigned on each call with whatever the lookup returns, so nothing is
        /// merged with earlier values, while a null dictionary returns early and leaves every field
        /// as it was.
        /// </summary>
        public void UpdateData(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            Id = DicTools.GetValueInt32(dic, KEY_ID, 0);
            Kind = DicTools.GetValueString(dic, KEY_KIND, null);
            GroupId = NullableInt(dic, KEY_GROUP_ID);
            CourseId = NullableInt(dic, KEY_COURSE_ID);
            ParentConversationId = NullableInt(dic, KEY_PARENT_CONVERSATION_ID);
            InitiatorUserId = NullableInt(dic, KEY_INITIATOR_USER_ID);
            // The fallback is true, so a dictionary without this key is treated as broadcast mode.
            BroadcastMode = DicTools.GetValueBool(dic, KEY_BROADCAST_MODE, true);
            // DateTime.TryParse sets its out value to DateTime.MinValue on failure, including a
            // null string, so a missing or unparsable date becomes MinValue; parsing uses the
            // current culture.
            DateTime.TryParse(DicTools.GetValueString(dic, KEY_CREATED_AT, null), out CreatedAt);
            DateTime.TryParse(DicTools.GetValueString(dic, KEY_UPDATED_AT, null), out UpdatedAt);
            Title = DicTools.GetValueString(dic, KEY_TITLE, null);
            LastMessagePreview = DicTools.GetValueString(dic, KEY_LAST_MESSAGE_PREVIEW, null);
            UnreadCount = DicTools.GetValueInt32(dic, KEY_UNREAD_COUNT, 0);
            Muted = DicTools.GetValueBool(dic, KEY_MUTED, false);
            PeerUserId = DicTools.GetValueInt32(dic, KEY_PEER_USER_ID, 0);
            PeerName = DicTools.GetValueString(dic, KEY_PEER_NAME, null);
        }

        public bool IsDirect => PeerUserId > 0;
        public bool IsCourseChat => Kind == KIND_COURSE_CHAT;
        public bool IsGroupChat => Kind == KIND_GROUP_CHAT;
        public bool IsPrivateToAdmins => Kind == KIND_PRIVATE_TO_ADMINS;

        /// <summary>
        /// Checks run in a fixed order: private-to-admins wins over everything, then a direct
        /// conversation with a peer name, then the title or "#" plus the id. For example, course
        /// chat 42 with no title yields the localized course template with "{0}" replaced by "#42".
        /// </summary>
        public string DisplayLabel()
        {
            if (IsPrivateToAdmins) return L.Get("MenuConversation_Kind_PrivateAdmins");
            if (IsDirect && !String.IsNullOrEmpty(PeerName)) return PeerName;
            string title = !String.IsNullOrEmpty(Title) ? Title : $"#{Id}";
            if (IsCourseChat) return L.Get("MenuConversation_Kind_Course").Replace("{0}", title);
            return title;
        }

        /// <summary>
        /// True only when all four checks pass: a user manager is given, broadcast mode is on, the
        /// kind is course or group chat, and the user is neither teacher nor staff.
        /// </summary>
        public bool ShouldShowPrivateReplyHint(UserManager userManager)
        {
            if (userManager == null) return false;
            if (!BroadcastMode) return false;
            if (!IsCourseChat && !IsGroupChat) return false;
            // Students only — teachers/staff don't see this hint.
            return !userManager.IsTeacher && !userManager.IsStaff;
        }

        /// <summary>
        /// Tells an absent or null value apart from a present one: null gives null, anything else
        /// is converted with 0 as the fallback.
        /// </summary>
        private static int? NullableInt(Dictionary<string, object> dic, string key)
        {
            object raw = DicTools.GetValue(dic, key);
            if (raw == null) return null;
            return ConvertTools.ToInt32(raw, 0);
        }
    }
}
