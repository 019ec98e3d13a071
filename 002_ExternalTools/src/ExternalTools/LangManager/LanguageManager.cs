/*
 * Localises text from semicolon-separated CSV resources and keeps only the current language's
 * texts in memory. The constructor reads Texts/Langs to fix the language list and gives each
 * language a set of registered resource paths. AddTextFile fills those sets and loads a file at
 * once when it belongs to the current language. Switching language clears the table, reloads every
 * file of the new language and notifies ILanguageChanged listeners. GetString and GetTime read the
 * loaded table.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ExternalTools.Common.Tools;

namespace ExternalTools.LangManager
{
    public class LanguageManager : Singleton<LanguageManager>
    {
        public interface ILanguageChanged
        {
            void OnLanguageChanged();
        }

        public enum TimeUnitTextId
        {
            Days,
            Day,

            Hours,
            Hour,

            Minutes,
            Minute,

            Seconds,
            Second
        }
        /// <summary>
        /// Eight, the number of TimeUnitTextId values; GetTime indexes its key array by these
        /// values in declaration order.
        /// </summary>
        public static readonly int timeUnitTextIdCount = System.Enum.GetValues(typeof(TimeUnitTextId)).Length;

        #region members

        /// <summary>
        /// Starts at 0, so the first language is current before any SetLanguage call, and files
        /// added for it load immediately.
        /// </summary>
        private int m_nLanguageIndex = 0;
        private readonly Country[] m_availableLanguages = new Country[0];
        /// <summary>
        /// Parallel to m_availableLanguages: entry i holds the resource paths registered for
        /// language i.
        /// </summary>
        private readonly HashSet<string>[] m_sTextFilesPerLanguage = new HashSet<string>[] { };
        /// <summary>
        /// Holds only the current language's key/text pairs; LoadCurrentLanguage rebuilds it.
        /// </summary>
        private readonly Dictionary<string, string> m_localizedTexts = null;

        #endregion

        #region properties

        public int nCurrentLanguageIndex
        {
            get { return m_nLanguageIndex;}
        }

        public Country currentLanguage
        {
            get { return m_availableLanguages[m_nLanguageIndex]; }
        }

        public Country this[int nLanguageIndex]
        {
            get { return m_availableLanguages[nLanguageIndex]; }
        }

        public int nLanguageCount {
            get { return m_availableLanguages.Length; }
        }

        #endregion

        #region manager layer

        public LanguageManager() : base()
        {
            // take all available languages
            TextAsset LanguagesTextAsset = Resources.Load<TextAsset>("Texts/Langs");
            if (LanguagesTextAsset == null){
                Debug.LogError("Language Manager : the file 'Langs' has not been found in any 'Resources/Texts/' folder !");
            }
            else {
                // add each line, but only if it is able to find a corresponding language in the CountryCode list
                string[] availableLanguagesStrings = LanguagesTextAsset.text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                List<Country> listAvailableLanguages = new List<Country>();
                for (int i = 0; i < availableLanguagesStrings.Length; ++i)
                {
                    Country language = CountryCode.GetCountry(availableLanguagesStrings[i]);
                    if (language != null)
                    {
                        listAvailableLanguages.Add(language);
                    }
                }
                // convert our sorted list to an array
                m_availableLanguages = listAvailableLanguages.ToArray();

                // create our Hashset array
                m_sTextFilesPerLanguage = new HashSet<string>[m_availableLanguages.Length];
                for (int i = 0; i < m_sTextFilesPerLanguage.Length; ++i)
                {
                    m_sTextFilesPerLanguage[i] = new HashSet<string>();
                }
            }

            // we will only store our current language's texts
            m_localizedTexts = new Dictionary<string, string>();
        }

        /// <summary>
        /// Adds a file containing CSV texts to the things to localize for the given language.
        /// </summary>
        public void AddTextFile(string sLanguageCode, string sFileResourcePath)
        {
            // Languages are matched on m_sLanguageCulture here, not on the code L uses. Re-adding
            // a path leaves the set unchanged, but a file for the current language is still parsed
            // again, and its keys then log duplicate errors.
            int nLanguageIndex = System.Array.FindIndex(m_availableLanguages, (item) => item.m_sLanguageCulture == sLanguageCode);
            if( nLanguageIndex >= 0 && nLanguageIndex < m_availableLanguages.Length )
            {
                m_sTextFilesPerLanguage[nLanguageIndex].Add(sFileResourcePath);
                if(nLanguageIndex == m_nLanguageIndex)
                {
                    List<string> sCsvContents = new List<string>();
                    FillCsvContents(ref sCsvContents, sFileResourcePath);
                    // store the texts we got in the localization container
                    for (int i = 0; i < sCsvContents.Count; ++i)
                    {
                        FillDictionaryWithCsvContent(sCsvContents[i]);
                    }

                }
            }
            else
            {
                Debug.LogErrorFormat("Language Manager : language code '{0}' is not an available language code.\nThis error happened while registering file at path '{1}'.",sLanguageCode,sFileResourcePath);
            }
        }

        /// <summary>
        /// Set the language in use to the default one given by the system.
        /// </summary>
        public void SetDefaultLanguage()
        {
            int nFoundLanguageIndex = -1;
            int nFallbackOnEnglishIndex = -1;
            // Stops at the first entry matching the system language, and only the first English
            // entry is kept as fallback. With no match and no English, index 0 is used, which
            // changes nothing if it is already current.
            for(int i = 0; i < m_availableLanguages.Length && nFoundLanguageIndex < 0; ++i)
            {
                if(m_availableLanguages[i].m_eLang == Application.systemLanguage )
                {
                    nFoundLanguageIndex = i;
                }
                else if(m_availableLanguages[i].m_eLang == SystemLanguage.English && nFallbackOnEnglishIndex < 0)
                {
                    nFallbackOnEnglishIndex = i;
                }
            }
            // fallback on the first language if we didn't find english either
            if(nFoundLanguageIndex >= 0)
            {
                SetLanguage(nFoundLanguageIndex);
            }else if(nFallbackOnEnglishIndex >= 0)
            {
                SetLanguage(nFallbackOnEnglishIndex);
            }
            else 
            {
                SetLanguage(0);
            }
        }

        public void SetLanguage(string sLanguageCode)
        {
            int nLanguageIndex = System.Array.FindIndex(m_availableLanguages, (item) => item.m_sLanguageCulture == sLanguageCode);
            // A code not found gives -1, which SetLanguage(int) turns into the
            // default-language fallback.
            SetLanguage(nLanguageIndex);
        }

        public void SetLanguage(SystemLanguage systemLanguage)
        {
            int nLanguageIndex = System.Array.FindIndex(m_availableLanguages, (item) => item.m_eLang == systemLanguage);
            SetLanguage(nLanguageIndex);
        }

        public void SetLanguage(int nLanguageIndex)
        {
            // Only -1 means not found; any other value is used as given.
            if(nLanguageIndex == -1)
            {
                // the language index wasn't found, fallback to default language
                SetDefaultLanguage();
            }
            else
            {
                SetAndLoadLanguage(nLanguageIndex);
            }
        }

        public void SetLanguageToNextAvailable()
        {
            // Wraps around: with 3 languages, index 2 goes to 0. There must be at least one
            // language, since the modulo divides by the count.
            int nNextLanguageIndex = (m_nLanguageIndex + 1) % m_availableLanguages.Length;
            SetAndLoadLanguage(nNextLanguageIndex);
        }

        public void SetLanguageToPreviousAvailable()
        {
            // Adding the count before subtracting keeps the value non-negative: with 3 languages,
            // index 0 gives (0+3-1)%3 = 2.
            int nPreviousLanguageIndex = (m_nLanguageIndex + m_availableLanguages.Length - 1) % m_availableLanguages.Length;
            SetAndLoadLanguage(nPreviousLanguageIndex);
        }

        /// <summary>
        /// Indicates if the given key exists.
        /// </summary>
        public bool HasStringKey(string sKey)
        {
            return m_localizedTexts.ContainsKey(sKey);
        }

        /// <summary>
        /// Get localized text using given key.
        /// </summary>
        public string GetString(string sKey)
        {
            // A missing key logs a warning and returns an empty string.
            string sText;
            if( m_localizedTexts.TryGetValue(sKey,out sText) )
            {
                return sText;
            }
            Debug.LogWarningFormat("Language manager : key '{0}' not found for language '{1}'.",sKey, m_availableLanguages[m_nLanguageIndex].m_sLanguageCulture);
            return string.Empty;
        }

        /// <summary>
        /// Shows at most two units: the largest non-zero unit and, only if non-zero, the unit below
        /// it. With days 2, hours 0 and minutes 30, only the days part appears. A count above 1
        /// picks the plural key, and 0 or 1 picks the singular key. sTimeUnitKeys holds resource
        /// keys, not texts, indexed by TimeUnitTextId.
        /// </summary>
        public string GetTime(uint nTimeInSeconds, string[] sTimeUnitKeys, string sSeparator = " ", string sNumbersFont=null)
        {
            GlobalTools.ConvertTime(nTimeInSeconds, out uint days, out uint hours, out uint minutes, out uint seconds);

            string sNumbersTagBegin;
            string sNumbersTagEnd;
            if (string.IsNullOrEmpty(sNumbersFont))
            {
                sNumbersTagBegin = "";
                sNumbersTagEnd = "";
            }
            else
            {
                // Only the numbers are wrapped in this font tag, so the unit texts keep the
                // surrounding font.
                sNumbersTagBegin = string.Format("<font=\"{0}\">",sNumbersFont);
                sNumbersTagEnd = "</font>";
            }


            string sDayUnit;
            string sHourUnit;

            string sMinuteUnit;
            string sSecondUnit;
            if( days > 0)
            {
                sDayUnit = GetString(sTimeUnitKeys[days > 1 ? (int)TimeUnitTextId.Days : (int)TimeUnitTextId.Day]);
                if(hours > 0)
                {
                    sHourUnit = GetString(sTimeUnitKeys[hours > 1 ? (int)TimeUnitTextId.Hours : (int)TimeUnitTextId.Hour]);
                    // {5} and {6} wrap each number, {0} sits between number and unit, and a plain
                    // space joins the two parts. Days 1 and hours 3 with the default separator
                    // give "1 " + Day text + " 3 " + Hours text.
                    return string.Format("{5}{1:D}{6}{0}{2} {5}{3:D}{6}{0}{4}", sSeparator, days, sDayUnit, hours, sHourUnit, sNumbersTagBegin, sNumbersTagEnd);
                }
                else
                {
                   return string.Format("{3}{1:D}{4}{0}{2}", sSeparator, days, sDayUnit, sNumbersTagBegin, sNumbersTagEnd);
                }
            }
            else if( hours > 0)
            {
                sHourUnit = GetString(sTimeUnitKeys[hours > 1 ? (int)TimeUnitTextId.Hours : (int)TimeUnitTextId.Hour]);
                if (minutes > 0)
                {
                    sMinuteUnit = GetString(sTimeUnitKeys[minutes > 1 ? (int)TimeUnitTextId.Minutes : (int)TimeUnitTextId.Minute]);
                    return string.Format("{5}{1:D}{6}{0}{2} {5}{3:D}{6}{0}{4}", sSeparator, hours, sHourUnit, minutes, sMinuteUnit, sNumbersTagBegin, sNumbersTagEnd);
                }
                else
                {
                    return string.Format("{3}{1:D}{4}{0}{2}", sSeparator, hours, sHourUnit, sNumbersTagBegin, sNumbersTagEnd);
                }
            }
            else if ( minutes > 0)
            {
                sMinuteUnit = GetString(sTimeUnitKeys[minutes > 1 ? (int)TimeUnitTextId.Minutes : (int)TimeUnitTextId.Minute]);
                if (seconds > 0)
                {
                    sSecondUnit = GetString(sTimeUnitKeys[seconds > 1 ? (int)TimeUnitTextId.Seconds : (int)TimeUnitTextId.Second]);
                    return string.Format("{5}{1:D}{6}{0}{2} {5}{3:D}{6}{0}{4}", sSeparator, minutes, sMinuteUnit, seconds, sSecondUnit, sNumbersTagBegin, sNumbersTagEnd);
                }
                else
                {
                    return string.Format("{3}{1:D}{4}{0}{2}", sSeparator, minutes, sMinuteUnit, sNumbersTagBegin, sNumbersTagEnd);
                }
            }
            else
            {
                // Also reached for zero seconds, which uses the singular key.
                sSecondUnit = GetString(sTimeUnitKeys[seconds > 1 ? (int)TimeUnitTextId.Seconds : (int)TimeUnitTextId.Second]);
                return string.Format("{3}{1:D}{4}{0}{2}", sSeparator, seconds, sSecondUnit, sNumbersTagBegin, sNumbersTagEnd);
            }
        }


        /// <summary>
        /// Reloads the whole set of localized texts.
        /// </summary>
        public void ReloadTexts()
        {
            // Unlike SetAndLoadLanguage, this reloads and notifies even when the language has not
            // changed.
            LoadCurrentLanguage();

            for(int i = 0; i < m_onLanguageChangedEvent.Count; ++i)
            {
                m_onLanguageChangedEvent[i].OnLanguageChanged();
            }
        }

        #endregion

        #region private methods
        private void SetAndLoadLanguage(int nLanguageIndex)
        {
            // Nothing happens when the index is unchanged; ReloadTexts forces a reload.
            if (m_nLanguageIndex != nLanguageIndex)
            {
                m_nLanguageIndex = nLanguageIndex;
                LoadCurrentLanguage();

                for (int i = 0; i < m_onLanguageChangedEvent.Count; ++i)
                {
                    m_onLanguageChangedEvent[i].OnLanguageChanged();
                }
            }
        }

        /// <summary>
        /// Called to load all the texts necessary for the current language.
        /// </summary>
        private void LoadCurrentLanguage()
        {
            // Clearing first means texts of the previous language never linger.
            m_localizedTexts.Clear();

            List<string> sCsvContents = new List<string>();

            // fetch the text assets refering the wanted entries
            foreach (string sFilePath in m_sTextFilesPerLanguage[m_nLanguageIndex])
            {
                // HashSet enumeration order is not tied to insertion, so when two files share a
                // key, which one wins is not fixed by registration order.
                FillCsvContents(ref sCsvContents, sFilePath);
            }

            // store the texts we got in the localization container
            for(int i = 0; i < sCsvContents.Count; ++i)
            {
                FillDictionaryWithCsvContent(sCsvContents[i]);
            }
        }

        /// <summary>
        /// Loads a file using the given file path and adds its content to the given list of strings.
        /// </summary>
        private void FillCsvContents(ref List<string> sCsvContents, string sFileResourcePath)
        {
            TextAsset asset = Resources.Load<TextAsset>(sFileResourcePath);
            // A missing resource is logged and skipped, and the other files still load.
            if (asset == null)
            {
                Debug.LogErrorFormat("Language Manager : Resource not found at path '{0}' .", sFileResourcePath);
                return;
            }
            sCsvContents.Add(asset.text);
        }

        /// <summary>
        /// Expects a header line, then one key;value pair per line. Splitting on '\n' alone leaves
        /// a '\r' at the end of each value in CRLF files. A line without exactly one ';', such as a
        /// value containing ';', is rejected. The first occurrence of a key wins, and a literal
        /// backslash-n in a value becomes a line break.
        /// </summary>
        private void FillDictionaryWithCsvContent(string sCsvContent)
        {
            // split line breaks to get each lines
            string[] sLines = sCsvContent.Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

            // skip first line, this is our header
            for (int i = 1; i < sLines.Length; ++i)
            {
                // skip blank lines
                if (string.IsNullOrEmpty(sLines[i])) continue;

                string[] sColumns = sLines[i].Split(';');
                if (sColumns.Length == 2)
                {
                    if(string.IsNullOrEmpty(sColumns[0]))
                    {
                        Debug.LogErrorFormat("Language Manager : empty localization key found while parsing '{0}'.", sLines[i]);
                    }
                    else if (m_localizedTexts.ContainsKey(sColumns[0]))
                    {
                        Debug.LogErrorFormat("Language manager : localization key '{0}' already registered.", sColumns[0]);
                    }
                    else
                    {
                        m_localizedTexts.Add(sColumns[0], sColumns[1].Replace("\\n", "\n"));
                    }
                }
                else
                {
                    Debug.LogErrorFormat("Language Manager : parsing a CSV file resulted in a parsing error with line '{0}'.", sLines[i]);
                }
            }
        }

        #endregion

        #region delegates

        /// <summary>
        /// Listeners notified, in list order, after each language change or reload.
        /// </summary>
        public InterfaceDelegate<ILanguageChanged> m_onLanguageChangedEvent = new InterfaceDelegate<ILanguageChanged>();

        #endregion
    }
}
