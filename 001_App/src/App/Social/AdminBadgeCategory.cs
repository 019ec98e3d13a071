using App.WebServices;
using ExternalTools.Common.Tools;
using UnityEngine;

namespace App.Social {
    /// <summary>
    /// Virtual "Administrator" category. Purely local: its two settings (color &amp; display)
    /// live in <see cref="BadgeSettings"/>; the ID is the fixed sentinel 0.
    /// </summary>
    public class AdminBadgeCategory : ISocialCategory {
        public const string KIND = "local:admin";

        /// <summary>
        /// Count is 0 and IsSystem is true, since the category has no server members.
        /// </summary>
        public int    Id          => 0;
        public string Name        => ExternalTools.LangManager.L.Get("RoleBadge_Admin");
        public string DisplayName => Name;
        public string Kind        => KIND;

        public int  Count     => 0;
        public bool IsSystem  => true;
        public bool IsAll     => false;

        public string Color    => BadgeSettings.AdminColorHex;
        public bool   ShowBadge => BadgeSettings.AdminShown;

        /// <summary>Persist the two settings.</summary>
        public void Save(string colorHex, bool showBadge) {
            BadgeSettings.AdminColorHex = colorHex;
            BadgeSettings.AdminShown    = showBadge;
        }

        /// <summary>
        /// Holds no fields of its own, so the shared instance always reflects the current
        /// BadgeSettings.
        /// </summary>
        public static readonly AdminBadgeCategory Instance = new AdminBadgeCategory();
    }
}
