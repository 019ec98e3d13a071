/*
 * Turns server dictionaries describing a link between two users into Relationship objects, and
 * wraps a list of them in RelationshipListResponse. The extension methods then answer questions
 * about a link from the current user's side: which member is the other one, whether the link is
 * pending, accepted or blocked, and which text key describes a pending request. UpdateData can be
 * called again on an existing instance to refresh it. Each call reassigns all seventeen fields
 * from the dictionary, so any key that is absent takes its parsed default rather than keeping its
 * old value.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Social
{
    public class Relationship
    {
        public const string KEY_ID = "id";
        public const string KEY_FROM_USER_ID = "from_user_id";
        public const string KEY_TO_USER_ID = "to_user_id";
        public const string KEY_TYPE = "type";
        public const string KEY_STATUS = "status";
        public const string KEY_SOURCE = "source";
        public const string KEY_CREATED_AT = "created_at";
        public const string KEY_UPDATED_AT = "updated_at";
        public const string KEY_RESPONDED_AT = "responded_at";
        public const string KEY_FROM_USER_DISPLAY_NAME = "from_user_display_name";
        public const string KEY_FROM_USER_AVATAR_URL = "from_user_avatar_url";
        public const string KEY_TO_USER_DISPLAY_NAME = "to_user_display_name";
        public const string KEY_TO_USER_AVATAR_URL = "to_user_avatar_url";
        public const string KEY_CATEGORY_IDS = "category_ids";
        public const string KEY_OTHER_USER_GLOBAL_ROLES = "other_user_global_roles";
        public const string KEY_OTHER_USER_CAN_TALK = "other_user_can_talk";
        public const string KEY_OTHER_USER_EMOTION = "other_user_emotion";

        // Types de lien
        public const string TYPE_FRIEND = "ami";
        public const string TYPE_TUTOR = "tuteur";
        public const string TYPE_CAREGIVER = "aidant";
        public const string TYPE_TEACHER = "enseignant";
        public const string TYPE_REFERENT = "referent";

        // Statuts
        public const string STATUS_PENDING = "pending";
        public const string STATUS_ACCEPTED = "accepted";
        public const string STATUS_DECLINED = "declined";
        public const string STATUS_BLOCKED = "blocked";

        public const string SOURCE_MANUAL = "manual";
        public const string SOURCE_ADMIN_ASSIGN = "admin_assign";

        public int Id;
        public int FromUserId;
        public int ToUserId;
        public string Type;
        public string Status;
        public string Source;
        public DateTime CreatedAt;
        public DateTime UpdatedAt;
        public DateTime? RespondedAt;
        public string FromUserDisplayName;
        public string FromUserAvatarUrl;
        public string ToUserDisplayName;
        public string ToUserAvatarUrl;
        /// <summary>
        /// Starts as an empty list so that an instance built from a null dictionary still has a
        /// list that can be enumerated.
        /// </summary>
        public List<int> CategoryIds = new List<int>();

        // Profil de l'autre membre, null si non fourni.
        public string[] OtherUserGlobalRoles = new string[0];
        public string OtherUserCanTalk;
        public string OtherUserEmotion; // bareme d'emotions separe par ';' ou null

        /// <summary>
        /// The constructor only delegates to UpdateData. With a null dictionary, ids stay 0,
        /// strings stay null, dates stay DateTime.MinValue and RespondedAt stays null.
        /// </summary>
        public Relationship(Dictionary<string, object> dic) { UpdateData(dic); }

        public void UpdateData(Dictionary<string, object> dic)
        {
            // A null dictionary returns early and leaves every current value untouched, so
            // refreshing with null has no effect.
            if (dic == null) return;

            Id = dic.GetValueInt32(KEY_ID);
            FromUserId = dic.GetValueInt32(KEY_FROM_USER_ID);
            ToUserId = dic.GetValueInt32(KEY_TO_USER_ID);
            Type = dic.GetValueString(KEY_TYPE);
            Status = dic.GetValueString(KEY_STATUS);
            Source = dic.GetValueString(KEY_SOURCE);
            // DateTime.TryParse writes DateTime.MinValue into the field when the string is null or
            // cannot be parsed, so a missing date becomes MinValue instead of keeping the previous
            // value.
            DateTime.TryParse(dic.GetValueString(KEY_CREATED_AT), out CreatedAt);
            DateTime.TryParse(dic.GetValueString(KEY_UPDATED_AT), out UpdatedAt);

            // RespondedAt is nullable so that "no answer yet" can be told apart from a real date.
            // Missing, empty or unparseable text gives null rather than MinValue.
            var respondedAt = dic.GetValueString(KEY_RESPONDED_AT);
            if (!string.IsNullOrEmpty(respondedAt) && DateTime.TryParse(respondedAt, out var responded))
                RespondedAt = responded;
            else
                RespondedAt = null;

            FromUserDisplayName = dic.GetValueString(KEY_FROM_USER_DISPLAY_NAME);
            FromUserAvatarUrl = dic.GetValueString(KEY_FROM_USER_AVATAR_URL);
            ToUserDisplayName = dic.GetValueString(KEY_TO_USER_DISPLAY_NAME);
            ToUserAvatarUrl = dic.GetValueString(KEY_TO_USER_AVATAR_URL);

            // A new list replaces the old one instead of clearing it, so a list reference obtained
            // earlier keeps the old ids. Null entries in the raw list are skipped, and every other
            // entry goes through ToInt32.
            CategoryIds = new List<int>();
            var rawIds = dic.GetValueList(KEY_CATEGORY_IDS);
            if (rawIds != null)
                foreach (var item in rawIds)
                    if (item != null) CategoryIds.Add(item.ToInt32());

            var roles = dic.GetValueListAsStringArray(KEY_OTHER_USER_GLOBAL_ROLES);
            // A missing roles array falls back to an empty array, so after UpdateData this field
            // is not null.
            OtherUserGlobalRoles = roles ?? new string[0];
            OtherUserCanTalk = dic.GetValueString(KEY_OTHER_USER_CAN_TALK);
            OtherUserEmotion = dic.GetValueString(KEY_OTHER_USER_EMOTION);
        }
    }

    /// <summary>
    /// Total is read as the server sends it and is not derived from Items, so the two counts can
    /// differ.
    /// </summary>
    public class RelationshipListResponse
    {
        public const string KEY_ITEMS = "items";
        public const string KEY_TOTAL = "total";

        public List<Relationship> Items = new List<Relationship>();
        public int Total;

        public RelationshipListResponse(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            Total = dic.GetValueInt32(KEY_TOTAL);
            var items = dic.GetValueList(KEY_ITEMS);
            // When the items key is missing, Items stays empty but Total is still set.
            if (items == null) return;
            // Entries that are not dictionaries are skipped without any error.
            foreach (var item in items)
                if (item is Dictionary<string, object> d)
                    Items.Add(new Relationship(d));
        }
    }

    public static class RelationshipExtensions
    {
        // Un referent couvre tout ce qui doit toujours joindre le bon adulte
        // (tuteur, aidant, referent).
        public static bool IsReferentType(string type)
        {
            // Friend and teacher types count as non-referent. A null type also gives false.
            return type == Relationship.TYPE_REFERENT
                || type == Relationship.TYPE_TUTOR
                || type == Relationship.TYPE_CAREGIVER;
        }
        /// <summary>
        /// Each of these predicates returns false for a null relationship. A user who is on neither
        /// side of the link is neither incoming nor outgoing.
        /// </summary>
        public static bool IsReferent(this Relationship r) => r != null && IsReferentType(r.Type);
        public static bool IsPending(this Relationship r) => r != null && r.Status == Relationship.STATUS_PENDING;
        public static bool IsAccepted(this Relationship r) => r != null && r.Status == Relationship.STATUS_ACCEPTED;
        public static bool IsBlocked(this Relationship r) => r != null && r.Status == Relationship.STATUS_BLOCKED;
        public static bool IsIncoming(this Relationship r, int currentUserId) => r != null && r.ToUserId == currentUserId;
        public static bool IsOutgoing(this Relationship r, int currentUserId) => r != null && r.FromUserId == currentUserId;

        // Cle de traduction du statut texte d'une demande en cours ;
        // null si le lien n'est pas en attente.
        public static string PendingStatusLocKey(this Relationship r, int currentUserId)
        {
            // IsPending handles null, so a null relationship yields null here without a separate
            // check. Example: a pending tutor link whose ToUserId equals currentUserId gives
            // "MenuContacts_PendingReferent_Incoming".
            if (!r.IsPending()) return null;
            var referent = r.IsReferent();
            if (r.IsIncoming(currentUserId))
                return referent ? "MenuContacts_PendingReferent_Incoming" : "MenuContacts_Pending_Incoming";
            if (r.IsOutgoing(currentUserId))
                return referent ? "MenuContacts_PendingReferent_Outgoing" : "MenuContacts_Pending_Outgoing";
            // Reached when the current user is on neither side of the link.
            return null;
        }

        /// <summary>
        /// Example: FromUserId 5 and ToUserId 9. With currentUserId 9 the result is 5, and with 5
        /// it is 9. A user on neither side gets FromUserId.
        /// </summary>
        public static int OtherUserId(this Relationship r, int currentUserId)
        {
            if (r == null) return 0;
            return r.FromUserId == currentUserId ? r.ToUserId : r.FromUserId;
        }
        /// <summary>
        /// Uses the same side selection as OtherUserId, so the name always matches the id that
        /// method returns.
        /// </summary>
        public static string OtherUserDisplayName(this Relationship r, int currentUserId)
        {
            if (r == null) return null;
            return r.FromUserId == currentUserId ? r.ToUserDisplayName : r.FromUserDisplayName;
        }
        public static string OtherUserAvatarUrl(this Relationship r, int currentUserId)
        {
            if (r == null) return null;
            return r.FromUserId == currentUserId ? r.ToUserAvatarUrl : r.FromUserAvatarUrl;
        }
    }
}
