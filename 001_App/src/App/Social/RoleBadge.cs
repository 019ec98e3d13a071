using System.Collections.Generic;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using UnityEngine;

namespace App.Social
{
    /// <summary>
    /// Badges d'identite sociale d'un membre : role du compte
    /// (Super admin/Admin, Enseignant, Staff), lien declare (Tuteur, Aidant,
    /// Referent) et categorie (<see cref="ContactCategory"/>, couleur + nom
    /// libre propres a l'utilisateur). La couleur de categorie est portee par
    /// le cache, pas ici.
    /// </summary>
    public static class RoleBadge
    {
        /// <summary>
        /// Dark ink used on light badge backgrounds by InkOn.
        /// </summary>
        public static readonly Color INK_DARK = new Color(0.031f, 0.071f, 0.102f); // #08121A

        // La categorie porte sa propre couleur directe, les autres badges
        // utilisent leur couleur de skin.
        public const UISkinDefinition.SkinColorDefinitions SKIN_RELATIONSHIP = UISkinDefinition.SkinColorDefinitions.RED;
        public const UISkinDefinition.SkinColorDefinitions SKIN_ACCOUNT_ROLE = UISkinDefinition.SkinColorDefinitions.GREEN;

        /// <summary>
        /// Color, when set, overrides the Skin colour; null means use the skin.
        /// </summary>
        public struct Badge
        {
            public string Label;
            public UISkinDefinition.SkinColorDefinitions Skin;
            public Color? Color;
        }

        public const string ROLE_SUPER_ADMIN = "super_admin";
        public const string ROLE_ADMIN       = "admin";
        public const string ROLE_TEACHER     = "teacher";
        public const string ROLE_STAFF       = "staff";
        public const string ROLE_STUDENT     = "student";

        /// <summary>Libelle de badge (cle <c>RoleBadge_*</c>) du role le plus
        /// eleve porte. Un enseignant staff garde "Enseignant" ; sans role
        /// reconnu, pas de badge (null).</summary>
        public static string LocKey(IEnumerable<string> roles)
        {
            if (roles == null) return null;
            bool admin = false, teacher = false, staff = false;
            foreach (var r in roles)
            {
                if (r == ROLE_SUPER_ADMIN || r == ROLE_ADMIN) admin = true;
                else if (r == ROLE_TEACHER) teacher = true;
                else if (r == ROLE_STAFF) staff = true;
            }
            if (admin) return "RoleBadge_Admin";
            if (teacher) return "RoleBadge_Enseignant";
            if (staff) return "RoleBadge_Staff";
            return null;
        }

        public static string Label(IEnumerable<string> roles)
        {
            var key = LocKey(roles);
            return string.IsNullOrEmpty(key) ? null : L.Get(key);
        }

        /// <summary>Cle <c>RoleBadge_*</c> d'un type de lien tuteur, aidant
        /// ou referent ; null pour les autres types.</summary>
        public static string TypeLocKey(string type)
        {
            if (type == Relationship.TYPE_TUTOR) return "RoleBadge_Tuteur";
            if (type == Relationship.TYPE_CAREGIVER) return "RoleBadge_Aidant";
            if (type == Relationship.TYPE_REFERENT) return "RoleBadge_Referent";
            return null;
        }

        /// <summary>Libelle localisé d'une categorie : cable sur le <see
        /// cref="ContactCategory.Kind"/> pour les categories natives, nom
        /// saisi par l'utilisateur sinon.</summary>
        public static string CategoryLabel(ContactCategory cat)
        {
            if (cat == null) return null;
            var key = ContactCategory.LocKeyForKind(cat.Kind);
            return string.IsNullOrEmpty(key) ? cat.Name : L.Get(key);
        }

        /// <summary>Badges d'un membre : categories (<c>show_badge</c>
        /// honore), badge "Urgences" pour un lien tuteur, aidant ou referent,
        /// puis badge de role du compte.</summary>
        public static List<Badge> Badges(string type, IEnumerable<string> roles, IEnumerable<int> categoryIds)
        {
            var list = new List<Badge>();

            if (categoryIds != null)
                foreach (var id in categoryIds)
                {
                    var cat = ContactCategoryCache.ById(id);
                    // Categories missing from the cache, hidden, or not assignable yield no badge;
                    // an empty label also skips.
                    if (cat == null || !cat.ShowBadge || !cat.IsAssignable) continue;
                    var label = CategoryLabel(cat);
                    if (string.IsNullOrEmpty(label)) continue;
                    list.Add(new Badge { Label = label, Skin = SKIN_RELATIONSHIP, Color = CategoryColor(cat) });
                }

            // Lien tuteur, aidant ou referent : badge « Urgences », avec la
            // couleur de la categorie native Emergency, sauf si celle-ci
            // masque son badge.
            if (!string.IsNullOrEmpty(TypeLocKey(type)))
            {
                var emergency = ContactCategoryCache.ByKind("emergency");
                // If no emergency category is cached the badge is still shown, with skin colour
                // only.
                if (emergency == null || emergency.ShowBadge)
                    list.Add(new Badge { Label = L.Get("MenuContacts_Tab_Urgences"), Skin = SKIN_RELATIONSHIP, Color = CategoryColor(emergency) });
            }

            var role = LocKey(roles);
            // The admin badge appears only when BadgeSettings allows it; other role badges always
            // appear.
            if (!string.IsNullOrEmpty(role) && (BadgeSettings.AdminShown || role != "RoleBadge_Admin"))
            {
                // Le badge ADMIN peut porter une couleur decidee par l'admin ;
                // sinon couleur de skin comme les autres badges de role.
                bool admin = role == "RoleBadge_Admin";
                list.Add(new Badge
                {
                    Label = L.Get(role),
                    Skin = SKIN_ACCOUNT_ROLE,
                    Color = admin && !string.IsNullOrEmpty(BadgeSettings.AdminColorHex)
                        ? BadgeSettings.AdminColor : (Color?)null,
                });
            }

            return list;
        }

        // Luminance relative WCAG 2.x du fond : on compare le contraste avec
        // l'encre bleu nuit et avec le blanc, et on garde celle qui lit le mieux.
        public static Color InkOn(Color background)
        {
            // Example: pure white has luminance 1, giving 21:1 against ink-level black versus 1:1
            // for white, so ink is chosen.
            var luminance = 0.2126f * ToLinear(background.r)
                          + 0.7152f * ToLinear(background.g)
                          + 0.0722f * ToLinear(background.b);
            // contraste avec le blanc
            var whiteOverInk = 1.05f / (luminance + 0.05f);
            // Compares contrast against near-black ink, approximated as luminance 0, with contrast
            // against white; ties go to ink.
            if ((luminance + 0.05f) / 0.05f >= whiteOverInk) return INK_DARK;
            return Color.white;
        }

        static float ToLinear(float channel)
        {
            // sRGB to linear conversion; 12/5 is the 2.4 exponent.
            return channel <= 0.03928f ? channel / 12.92f : Mathf.Pow((channel + 0.055f) / 1.055f, 12f / 5f);
        }

        static Color? CategoryColor(ContactCategory cat)
        {
            // No colour string means no override, so the badge falls back to its skin.
            if (cat == null || string.IsNullOrEmpty(cat.Color)) return null;
            return UtilsColor.FromHTML(cat.Color, Color.white);
        }
    }
}
