/*
 * Holds one group parsed from a dictionary: identity, type, creator, timestamps, member count,
 * free-form metadata, and optional establishment, responsible teacher and conversation links. The
 * constructor only delegates to UpdateData. UpdateData can be called again on an existing instance
 * to refresh it in place from a newer payload. LocKeyForType maps the type to a filter label key.
 */
using ExternalTools.Common.Tools;
using System;
using System.Collections.Generic;

namespace App.Social
{
    public class Group
    {
        public const string KEY_ID = "id";

        public const string KEY_NAME = "name";

        public const string KEY_TYPE = "type";

        public const string KEY_ESTABLISHMENT_ID = "establishment_id";

        public const string KEY_CREATED_BY = "created_by";

        public const string KEY_METADATA = "metadata";

        public const string KEY_CREATED_AT = "created_at";

        public const string KEY_UPDATED_AT = "updated_at";

        public const string KEY_MEMBER_COUNT = "member_count";

        public const string KEY_RESPONSIBLE_TEACHER_ID = "responsible_teacher_id";

        public const string KEY_RESPONSIBLE_TEACHER_NAME = "responsible_teacher_name";

        public const string KEY_CONVERSATION_ID = "conversation_id";

        public const string TYPE_FRIENDS = "friends";

        public const string TYPE_CLASS = "class";

        public const string TYPE_THEMATIC = "thematic";

        public int Id;

        public string Name;

        public string Type;

        /// <summary>
        /// Nullable so that an absent establishment is told apart from id 0. ResponsibleTeacherId
        /// and ConversationId follow the same pattern.
        /// </summary>
        public int? EstablishmentId;

        public int CreatedBy;

        public Dictionary<string, object> Metadata;

        public DateTime CreatedAt;

        public DateTime UpdatedAt;

        public int MemberCount;

        public int? ResponsibleTeacherId;

        public string ResponsibleTeacherName;

        public int? ConversationId;

        //--------------------------------------------------------------------------------------------------------------------
        public Group(Dictionary<string, object> dic)
        {
            UpdateData(dic);
        }

        //--------------------------------------------------------------------------------------------------------------------
        public void UpdateData(Dictionary<string, object> dic)
        {
            // A null dictionary leaves every field untouched, so on a refresh the previous values
            // stay.
            if (dic == null)
            {
                return;
            }

            Id = DicTools.GetValueInt32(dic, KEY_ID);
            Name = DicTools.GetValueString(dic, KEY_NAME);
            Type = DicTools.GetValueString(dic, KEY_TYPE);
            CreatedBy = DicTools.GetValueInt32(dic, KEY_CREATED_BY);

            // The TryParse result is ignored. A missing or unreadable date sets the field to
            // DateTime.MinValue, replacing any earlier value.
            DateTime.TryParse(DicTools.GetValueString(dic, KEY_CREATED_AT), out CreatedAt);
            DateTime.TryParse(DicTools.GetValueString(dic, KEY_UPDATED_AT), out UpdatedAt);
            Metadata = DicTools.GetValueDictionary(dic, KEY_METADATA);
            MemberCount = DicTools.GetValueInt32(dic, KEY_MEMBER_COUNT);

            // Read as a raw object so that a null from DicTools.GetValue becomes null instead of a
            // number. Only a non-null value goes through ConvertTools; for example, a null gives
            // EstablishmentId null and 12 gives 12.
            object establishmentId = DicTools.GetValue(dic, KEY_ESTABLISHMENT_ID);
            EstablishmentId = establishmentId != null ? ConvertTools.ToInt32(establishmentId) : (int?)null;
            object responsibleId = DicTools.GetValue(dic, KEY_RESPONSIBLE_TEACHER_ID);
            ResponsibleTeacherId = responsibleId != null ? ConvertTools.ToInt32(responsibleId) : (int?)null;
            ResponsibleTeacherName = DicTools.GetValueString(dic, KEY_RESPONSIBLE_TEACHER_NAME);

            object conversationId = DicTools.GetValue(dic, KEY_CONVERSATION_ID);
            ConversationId = conversationId != null ? ConvertTools.ToInt32(conversationId) : (int?)null;
        }

        //--------------------------------------------------------------------------------------------------------------------
        // Clé de localisation du libellé de type (amis par défaut)
        public string LocKeyForType()
        {
            // Any type other than class or thematic, including "friends", null and unknown values,
            // maps to the friends filter.
            switch (Type)
            {
                case TYPE_CLASS: return "MenuGroups_Filter_Promo";
                case TYPE_THEMATIC: return "MenuGroups_Filter_Thematiques";
                default: return "MenuGroups_Filter_Amis";
            }
        }
    }
}
