using System;
using ExternalTools.Common.Tools;
using UnityEngine;

namespace ExternalTools.LangManager
{
    /// <summary>
    /// The languages the app knows, looked up by SystemLanguage or by a code. The same Country
    /// instance is given for a language each time.
    /// </summary>
    public static class CountryCode
    {
        private static readonly Country[] s_countries =
        {
            new Country(SystemLanguage.English, "en", "en-US", "eng"),
            new Country(SystemLanguage.French, "fr", "fr-FR", "fra"),
            new Country(SystemLanguage.Russian, "ru", "ru-RU", "rus"),
            new Country(SystemLanguage.German, "de", "de-DE", "deu"),
            new Country(SystemLanguage.Spanish, "es", "es-ES", "spa"),
            new Country(SystemLanguage.Italian, "it", "it-IT", "ita"),
            new Country(SystemLanguage.Portuguese, "pt", "pt-PT", "por"),
            new Country(SystemLanguage.Dutch, "nl", "nl-NL", "nld"),
        };

        /// <summary>
        /// Null for a language outside the list.
        /// </summary>
        public static Country GetCountry(SystemLanguage eLang)
        {
            return Array.Find(s_countries, c => c.m_eLang == eLang);
        }

        /// <summary>
        /// Matches, in any case, a two- or three-letter code, a culture ("fr-FR") or a language
        /// name ("French"); null when none does.
        /// </summary>
        public static Country GetCountry(string sCode)
        {
            sCode = sCode?.Trim();
            return Array.Find(s_countries, c => string.Equals(sCode, c.m_sLanguageISO6391, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sCode, c.m_sLanguageCulture, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sCode, c.m_sThreeLetterISOLanguageName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sCode, c.m_eLang.ToString(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
