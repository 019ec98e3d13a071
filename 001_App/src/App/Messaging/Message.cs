/*
 * Holds one message parsed from a string-keyed dictionary: ids are read with 0 as the fallback and
 * text fields with null.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Messaging
{
    public class Message
    {
        public const string KEY_ID                  = "id";
        public const string KEY_CONVERSATION_ID     = "conversation_id";
        public const string KEY_SENDER_ID           = "sender_id";
        public const string KEY_CONTENT             = "content";
        public const string KEY_CREATED_AT          = "created_at";
        public const string KEY_SENDER_DISPLAY_NAME = "sender_display_name";
        public const string KEY_SENDER_AVATAR_URL   = "sender_avatar_url";

        public int Id;
        public int ConversationId;
        public int SenderId;
        public string Content;
        public DateTime CreatedAt;
        public string SenderDisplayName;
        public string SenderAvatarUrl;

        /// <summary>
        /// A null dictionary returns early, leaving Id, ConversationId and SenderId at 0, text
        /// fields null and CreatedAt at DateTime's default value.
        /// </summary>
        public Message(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            Id = DicTools.GetValueInt32(dic, KEY_ID, 0);
            ConversationId = DicTools.GetValueInt32(dic, KEY_CONVERSATION_ID, 0);
            SenderId = DicTools.GetValueInt32(dic, KEY_SENDER_ID, 0);
            Content = DicTools.GetValueString(dic, KEY_CONTENT, null);
            // A missing or unparsable date makes TryParse set CreatedAt to DateTime.MinValue,
            // parsed in the current culture.
            DateTime.TryParse(DicTools.GetValueString(dic, KEY_CREATED_AT, null), out CreatedAt);
            SenderDisplayName = DicTools.GetValueString(dic, KEY_SENDER_DISPLAY_NAME, null);
            SenderAvatarUrl = DicTools.GetValueString(dic, KEY_SENDER_AVATAR_URL, null);
        }
    }
}
