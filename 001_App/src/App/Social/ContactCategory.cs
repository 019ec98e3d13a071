/*
 * Parses one contact category, a tab or shelf, from a dictionary and classifies it by its kind
 * string. The classes are system or custom, the all tab, the emergency tab, the default shelves,
 * and whether a contact can be assigned to it. DisplayName localises the kinds that LocKeyForKind
 * knows and shows the raw name for the rest. It shares the ISocialCategory shape with
 * GroupCategory, and its properties are set only in the constructor.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class ContactCategory : ISocialCategory
    {
        public const string KEY_ID = "id";

        public const string KEY_NAME = "name";

        public const string KEY_KIND = "kind";

        public const string KEY_ORDER = "order";

        public const string KEY_COUNT = "count";

        public const string KEY_SYSTEM = "system";

        public const string KEY_COLOR = "color";

        public const string KEY_SHOW_BADGE = "show_badge";

        public const string KIND_ALL = "all";

        public const string KIND_PENDING = "pending";

        public const string KIND_EMERGENCY = "emergency";

        public const string KIND_ROLE_REFERENT = "role:referent";

        public const string KIND_DEFAULT = "default";

        public const string KIND_DEFAULT_FRIENDS = "default:friends";

        public const string KIND_DEFAULT_TEACHERS = "default:teachers";

        public const string KIND_DEFAULT_REFERENTS = "default:referents";

        public const string KIND_CUSTOM = "custom";

        /// <summary>
        /// Taken from the payload's system flag, or derived from the kind when that flag is absent;
        /// see the constructor.
        /// </summary>
        private bool _system;

        public int Id
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public string Kind
        {
            get;
            private set;
        }

        public int Order
        {
            get;
            private set;
        }

        public int Count
        {
            get;
            private set;
        }

        public string Color
        {
            get;
            private set;
        }

        public bool ShowBadge
        {
            get;
            private set;
        }

        //--------------------------------------------------------------------------------------------------------------------
        public ContactCategory(Dictionary<string, object> dic)
        {
            // A null dictionary leaves every flag false and every string null. Kind is then null,
            // so IsAll, IsDefaultShelf and IsAssignable are false, IsSystem is false and
            // DisplayName returns null.
            if (dic == null)
            {
                return;
            }

            Id = DicTools.GetValueInt32(dic, KEY_ID);
            Name = DicTools.GetValueString(dic, KEY_NAME);
            Kind = DicTools.GetValueString(dic, KEY_KIND);
            Order = DicTools.GetValueInt32(dic, KEY_ORDER);
            Count = DicTools.GetValueInt32(dic, KEY_COUNT);
            Color = DicTools.GetValueString(dic, KEY_COLOR);
            // Passes true as the fallback, so a payload without the flag shows the badge.
            ShowBadge = DicTools.GetValueBool(dic, KEY_SHOW_BADGE, true);
            // Kind must be read before this line because it feeds the fallback. With no "system"
            // key, any kind except "custom" counts as system: "emergency" gives true and "custom"
            // gives false. Moved above the Kind assignment, the fallback would compare a null Kind
            // and give true for every category.
            _system = DicTools.GetValueBool(dic, KEY_SYSTEM, Kind != KIND_CUSTOM);
        }

        //--------------------------------------------------------------------------------------------------------------------
        // Traduit les onglets système (locKey) ; les catégories perso gardent leur nom brut.
        public string DisplayName
        {
            get
            {
                // Custom kinds and the plain "default" kind have no key here, so they show Name.
                // For example, "default:friends" shows the localised friends label, while
                // "default" shows its stored name.
                string locKey = LocKeyForKind(Kind);
                return !string.IsNullOrEmpty(locKey) ? ExternalTools.LangManager.L.Get(locKey) : Name;
            }
        }

        public bool IsSystem => _system;

        public bool IsAll => Kind == KIND_ALL;

        public bool IsEmergency => Kind == KIND_EMERGENCY;

        // Catégories présentes par défaut dans chaque onglet
        // (default, default:friends, default:teachers, default:referents).
        public bool IsDefaultShelf => Kind == KIND_DEFAULT || (Kind != null && Kind.StartsWith("default:"));

        // Peut recevoir un contact : catégorie perso ou par défaut.
        public bool IsAssignable => IsDefaultShelf || Kind == KIND_CUSTOM;

        /// <summary>
        /// "role:referent" and "default:referents" both map to the same referents label, so a role
        /// tab and a default shelf read the same. Custom, plain default and unknown kinds return
        /// null, which DisplayName reads as "use the raw name".
        /// </summary>
        public static string LocKeyForKind(string kind)
        {
            switch (kind)
            {
                case KIND_ALL: return "MenuContacts_Tab_Tous";
                case KIND_PENDING: return "MenuContacts_Tab_Pending";
                case KIND_EMERGENCY: return "MenuContacts_Tab_Urgences";
                case KIND_ROLE_REFERENT: return "MenuContacts_Tab_Referents";
                case KIND_DEFAULT_FRIENDS: return "MenuContacts_Tab_Amis";
                case KIND_DEFAULT_TEACHERS: return "MenuContacts_Tab_Enseignants";
                case KIND_DEFAULT_REFERENTS: return "MenuContacts_Tab_Referents";
                default: return null;
            }
        }
    }
}
