/*
 * Maps icon sprite names to localization keys for screen-reader labels, and keys to French
 * fallback text. GetKey resolves fixed icons through s_Keys. For arrow sprites, it instead checks
 * the arrow's on-screen direction and whether the nearest button's name contains a given word.
 * GetFallback looks the key up in one table built at startup. That table joins a hand-written list
 * of keys not tied to sprites with the fallback text of every s_Keys entry. Callers are expected
 * to pass the key from GetKey to GetFallback when they need default text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.Samples.ScreenReader
{
    public static class AccessibilityIconLabels
    {
        /// <summary>
        /// Sprite name to (localization key, fallback text); names are matched exactly and
        /// case-sensitively, including the space in "Voice Off".
        /// </summary>
        private static readonly Dictionary<string, (string key, string fallback)> s_Keys = new()
        {
            ["Add"]                 = ("Accessibility_Icon_Add", "Ajouter"),
            ["AddImageFromGallery"] = ("Accessibility_Icon_AddImageFromGallery", "Ajouter une image depuis la galerie"),
            ["AddImageFromPhoto"]   = ("Accessibility_Icon_AddImageFromPhoto", "Prendre une photo"),
            ["Apps"]                = ("Accessibility_Icon_Apps", "Widgets"),
            ["Calendar"]            = ("Accessibility_Icon_Calendar", "Agenda"),
            ["Close"]               = ("Accessibility_Icon_Close", "Fermer"),
            ["Copy"]                = ("Accessibility_Icon_Copy", "Copier"),
            ["Delete"]              = ("Accessibility_Icon_Delete", "Supprimer"),
            ["Docs"]                = ("Accessibility_Icon_Docs", "Documents"),
            ["Done"]                = ("Accessibility_Icon_Done", "Terminé"),
            ["Draggable"]           = ("Accessibility_Icon_Move", "Déplacer"),
            ["Edit"]                = ("Accessibility_Icon_Edit", "Modifier"),
            ["Feedback"]            = ("Accessibility_Icon_Feedback", "Donner un avis"),
            ["FilePDF"]             = ("Accessibility_Icon_FilePDF", "Document PDF"),
            ["Gallery"]             = ("Accessibility_Icon_Gallery", "Galerie"),
            ["Heart"]               = ("Accessibility_Icon_FavoriteAdd", "Ajouter aux favoris"),
            ["HeartFull"]           = ("Accessibility_Icon_FavoriteRemove", "Retirer des favoris"),
            ["Help"]                = ("Accessibility_Icon_Help", "Aide"),
            ["Home"]                = ("Accessibility_Icon_Home", "Accueil"),
            ["Infos"]               = ("Accessibility_Icon_Infos", "Informations"),
            ["Logo_Apple"]          = ("Accessibility_Icon_Apple", "Se connecter avec Apple"),
            ["Logo_Google"]         = ("Accessibility_Icon_Google", "Se connecter avec Google"),
            ["Message"]             = ("Accessibility_Icon_Message", "Message"),
            ["Mic"]                 = ("Accessibility_Icon_Mic", "Micro"),
            ["Notification"]        = ("Accessibility_Icon_Notification", "Notifications"),
            ["NotificationOff"]     = ("Accessibility_Icon_NotificationOff", "Notifications désactivées"),
            ["Parameters"]          = ("Accessibility_Icon_Parameters", "Paramètres"),
            ["Paste"]               = ("Accessibility_Icon_Paste", "Coller"),
            ["Pause"]               = ("Accessibility_Icon_Pause", "Pause"),
            ["Photo"]               = ("Accessibility_Icon_Photo", "Photo"),
            ["Play"]                = ("Accessibility_Icon_Play", "Lire"),
            ["Record"]              = ("Accessibility_Icon_Record", "Enregistrer"),
            ["RotateLeft"]          = ("Accessibility_Icon_RotateLeft", "Pivoter à gauche"),
            ["RotateRight"]         = ("Accessibility_Icon_RotateRight", "Pivoter à droite"),
            ["Search"]              = ("Accessibility_Icon_Search", "Rechercher"),
            ["Social"]              = ("Accessibility_Icon_Social", "Social"),
            ["SoundOff"]            = ("Accessibility_Icon_SoundOff", "Son coupé"),
            ["SoundOn"]             = ("Accessibility_Icon_SoundOn", "Son activé"),
            ["TextToSpeech"]        = ("Accessibility_Icon_TextToSpeech", "Lire à voix haute"),
            ["ThumbDown"]           = ("Accessibility_Icon_ThumbDown", "Je n'aime pas"),
            ["ThumbUp"]             = ("Accessibility_Icon_ThumbUp", "J'aime"),
            ["VisibleOff"]          = ("Accessibility_Icon_VisibleOff", "Afficher le mot de passe"),
            ["VisibleOn"]           = ("Accessibility_Icon_VisibleOn", "Masquer le mot de passe"),
            ["Voice Off"]           = ("Accessibility_Icon_VoiceOff", "Voix désactivée"),
            ["Voice On"]            = ("Accessibility_Icon_VoiceOn", "Voix activée"),
            ["flag_en"]             = ("Accessibility_Icon_LangEn", "Anglais"),
            ["flag_fr"]             = ("Accessibility_Icon_LangFr", "Français"),
        };

        /// <summary>
        /// The direction each arrow sprite points in its unrotated, unflipped state.
        /// </summary>
        private static readonly Dictionary<string, Vector3> s_Arrows = new()
        {
            ["Arrow"]         = Vector3.right,
            ["DropdownArrow"] = Vector3.down,
        };

        /// <summary>
        /// Static field initializers run in textual order, so s_Keys is already filled when
        /// BuildFallbacks reads it; declaring this field above s_Keys would make BuildFallbacks
        /// read null.
        /// </summary>
        private static readonly Dictionary<string, string> s_Fallbacks = BuildFallbacks();

        public static string GetKey(Transform image, string spriteName)
        {
            // Empty or null names have no label and return null.
            if (string.IsNullOrEmpty(spriteName))
                return null;

            if (s_Arrows.TryGetValue(spriteName, out var arrow))
            {
                // TransformVector applies the rotation and scale of the image and all its parents.
                // Example: an "Arrow" turned 180° yields about (-1, 0) and reads as Back or
                // Previous.
                var direction = image.TransformVector(arrow);
                // Equal components, as at 45°, count as horizontal.
                if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
                {
                    if (direction.x >= 0)
                        return IsInButtonNamed(image, "Send") ? "Accessibility_Icon_Send" : "Accessibility_Icon_Next";
                    return IsInButtonNamed(image, "Back") ? "Accessibility_Icon_Back" : "Accessibility_Icon_Previous";
                }
                // Example: an unflipped "DropdownArrow" gives y = -1 and reads as Expand; flipped
                // vertically it reads as Collapse.
                return direction.y < 0 ? "Accessibility_Icon_Expand" : "Accessibility_Icon_Collapse";
            }

            // Sprites that are neither arrows nor listed return null.
            return s_Keys.TryGetValue(spriteName, out var entry) ? entry.key : null;
        }

        public static string GetFallback(string key)
        {
            // A null key returns null rather than reaching the dictionary lookup.
            return key != null && s_Fallbacks.TryGetValue(key, out var fallback) ? fallback : null;
        }

        private static Dictionary<string, string> BuildFallbacks()
        {
            // Keys that are not tied to a sprite name, including the arrow results from GetKey.
            // Their %NAME% placeholders are kept verbatim, and nothing in this class fills them
            // in.
            var fallbacks = new Dictionary<string, string>
            {
                ["Accessibility_Icon_Back"]            = "Retour",
                ["Accessibility_Icon_Next"]            = "Suivant",
                ["Accessibility_Icon_Previous"]        = "Précédent",
                ["Accessibility_Icon_Send"]            = "Envoyer",
                ["Accessibility_Icon_Expand"]          = "Déplier",
                ["Accessibility_Icon_Collapse"]        = "Replier",
                ["Accessibility_ClosePopup"]           = "Fermer la fenêtre",
                ["Accessibility_Field_Time"]           = "Heure",
                ["Accessibility_TimerDial"]            = "Durée du minuteur",
                ["Accessibility_EventRange"]           = "%DAY%, de %START% à %END%",
                ["Accessibility_EventAllDay"]          = "%DAY%, toute la journée",
                ["Accessibility_WeekRange"]            = "du %START% au %END%",
                ["Accessibility_Page"]                 = "Page %INDEX% sur %COUNT%",
                ["Accessibility_EnergyCurve"]          = "Courbe d\'énergie.",
                ["Accessibility_EnergyCurveNow"]       = "Maintenant : %NOW%.",
                ["Accessibility_EnergyCurveFlat"]      = "Stable à %VALUE%.",
                ["Accessibility_EnergyCurveLow"]       = "Point le plus bas : %MIN% à %TIME%.",
                ["Accessibility_Reorder"]              = "Réorganiser les listes",
                ["Accessibility_ReorderRow"]           = "Déplacer %NAME%",
                ["Accessibility_ReorderPosition"]      = "position %INDEX% sur %COUNT%",
                ["Accessibility_ReorderModeOn"]        = "Mode réorganisation. Sur une poignée, glisse vers le haut ou le bas pour déplacer, puis Terminé pour enregistrer.",
                ["Accessibility_TimerDuration"]        = "Durée en chiffres",
            };
            // The indexer is used rather than Add, so a key listed both here and in s_Keys takes
            // the s_Keys text instead of throwing.
            foreach (var entry in s_Keys.Values)
                fallbacks[entry.key] = entry.fallback;
            return fallbacks;
        }

        private static bool IsInButtonNamed(Transform image, string part)
        {
            // Walks from the image itself upward, so the image's own name also counts.
            for (var t = image; t != null; t = t.parent)
            {
                // Contains is ordinal and case-sensitive, so "send" does not match "Send".
                if (t.name.Contains(part)) return true;
                // The search stops at the first Selectable after its own name is checked. Only
                // that control and the objects between it and the image are looked at, never
                // anything above it.
                if (t.GetComponent<Selectable>() != null) return false;
            }
            return false;
        }
    }
}
