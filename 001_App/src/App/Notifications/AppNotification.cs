/*
 * Holds one notification read from a string-keyed dictionary, with a nested payload dictionary
 * carrying per-kind data such as a conversation id, message id and subtype. Read state comes from
 * ReadAt alone: it stays null unless read_at holds a parsable date, and IsUnread follows from
 * that. The payload accessors look up their key on every get and return 0 or null when the payload
 * is absent. PushDispatcher reuses the KIND and PAYLOAD constants to route tapped pushes.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Notifications
{
    public class AppNotification
    {
        public const string KEY_ID         = "id";
        public const string KEY_USER_ID    = "user_id";
        public const string KEY_KIND       = "kind";
        public const string KEY_TITLE      = "title";
        public const string KEY_BODY       = "body";
        public const string KEY_PAYLOAD    = "payload";
        public const string KEY_READ_AT    = "read_at";
        public const string KEY_CREATED_AT = "created_at";

        /// <summary>
        /// Values compared against Kind; IsAnyBroadcast covers the first two.
        /// </summary>
        public const string KIND_BROADCAST                 = "broadcast";
        public const string KIND_BROADCAST_PRIVATE_REPLY   = "broadcast_private_reply";
        public const string KIND_RELATIONSHIP_REQUEST      = "relationship_request";
        public const string KIND_ALERT                     = "alert";
        public const string KIND_CALENDAR_SOURCE           = "calendar_source";

        /// <summary>
        /// Keys looked up inside Payload, not in the top-level dictionary.
        /// </summary>
        public const string PAYLOAD_CONVERSATION_ID = "conversation_id";
        public const string PAYLOAD_MESSAGE_ID      = "message_id";
        public const string PAYLOAD_SUBTYPE         = "subtype";

        /// <summary>
        /// Values of the payload subtype; only SUBTYPE_PRIVATE_REPLY is tested, by IsPrivateReply.
        /// </summary>
        public const string SUBTYPE_NORMAL        = "normal";
        public const string SUBTYPE_PRIVATE_REPLY = "private_reply";

        public int Id;
        public int UserId;
        public string Kind;
        public string Title;
        public string Body;
        public Dictionary<string, object> Payload;
        public DateTime? ReadAt;
        public DateTime CreatedAt;

        public AppNotification(Dictionary<string, object> dic)
        {
            if (dic == null) return;

            Id        = DicTools.GetValueInt32(dic, KEY_ID, 0);
            UserId    = DicTools.GetValueInt32(dic, KEY_USER_ID, 0);
            Kind      = DicTools.GetValueString(dic, KEY_KIND, null);
            Title     = DicTools.GetValueString(dic, KEY_TITLE, null);
            Body      = DicTools.GetValueString(dic, KEY_BODY, null);
            Payload   = DicTools.GetValueDictionary(dic, KEY_PAYLOAD);

            DateTime.TryParse(DicTools.GetValueString(dic, KEY_CREATED_AT, null), out CreatedAt);

            // An empty or unparsable read_at gives null rather than DateTime.MinValue, so such a
            // notification counts as unread.
            string raw_read = DicTools.GetValueString(dic, KEY_READ_AT, null);
            if (!string.IsNullOrEmpty(raw_read) && DateTime.TryParse(raw_read, out DateTime parsed))
            {
                ReadAt = parsed;
            }
            else
            {
                ReadAt = null;
            }
        }

        public bool IsUnread => !ReadAt.HasValue;
        public bool IsBroadcast => Kind == KIND_BROADCAST;
        public bool IsBroadcastPrivateReply => Kind == KIND_BROADCAST_PRIVATE_REPLY;
        public bool IsAnyBroadcast => IsBroadcast || IsBroadcastPrivateReply;

        /// <summary>
        /// Read from the payload on each access; 0 when there is no payload or the key yields no
        /// value.
        /// </summary>
        public int ConversationId
        {
            get
            {
                if (Payload == null) return 0;
                return DicTools.GetValueInt32(Payload, PAYLOAD_CONVERSATION_ID, 0);
            }
        }

        public int MessageId
        {
            get
            {
                if (Payload == null) return 0;
                return DicTools.GetValueInt32(Payload, PAYLOAD_MESSAGE_ID, 0);
            }
        }

        public string Subtype
        {
            get
            {
                if (Payload == null) return null;
                return DicTools.GetValueString(Payload, PAYLOAD_SUBTYPE, null);
            }
        }

        /// <summary>
        /// Depends only on the payload subtype, not on Kind, so it is checked separately from
        /// IsBroadcastPrivateReply.
        /// </summary>
        public bool IsPrivateReply => Subtype == SUBTYPE_PRIVATE_REPLY;
    }
}
