using UnityEngine;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;

namespace App
{
    // Liens Text Localisation.
    // Textes traduits via la clé.
    // Fallback en attendant que les trads serveur soient en place.
    public static class LocText
    {
        /// <summary>
        /// Returns the translation for key, or fallback when the lookup is null, empty, or still a
        /// "[[...]]" placeholder. For example, "[[home.title]]" yields the fallback.
        /// </summary>
        public static string GetOr(string key, string fallback)
        {
            var v = L.Get(key);
            return string.IsNullOrEmpty(v) || v.StartsWith("[[") && v.EndsWith("]]") ? fallback : v;
        }

        public static void Apply(TMP_Text text, string key, string fallback)
        {
            if (text == null)
                return;
            var loc         = text.GetComponent<TextLocalisation>();
            // The key counts as ready only when a real translation exists. A null fallback makes
            // GetOr return null otherwise.
            bool keyIsReady = GetOr(key, null) != null;
            // A localisation component gets the key only when it is ready. Otherwise its id is
            // cleared so it cannot overwrite the fallback text.
            if (loc != null)
                loc.SetId(keyIsReady ? key : null);
            if (loc == null || !keyIsReady)
                text.text = GetOr(key, fallback); // pas localisable / pas le bon langage maintenant
        }
    }
}
