/*
 * Parses server dictionaries into another user's public profile and into user-search results, with
 * a list wrapper for the search. The two classes read different key names for first and last name.
 * Each class builds DisplayName with its own fallback order.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.Social
{
    public class UserPublicProfile
    {
        public const string KEY_ID = "id";
        public const string KEY_PSEUDO = "pseudo";
        public const string KEY_FIRST_NAME = "first_name";
        public const string KEY_LAST_NAME = "last_name";
        public const string KEY_AVATAR_URL = "avatar_url";
        public const string KEY_CAN_TALK = "can_talk";
        public const string KEY_EMOTION = "emotion";
        public const string KEY_GLOBAL_ROLES = "global_roles";
        public const string KEY_UPDATED_AT = "updated_at";

        public int Id;
        public string Pseudo;
        public string FirstName;
        public string LastName;
        public string AvatarUrl;
        public string CanTalk;
        public string Emotion;
        /// <summary>
        /// Starts empty so that a profile built from a null dictionary still exposes an array that
        /// can be enumerated.
        /// </summary>
        public string[] GlobalRoles = new string[0];
        public DateTime UpdatedAt;

        public UserPublicProfile(Dictionary<string, object> dic)
        {
            // A null dictionary leaves every field at its default.
            if (dic == null) return;
            Id = dic.GetValueInt32(KEY_ID);
            Pseudo = dic.GetValueString(KEY_PSEUDO);
            FirstName = dic.GetValueString(KEY_FIRST_NAME);
            LastName = dic.GetValueString(KEY_LAST_NAME);
            AvatarUrl = dic.GetValueString(KEY_AVATAR_URL);
            CanTalk = dic.GetValueString(KEY_CAN_TALK);
            Emotion = dic.GetValueString(KEY_EMOTION);
            var roles = dic.GetValueListAsStringArray(KEY_GLOBAL_ROLES);
            GlobalRoles = roles ?? new string[0];
            // When the date is missing or cannot be parsed, UpdatedAt becomes DateTime.MinValue.
            DateTime.TryParse(dic.GetValueString(KEY_UPDATED_AT), out UpdatedAt);
        }

        public string DisplayName
        {
            get
            {
                // Interpolating a null name gives an empty string. Example: FirstName "Lea" and
                // LastName null give "Lea " and, after Trim, "Lea". With both names empty, the
                // pseudo is used, and it may itself be null.
                var full = $"{FirstName} {LastName}".Trim();
                return string.IsNullOrEmpty(full) ? Pseudo : full;
            }
        }

        /// <summary>Emotions actuellement portees : <see cref="Emotion"/>
        /// serialise le bareme d'emotions separe par ';'.</summary>
        public string[] EmotionArray => string.IsNullOrEmpty(Emotion) ? new string[0] : Emotion.Split(';');
    }

    public class UserSearchResult
    {
        public const string KEY_ID = "id";
        public const string KEY_PSEUDO = "pseudo";
        /// <summary>
        /// These keys have no underscore, unlike "first_name" and "last_name" in UserPublicProfile.
        /// </summary>
        public const string KEY_FIRSTNAME = "firstname";
        public const string KEY_LASTNAME = "lastname";
        public const string KEY_EMAIL = "email";
        public const string KEY_AVATAR_URL = "avatar_url";
        public const string KEY_RELATIONSHIP_STATUS = "relationship_status";

        // Etat du lien cote recherche
        public const string LINK_BLOCKED = "blocked";
        public const string LINK_ACCEPTED = "accepted";
        public const string LINK_PENDING_OUT = "pending_out";
        public const string LINK_PENDING_IN = "pending_in";

        public int Id;
        public string Pseudo;
        public string FirstName;
        public string LastName;
        public string Email;
        public string AvatarUrl;
        /// <summary>
        /// Compared against the LINK_* constants. Any other value is stored unchanged.
        /// </summary>
        public string RelationshipStatus;

        public UserSearchResult(Dictionary<string, object> dic)
        {
            if (dic == null) return;
            Id = dic.GetValueInt32(KEY_ID);
            Pseudo = dic.GetValueString(KEY_PSEUDO);
            FirstName = dic.GetValueString(KEY_FIRSTNAME);
            LastName = dic.GetValueString(KEY_LASTNAME);
            Email = dic.GetValueString(KEY_EMAIL);
            AvatarUrl = dic.GetValueString(KEY_AVATAR_URL);
            RelationshipStatus = dic.GetValueString(KEY_RELATIONSHIP_STATUS);
        }

        public string DisplayName
        {
            get
            {
                // The priority here is the reverse of UserPublicProfile: pseudo first, then the
                // full name, then the email. Example: no pseudo and empty names give Email.
                if (!string.IsNullOrEmpty(Pseudo)) return Pseudo;
                var full = $"{FirstName} {LastName}".Trim();
                return string.IsNullOrEmpty(full) ? Email : full;
            }
        }
    }

    public class UserSearchResponse
    {
        public const string KEY_ITEMS = "items";
        public const string KEY_TOTAL = "total";

        public List<UserSearchResult> Items = new List<UserSearchResult>();
        public int Total;

        public UserSearchResponse(Dictionary<string, object> dic)
        {
            // A null dictionary leaves Items empty and Total at 0. Entries that are not
            // dictionaries are skipped, and Total is taken as sent rather than counted.
            if (dic == null) return;
            Total = dic.GetValueInt32(KEY_TOTAL);
            var items = dic.GetValueList(KEY_ITEMS);
            if (items == null) return;
            foreach (var item in items)
                if (item is Dictionary<string, object> d)
                    Items.Add(new UserSearchResult(d));
        }
    }
}
