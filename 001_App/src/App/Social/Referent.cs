/*
 * Parses one referent (string id, internal or external kind, name, channel, reachability and
 * referent type) and maps its type and kind to localisation keys for display.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class Referent
    {
        public const string KEY_ID = "id";

        public const string KEY_KIND = "kind";

        public const string KEY_NAME = "name";

        public const string KEY_CHANNEL = "channel";

        public const string KEY_REACHABLE = "reachable";

        public const string KEY_REFERENT_TYPE = "referent_type";

        public const string KIND_INTERNAL = "internal";

        public const string KIND_EXTERNAL = "external";

        public const string REFERENT_TYPE_OTHER = "other";
        
        public const string REFERENT_TYPE_TUTOR = "tutor";
        
        public const string REFERENT_TYPE_CAREGIVER = "caregiver";

        /// <summary>
        /// Kept as a string, unlike the numeric ids of the other social models here.
        /// </summary>
        public string Id;

        public string Kind;

        public string Name;

        public string Channel;

        public bool Reachable;

        public string ReferentType;

        //--------------------------------------------------------------------------------------------------------------------
        public Referent(Dictionary<string, object> dic)
        {
            // A null dictionary leaves Reachable false, because the true fallback below is never
            // reached, and leaves Kind null, so the referent counts as internal.
            if (dic == null)
            {
                return;
            }

            Id = DicTools.GetValueString(dic, KEY_ID);
            Kind = DicTools.GetValueString(dic, KEY_KIND);
            Name = DicTools.GetValueString(dic, KEY_NAME);
            Channel = DicTools.GetValueString(dic, KEY_CHANNEL);
            // Passes true as the fallback, so a payload that omits the flag treats the referent as
            // reachable.
            Reachable = DicTools.GetValueBool(dic, KEY_REACHABLE, true);
            ReferentType = DicTools.GetValueString(dic, KEY_REFERENT_TYPE);
        }

        //--------------------------------------------------------------------------------------------------------------------
        public bool IsExternal => Kind == KIND_EXTERNAL;

        // Clé de localisation du label de type/rôle (null si type inconnu → brut)
        public string TypeLocKey()
        {
            // REFERENT_TYPE_OTHER has no case and falls to default, so only tutor and caregiver
            // get a key.
            switch (ReferentType)
            {
                case REFERENT_TYPE_TUTOR: return "MenuContacts_Type_Tuteur";
                case REFERENT_TYPE_CAREGIVER: return "MenuContacts_Type_Aidant";
                default: return null;
            }
        }

        // Application (interne) ou SMS (externe)
        public string ChannelLocKey()
        {
            // Only the kind "external" selects the SMS label; "internal", null or any other kind
            // gives the app channel.
            return IsExternal ? "MenuContacts_Channel_Sms" : "MenuContacts_Channel_App";
        }
    }
}
