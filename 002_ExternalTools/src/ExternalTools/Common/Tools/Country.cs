using UnityEngine;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// A language the app can show, with its codes. CountryCode holds one instance per language,
    /// so two Country values compare by reference.
    /// </summary>
    public class Country
    {
        public readonly SystemLanguage m_eLang;
        /// <summary>Two-letter code, e.g. "fr"; texts are stored under it.</summary>
        public readonly string m_sLanguageISO6391;
        /// <summary>Culture name, e.g. "fr-FR".</summary>
        public readonly string m_sLanguageCulture;
        /// <summary>Three-letter code, e.g. "fra".</summary>
        public readonly string m_sThreeLetterISOLanguageName;

        public Country(SystemLanguage eLang, string sLanguageISO6391, string sLanguageCulture, string sThreeLetterISOLanguageName)
        {
            m_eLang = eLang;
            m_sLanguageISO6391 = sLanguageISO6391;
            m_sLanguageCulture = sLanguageCulture;
            m_sThreeLetterISOLanguageName = sThreeLetterISOLanguageName;
        }
    }
}
