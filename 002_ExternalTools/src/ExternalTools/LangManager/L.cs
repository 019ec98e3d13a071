/*
 * Acts as a static localisation store: it loads the language list once, merges translations parsed
 * from JSON text into one table keyed by language code and text id, and answers lookups in the
 * current language. The static constructor reads the Texts/Langs resource, keeps each line that
 * CountryCode resolves to a Country, and then picks a default language. LoadLocalisation and the
 * cloud coroutine pass JSON through ParseNode, which stores strings with SetData. Get and GetData
 * read them back, with an English fallback. Changing language notifies every ITextLocalizer
 * registered in OnLanguageChanged.
 */
using System;
using UnityEngine;
using ExternalTools.Common.Tools;
using ExternalTools.Common.Utils;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ExternalTools.LangManager
{
    public static class L
    {
        public static InterfaceDelegate<ITextLocalizer> OnLanguageChanged = new InterfaceDelegate<ITextLocalizer>();

        public static int CurrentLanguageIdx { get; private set; }
        public static List<Country> AvailableLanguages { get; private set; }
        /// <summary>
        /// Every text id seen by SetData or GetData, in the form it was added; HasKey and
        /// IsIdSetted search it.
        /// </summary>
        private static List<string> AvailableIds;
        /// <summary>
        /// Translations keyed by GetDataKey, for example "fr:menu_play", with both parts
        /// lowercased.
        /// </summary>
        private static Dictionary<string, string> Data;

        /// <summary>
        /// Matches a line break together with the spaces and tabs around it, unless the next line
        /// starts with optional whitespace and a bullet. "Hello  \n  world" becomes "Hello\nworld",
        /// while "List:\n  • item" keeps its indentation.
        /// </summary>
        static private readonly Regex LineBreakPadding = new Regex(@"[ \t]*\n(?![ \t]*•)[ \t]*");

        /// <summary>
        /// Reads the current entry directly, so CurrentLanguageIdx must be a valid index.
        /// </summary>
        public static string CultureISOCode =>
            AvailableLanguages[CurrentLanguageIdx].m_sThreeLetterISOLanguageName;

        static L()
        {
            CurrentLanguageIdx = -1;

            AvailableLanguages = new List<Country>();
            AvailableIds = new List<string>();
            Data = new Dictionary<string, string>();

            TextAsset LanguagesTextAsset = Resources.Load<TextAsset>("Texts/Langs");
            // Without the Langs file, English is added as the only language, so a current language
            // can still be set.
            if (LanguagesTextAsset == null)
            {
                Debug.LogError("Language Manager : the file 'Langs' has not been found in any 'Resources/Texts/' folder ! We set at least on language : english");
                AvailableLanguages.Add(CountryCode.GetCountry(SystemLanguage.English));
            }
            else
            {
                // add each line, but only if it is able to find a corresponding language in the CountryCode list
                string[] availableLanguagesStrings = LanguagesTextAsset.text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach(var l in availableLanguagesStrings)
                {
                    Country language = CountryCode.GetCountry(l);
                    if (language != null)
                    {
                        AvailableLanguages.Add(language);
                    }
                }
            }

            // If no line of Langs resolves to a Country, the list stays empty, SetLanguage(0) is
            // ignored and CurrentLanguageIdx stays -1.
            SetDefaultLanguage();
        }

        public static void SetDefaultLanguage()
        {
            int nFoundLanguageIndex = -1;
            int nFallbackOnEnglishIndex = -1;
            // The loop stops at the first entry matching the system language, and only the first
            // English entry is kept as fallback. Priority is the system language, then English,
            // then index 0.
            for (int i = 0; i < AvailableLanguages.Count && nFoundLanguageIndex < 0; ++i)
            {
                if (AvailableLanguages[i].m_eLang == Application.systemLanguage)
                {
                    nFoundLanguageIndex = i;
                }
                else if (AvailableLanguages[i].m_eLang == SystemLanguage.English && nFallbackOnEnglishIndex < 0)
                {
                    nFallbackOnEnglishIndex = i;
                }
            }
            // fallback on the first language if we didn't find english either
            if (nFoundLanguageIndex >= 0)
            {
                SetLanguage(nFoundLanguageIndex);
            }
            else if (nFallbackOnEnglishIndex >= 0)
            {
                SetLanguage(nFallbackOnEnglishIndex);
            }
            else
            {
                SetLanguage(0);
            }
        }

        public static bool IsLanguageEnabled(string sLanguageCode)
        {
            // True when some available language has an m_sLanguageISO6391 exactly equal to the
            // code; the comparison is case-sensitive.
            int nLanguageIndex = AvailableLanguages.FindIndex((item) => item.m_sLanguageISO6391 == sLanguageCode);
            return nLanguageIndex >= 0 && nLanguageIndex < AvailableLanguages.Count;
        }

        public static void SetLanguage(string sLanguageCode)
        {
            int nLanguageIndex = AvailableLanguages.FindIndex((item) => item.m_sLanguageISO6391 == sLanguageCode);
            SetLanguage(nLanguageIndex);
        }

        public static void SetLanguage(SystemLanguage systemLanguage)
        {
            int nLanguageIndex = AvailableLanguages.FindIndex((item) => item.m_eLang == systemLanguage);
            SetLanguage(nLanguageIndex);
        }

        public static void SetLanguage(Country systemLanguage)
        {
            int nLanguageIndex = AvailableLanguages.FindIndex((item) => item == systemLanguage);
            SetLanguage(nLanguageIndex);
        }

        /// <summary>
        /// Ignores an index outside AvailableLanguages, so the current language is kept;
        /// listeners are notified even when the index is unchanged.
        /// </summary>
        public static void SetLanguage(int nLanguageIdx)
        {
            if (nLanguageIdx < 0 || nLanguageIdx >= AvailableLanguages.Count)
                return;
            CurrentLanguageIdx = nLanguageIdx;
            for (int i = 0; i < OnLanguageChanged.Count; ++i)
            {
                OnLanguageChanged[i].OnLanguageChanged();
            }
        }

        public static void AddTextLocalizerListener(ITextLocalizer toLocalize)
        {
            OnLanguageChanged.AddListener(toLocalize);
        }

        public static void RemoveTextLocalizerListener(ITextLocalizer toLocalize)
        {
            OnLanguageChanged.RemoveListener(toLocalize);
        }

        public static void LoadLocalisationFile(TextAsset txt)
        {
            var texts = new List<string>();

            texts.Add(txt.text);
            LoadLocalisation(texts);
        }

        public static void LoadLocalisationFile(List<TextAsset> listTexts)
        {
            var texts = new List<string>();
            foreach ( var txt in listTexts)
            {
                texts.Add(txt.text);
            }
            LoadLocalisation(texts);
        }

        /// <summary>
        /// Each string is deserialized and parsed in order, so a later file overwrites an earlier
        /// value for the same language and id.
        /// </summary>
        public static void LoadLocalisation(List<string> jsonFiles) 
        { 
            foreach (var json in jsonFiles)
            {
                var obj = ExternalTools.Common.Tools.JSON.Deserialize(json);
                ParseNode(obj);
            }
        } 
 
        /// <summary>
        /// Accepts two shapes. A list is treated as items, each a dictionary with an "ID" and one
        /// string per language. A dictionary whose values are all non-containers, reached under a
        /// key, is a translation set for that key; any other dictionary is walked with each key
        /// passed down as parent. In {"menu":{"play":{"en":"Play"}}} the stored id is "play", not a
        /// path through "menu". Strings met at the root or beside containers are ignored.
        /// </summary>
        private static void ParseNode(object node, string parentKey = null) 
        { 
            switch (node) 
            { 
                case IList list: 
                    foreach (var item in list) 
                        ParseItem(item); 
                    break; 

                case Dictionary<string, object> dict: 
                    // Détecter si c'est un dict de langues (valeurs = strings)
                    bool hasNestedNode = false;
                    foreach (var kv in dict)
                    {
                        if (kv.Value is IList || kv.Value is Dictionary<string, object>)
                        {
                            hasNestedNode = true;
                            break;
                        }
                    }
                    if (!hasNestedNode && parentKey != null)
                    {
                        ParseTranslationDict(parentKey, dict);
                        return;
                    }
                    foreach (var kv in dict)
                        ParseNode(kv.Value, kv.Key); 
                    break; 
            } 
        } 

        /// <summary>
        /// Every key other than "ID" is taken as a language code and lowercased. An item without a
        /// string ID is dropped whole with a warning, and non-string translations are skipped one
        /// by one.
        /// </summary>
        private static void ParseItem(object item)
        {
            switch (item)
            {
                case Dictionary<string, object> dict:
                    object idObjet;
                    if (dict.TryGetValue("ID", out idObjet))
                    {
                        if (idObjet as string == null)
                        {
                            Debug.LogWarning("Localisation error : ID not string");
                            return;
                        }
                        string id = (string)idObjet;
                        foreach (var keyValuePair in dict)
                        {
                            switch (keyValuePair.Key)
                            {
                                case "ID":
                                    break;
                                default:
                                    if (keyValuePair.Value as string != null)
                                    {
                                        string lang = keyValuePair.Key;
                                        SetData(lang.ToLower(), id, (string)keyValuePair.Value);
                                      
                                    }
                                    else
                                    {
                                        Debug.LogWarning("Localisation error : value (" + keyValuePair.Key + ") not string");
                                    }
                                    break;
                            }
                        }


                    }
                    else
                    {
                        Debug.LogWarning("Localisation error : missing ID");
                        return;
                    }
                    break;

                default:
                    Debug.LogWarning("Localisation error : item not dictionary");
                    break;
            }
        }

        /// <summary>
        /// Non-string values are skipped without a warning, unlike in ParseItem.
        /// </summary>
        private static void ParseTranslationDict(string id, Dictionary<string, object> translations)
        {
            foreach (var kv in translations)
            {
                if (kv.Value is string val)
                {
                    SetData(kv.Key.ToLower(), id, val);
                }
            }
        }

        /// <summary>
        /// Dots become underscores before the check, so "menu.play" and "menu_play" count as the
        /// same id here.
        /// </summary>
        public static bool IsIdSetted(string id) { return AvailableIds.Contains(id.Replace(".", "_")); }

		public static void AddId(string id) { if (!IsIdSetted(id)) { AvailableIds.Add(id); } }

		public static bool IsDataSetted(string lang, string id) { return Data.ContainsKey(GetDataKey(lang, id)); }

		private static string GetDataKey(string lang, string id) { return lang.ToLower() + ":" + id.ToLower(); }

		/// <summary>
		/// A null language only registers the id. Setting an existing pair overwrites it, so the
		/// last value loaded wins.
		/// </summary>
		public static void SetData(string lang, string id, string val)
		{
			if (!IsIdSetted(id))
				AddId(id);

			if (lang != null)
			{
                if(val!=null)
                {
                    if (val.IndexOf('\n') >= 0)
                        val = LineBreakPadding.Replace(val, "\n");
                }

				if (!IsDataSetted(lang, id))
					Data.Add(GetDataKey(lang, id), val);

				Data[GetDataKey(lang, id)] = val;
			}
		}

        /// <summary>
        /// Dots in the id become underscores before the lookup, so stored ids must use underscores
        /// to be found by dotted names. A missing pair yields "[[id]]".
        /// </summary>
        private static string GetData(Country lang, string id)
        {
            id = id.Replace(".", "_");

            if (!IsIdSetted(id))
                AddId(id);

            string result = "[[" + id + "]]";
            string langCodeToSearch = lang.m_sLanguageISO6391;
            if (IsDataSetted(langCodeToSearch, id))
            {
                string resultLang = Data[GetDataKey(langCodeToSearch, id)].Trim();
                // An empty value or the "INSERT TEXT" placeholder retries in English; in English
                // itself the "[[id]]" result is kept.
                if(string.IsNullOrEmpty(resultLang) || resultLang == "INSERT TEXT")
                {
                    if(lang.m_eLang != SystemLanguage.English)
                    {
                        // fallback on english text if this one is empty
                        return GetData(CountryCode.GetCountry(SystemLanguage.English), id);
                    }
                }
                
                if(!string.IsNullOrEmpty(resultLang))
                {
                    // we have a string that is not empty, our result will be this one !
                    result = resultLang.Replace("\\\n", "\n");
                }

            }
            return result;
        }

        public static string Get(string id)
        {
            // Indexes AvailableLanguages with CurrentLanguageIdx, so a current language must have
            // been set.
            return GetData(AvailableLanguages[CurrentLanguageIdx], id);
        }

        /// <summary>
        /// An empty or unknown code falls back to the current language instead of failing.
        /// </summary>
        public static string Get(string langCode, string id) 
        { 
            if (string.IsNullOrEmpty(langCode) || AvailableLanguages == null)
                return Get(id);
        
            int nLanguageIndex = AvailableLanguages.FindIndex((Country c) => c.m_sLanguageISO6391 == langCode);
            if (nLanguageIndex < 0)
                return Get(id);
            
            return GetData(AvailableLanguages[nLanguageIndex], id); 
        }

		public static bool HasKey(string id)
		{
			if (string.IsNullOrEmpty(id))
				return false;

			id = id.Replace(".", "_");
			return AvailableIds.Contains(id);

		}

        /// <summary>
        /// Collects each distinct character of every stored value across all languages, in
        /// first-seen order.
        /// </summary>
        public static List<char> GetAllCharacters()
        {
            List<char> chars = new List<char>();
            foreach (var entry in Data)
            {
                string val = entry.Value;
                for (int i = 0; i < val.Length; i++)
                {
                    char c = val[i];
                    if (!chars.Contains(c))
                        chars.Add(c);
                }
            }
            return chars;
        }

        public static Country CurrentLanguage
        {
            get { return AvailableLanguages[CurrentLanguageIdx]; }
        }

        public static Country GetLanguagateAt(int nLanguageIndex)
        {
            return AvailableLanguages[nLanguageIndex];
        }

        public static int nLanguageCount
        {
            get { return AvailableLanguages.Count; }
        }

        /// <summary>
        /// Coroutine: each file is requested in turn, and its text is appended when the callback
        /// runs; a file whose callback never runs adds nothing. After one more frame, the collected
        /// texts are parsed only if at least one arrived.
        /// </summary>
        public static System.Collections.IEnumerator LoadLocalizationFromCloud(string resourcesUrl, List<string> files)
        {
            List<string> result = new List<string>();
            foreach (string file in files)
            {
                yield return CloudResources.LoadResourceFromCloud(resourcesUrl, file, (json) =>
                {
                    result.Add(json);
                });
            }

            yield return null;

            if(result.Count>0)
            {
                LoadLocalisation(result);
            }
        }
    }
}
