/*
 * Stores on the device, through PlayerPrefs, whether the Admin badge is shown and its custom
 * colour, and derives the colour actually used from them.
 */
using UnityEngine;

namespace App.Social
{
    public static class BadgeSettings
    {
        public static readonly Color ADMIN_DEFAULT_COLOR = new Color(0.36f, 0.45f, 0.85f);

        private const string PREF_ADMIN_SHOW = "badge.admin.show";

        private const string PREF_ADMIN_COLOR = "badge.admin.color";

        public static bool AdminShown
        {
            // Defaults to shown when nothing has been saved, and any stored non-zero value counts
            // as shown.
            get => PlayerPrefs.GetInt(PREF_ADMIN_SHOW, 1) != 0;

            set
            {
                PlayerPrefs.SetInt(PREF_ADMIN_SHOW, value ? 1 : 0);
                // Saving on every set writes the choice out at once instead of waiting for
                // PlayerPrefs to flush later.
                PlayerPrefs.Save();
            }
        }

        public static string AdminColorHex
        {
            get => PlayerPrefs.GetString(PREF_ADMIN_COLOR, "");

            set
            {
                // Null is stored as an empty string, which is the same value the getter returns
                // when nothing was ever saved.
                PlayerPrefs.SetString(PREF_ADMIN_COLOR, value ?? "");
                PlayerPrefs.Save();
            }
        }

        // Couleur effective de la pastille Admin (personnalisée sinon défaut).
        public static Color AdminColor => UtilsColor.FromHTML(AdminColorHex, ADMIN_DEFAULT_COLOR);
    }
}
