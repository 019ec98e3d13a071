/*
 * Parses one group category from a dictionary. It has the same fields as ContactCategory for
 * ISocialCategory, but no localisation and no stored system flag. DisplayName is always the raw
 * name, and IsSystem depends on the kind alone.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

namespace App.Social
{
    public class GroupCategory : ISocialCategory
    {
        public const string KEY_ID = "id";

        public const string KEY_NAME = "name";

        public const string KEY_KIND = "kind";

        public const string KEY_ORDER = "order";

        public const string KEY_COUNT = "count";

        public const string KEY_COLOR = "color";

        public const string KEY_SHOW_BADGE = "show_badge";

        public const string KIND_ALL = "all";

        public const string KIND_CUSTOM = "custom";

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
        public GroupCategory(Dictionary<string, object> dic)
        {
            // With a null dictionary Kind stays null, so IsSystem is true and IsAll is false.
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
        }

        //--------------------------------------------------------------------------------------------------------------------
        public string DisplayName => Name;

        /// <summary>
        /// Any kind other than "custom", including null or unknown kinds, counts as system. Unlike
        /// in ContactCategory, the payload cannot override this.
        /// </summary>
        public bool IsSystem => Kind != KIND_CUSTOM;

        public bool IsAll => Kind == KIND_ALL;
    }
}
