/*
 * Registers typed cheat words with a CheatCodes component it adds, and reacts when one is entered.
 * Start builds the plain code list from CheatCodeType names and the parameterized list from
 * SpecialCheatCodeType names, then registers this object for both callbacks. Plain codes toggle
 * debug overlays, slow motion or the in-game console, switch language, or open the day-mood popup;
 * the one special code sets the target frame rate from a trailing value. ClearAllReferences, run
 * from OnDestroy, unregisters both callbacks and clears the static instance.
 */
using UnityEngine;

namespace App.Tools {

    // Cheat Codes utilisés pendat les périodes de test
    public class CheatCodeManager : MonoBehaviour, ExternalTools.CheatCodes.CheatCodes.ICheatCode, ExternalTools.CheatCodes.CheatCodes.ISpecialCheatCode {

        #region Enums
        /// <summary>
        /// Each value becomes a typed word: its name lowercased with underscores removed, so
        /// LANG_FR is typed as langfr. Count only marks the number of entries and is never
        /// registered.
        /// </summary>
        public enum CheatCodeType {

            VERSION = 0,
            FPS,
            SIZE,
            GCMEM,
            SLOW,

            CONSOLE,

            LANG_FR,
            LANG_EN,
            LANG_RU,

            DAYMOODCHECK,

            Count
        }

        /// <summary>
        /// A name ends in an underscore-separated placeholder whose length sets how many characters
        /// must follow the key, so FRAMERATE_XX expects exactly two, as in framerate30.
        /// </summary>
        public enum SpecialCheatCodeType {
            FRAMERATE_XX = 0,
            Count
        }
        #endregion
        #region Singleton
        public static CheatCodeManager instance;
        /// <summary>
        /// Each Awake overwrites instance, so the last manager to wake is the one reachable through
        /// the static field.
        /// </summary>
        protected void Awake() {
            instance = this;
        }
        #endregion
        #region Public members

        public GUISkin m_guiSkin;

        public IngameDebugConsole.DebugLogManager _debugLogManagerPrefab;
        #endregion

        #region Protected Members
        private ExternalTools.CheatCodes.CheatCodes _cheatCodes;
        private ExternalTools.Common.Version.ShowVersion _showVersion;
        private ExternalTools.Common.Tools.FPS _fps;
        private ShowSize _showSize;
        private ExternalTools.Common.Tools.GCMemory _gcMem;

        private IngameDebugConsole.DebugLogManager _debugLogManager;
        private bool _showConsole = false;
        #endregion

        #region MonoBehaviour API

        // Use this for initialization
        void Start() {
            // When this AppManager build flag is set, no CheatCodes component is added and no code
            // can ever be recognized.
            if (App.Managers.AppManager.IS_SYDAREN_BUILD)
                return;
            _cheatCodes = gameObject.AddComponent<ExternalTools.CheatCodes.CheatCodes>();
            _cheatCodes.m_eTriggerMode = ExternalTools.CheatCodes.CheatCodes.TriggerMode.Direct;

            _cheatCodes.AddCheatCodeCbk(this);
            _cheatCodes.AddSpecialCheatCodeCbk(this);

            // On remplit la liste de cheatcode avec les valeurs de l'enum CheatCodeType
            for (int i = 0; i < (int)CheatCodeType.Count; i++) {
                // Position i in m_sCodeList holds the word for CheatCodeType i. OnCheatCode casts
                // its integer straight back to that enum, so list order and enum order must stay
                // aligned.
                string sName = ((CheatCodeType)i).ToString().ToLower().Replace("_", string.Empty);
                _cheatCodes.m_sCodeList.Add(sName);
            }

            // Cheatcode spécials
            int iMax = (int)SpecialCheatCodeType.Count;
            for (int i = 0; i < iMax; i++) {
                string sKey;
                int nLength;
                // Registers the key with the full typed length: framerate with 11, which is 9 key
                // characters plus 2 for XX.
                if (ConvertSpecialCheatCodeToKey((SpecialCheatCodeType)i, out sKey, out nLength)) {
                    _cheatCodes.m_dictSpecialCodes.Add(sKey, nLength);
                }
            }
        }

        protected void OnDestroy() {
            ClearAllReferences();
        }

        public void ClearAllReferences() {
            if (_cheatCodes != null) {
                _cheatCodes.RemoveCheatCodeCbk(this);
                _cheatCodes.RemoveSpecialCheatCodeCbk(this);
                _cheatCodes = null;
            }

            instance = null;
        }

        public void InstantiateInGameConsole() {
            // Creates the console at most once, and only when a prefab is assigned; later calls
            // reuse it.
            if (_debugLogManager == null && _debugLogManagerPrefab != null) {
                _debugLogManager = GameObject.Instantiate(_debugLogManagerPrefab);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// shownPhrase is appended to the log line at the end, so each case sets it to report its
        /// outcome, such as OK or NONE for the overlay toggles.
        /// </summary>
        void ExternalTools.CheatCodes.CheatCodes.ICheatCode.OnCheatCode(int nCode) {
            string shownPhrase = string.Empty;
            CheatCodeType cheatCodeType = (CheatCodeType)nCode;
            switch (cheatCodeType) {
                case CheatCodeType.VERSION:
                    if (_showVersion == null) {
                        _showVersion = gameObject.AddComponent<ExternalTools.Common.Version.ShowVersion>();
                        _showVersion.m_skin = m_guiSkin;
                        // Each overlay toggles: entering the code again destroys the component.
                        // The version overlay takes the right half of the top strip; on a
                        // 1080-pixel-wide screen its rect starts at x 540 and is 535 wide. FPS
                        // takes the left half, size sits below the version overlay at y 55, and GC
                        // memory takes the bottom 50 pixels on the right.
                        _showVersion.m_rectGui = new Rect(Screen.width * 0.5f, 5.0f, Screen.width * 0.5f - 5.0f, 50f);
                        shownPhrase = "OK";
                    }
                    else {
                        Destroy(_showVersion);
                        _showVersion = null;
                        shownPhrase = "NONE";
                    }
                    break;
                case CheatCodeType.FPS:
                    if (_fps == null) {
                        _fps = gameObject.AddComponent<ExternalTools.Common.Tools.FPS>();
                        _fps.m_skin = m_guiSkin;
                        _fps.m_rectGui = new Rect(5.0f, 5.0f, Screen.width * 0.5f - 5.0f, 50f);
                        shownPhrase = "OK";
                    }
                    else {
                        Destroy(_fps);
                        _fps = null;
                        shownPhrase = "NONE";
                    }
                    break;
                case CheatCodeType.SIZE:
                    if (_showSize == null) {
                        _showSize = gameObject.AddComponent<ShowSize>();
                        _showSize.m_skin = m_guiSkin;
                        _showSize.m_rectGui = new Rect(Screen.width * 0.5f, 55f, Screen.width * 0.5f - 5.0f, 50f);
                        shownPhrase = "OK";
                    }
                    else {
                        Destroy(_showSize);
                        _showSize = null;
                        shownPhrase = "NONE";
                    }
                    break;
                case CheatCodeType.GCMEM:
                    if (_gcMem == null) {
                        _gcMem = gameObject.AddComponent<ExternalTools.Common.Tools.GCMemory>();
                        _gcMem.m_skin = m_guiSkin;
                        _gcMem.m_rectGui = new Rect(Screen.width * 0.5f, Screen.height - 50f, Screen.width * 0.5f - 5.0f, 50f);
                        shownPhrase = "OK";
                    }
                    else {
                        Destroy(_gcMem);
                        _gcMem = null;
                        shownPhrase = "NONE";
                    }
                    break;
                case CheatCodeType.SLOW:
                    // Any scale other than exactly 1, including one set elsewhere, is reset to 1;
                    // only a scale of 1 drops to 0.1. The new scale is what gets logged.
                    if (Time.timeScale != 1.0f) {
                        Time.timeScale = 1.0f;
                    }
                    else {
                        Time.timeScale = 0.1f;
                    }
                    shownPhrase = Time.timeScale.ToString();
                    break;
                case CheatCodeType.CONSOLE:
                    // The editor always allows the console; elsewhere it needs a UserManager whose
                    // IsDeveloper is true, otherwise the case exits without showing anything.
                    if (!Application.isEditor) {
                        App.Managers.AppManager am = App.Managers.AppManager.instance;
                        if (am == null || am.userManager == null || am.userManager.IsDeveloper == false) {
                            break;
                        }
                    }
                    InstantiateInGameConsole();
                    _debugLogManager.ShowPopup();

                    // ShowPopup runs on every entry, while _showConsole flips each time, so
                    // successive entries alternately show and hide the popup manager, starting
                    // with Show.
                    _showConsole = !_showConsole;
                    if (_showConsole) {
                        _debugLogManager.PopupManager.Show();
                    }
                    else {
                        _debugLogManager.PopupManager.Hide();
                    }

                    break;
                case CheatCodeType.LANG_FR:
                    ExternalTools.LangManager.L.SetLanguage(SystemLanguage.French);
                    break;
                case CheatCodeType.LANG_EN:
                    ExternalTools.LangManager.L.SetLanguage(SystemLanguage.English);
                    break;
                case CheatCodeType.LANG_RU:
                    ExternalTools.LangManager.L.SetLanguage(SystemLanguage.Russian);
                    break;
                case CheatCodeType.DAYMOODCHECK: {
                        App.Managers.AppManager am = App.Managers.AppManager.instance;
                        System.DateTime target = System.DateTime.Today;
                        if (am != null && am.menuManager != null) {
                            // Defaults to today, but when MenuAgenda is the current menu the date
                            // being viewed there is used instead; that date is logged even if no
                            // popup opens.
                            if (am.menuManager.CurrentMenu is App.Menus.MenuAgenda ag) target = ag.currentViewedDate;
                        }
                        if (am != null && am.popupManager != null) {
                            var popup = am.popupManager.OpenPopup<App.Popups.PopupDayMoodCheck>(App.Popups.PopupManager.PopupId.DayMoodCheck, true);
                            if (popup != null) popup.Init(target);
                        }
                        shownPhrase = target.ToString("yyyy-MM-dd");
                    }
                    break;
                default:
                    break;
            }

            // Every plain code, including values that fall to default, ends with one log line such
            // as CC SLOW 0.1.
            Debug.Log("CC " + cheatCodeType.ToString() + " " + shownPhrase);
        }


        #region
        public static void ShowLeaks() {
        }
        #endregion

        #region int.MaxValue
        bool ExternalTools.CheatCodes.CheatCodes.ISpecialCheatCode.OnSpecialCheatCode(string sLeft, string sRight) {
            CheatCodeManager.SpecialCheatCodeType type = ConvertSpecialCheatCode(sLeft, sRight);
            // The type is Count when nothing matched, and the handler then does nothing with it.
            bool bRes = OnSpecialCheatCode(type, sRight);
            if (bRes) {
                Debug.Log("CC " + sLeft.ToUpper() + " " + sRight);
            }
            return bRes;
        }

        private bool OnSpecialCheatCode(SpecialCheatCodeType eCheatCode, string sRight) {
            int iValue;
            if (eCheatCode == SpecialCheatCodeType.FRAMERATE_XX) {
                // Non-numeric values are ignored; any integer that parses, including zero or a
                // negative number, is written to Application.targetFrameRate.
                if (int.TryParse(sRight, out iValue)) {
                    Application.targetFrameRate = iValue;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches linearly for the first value whose key equals sLeft under an ordinal,
        /// case-sensitive comparison and whose expected value length matches sRight; returns Count
        /// when none does.
        /// </summary>
        public static SpecialCheatCodeType ConvertSpecialCheatCode(string sLeft, string sRight) {
            int nLength = sRight.Length;

            SpecialCheatCodeType[] eList = (SpecialCheatCodeType[])System.Enum.GetValues(typeof(SpecialCheatCodeType));

            SpecialCheatCodeType eOut = SpecialCheatCodeType.Count;
            for (int i = 0; i < eList.Length && eOut == SpecialCheatCodeType.Count; i++) {
                string sKey;
                int nKeyLength;

                if (ConvertSpecialCheatCodeToKey(eList[i], out sKey, out nKeyLength)) {
                    // For framerate30, sLeft matches the key framerate and sRight has length 2,
                    // which is 11 minus 9, so FRAMERATE_XX is returned; framerate120 fails the
                    // length check.
                    if (string.CompareOrdinal(sLeft, sKey) == 0 && nLength == (nKeyLength - sKey.Length)) {
                        eOut = eList[i];
                    }
                }
            }

            return eOut;
        }

        /// <summary>
        /// On convertit la dénomination du cheatcode (pour lequel on veut une string valeur) dans le format utilisé par cheatcode.cs. (par ex, "FRAMERATE_XX"-> "framerate")
        /// </summary>
        /// <param name="cheatCode"></param>
        /// <param name="sKey"></param>
        /// <param name="nLength"></param>
        /// <returns>False si le cheatcode est mal écrit, indiquant une erreur de programmation.</returns>
        public static bool ConvertSpecialCheatCodeToKey(SpecialCheatCodeType cheatCode, out string sKey, out int nLength) {
            string name = cheatCode.ToString();

            string[] splitName = name.Split('_');
            if (splitName.Length >= 2) {
                // Every part except the last is joined with no separator and lowercased, so a name
                // like A_B_XX would give the key ab; only the last part is the placeholder.
                sKey = string.Join("", splitName, 0, splitName.Length - 1).ToLower();

                // nLength is key length plus placeholder length, the full typed length;
                // ConvertSpecialCheatCode subtracts the key length again to get the expected value
                // length.
                nLength = sKey.Length + splitName[splitName.Length - 1].Length;
                return true;
            }
            else {
                // Count has no underscore, so it lands here. Because Enum.GetValues includes it,
                // this is what keeps Count from ever matching.
                sKey = null;
                nLength = 0;
                return false;
            }
        }
        #endregion

        #endregion
    }
}
