/*
 * Presents a form for adding or editing a calendar source, entered either as an https or webcal
 * URL or as a numeric student id that is turned into an ADE calendar URL. Awake wires the input
 * callbacks; each callback stores its value in a private field and recomputes whether the Add
 * button is clickable. InitSource can preload an existing CalendarSource, switch the labels to
 * edit wording and force URL mode. On Add, the final URL is built or normalized and the provider
 * is read from its field. onSourceAdded is then invoked and the popup closes, while the enabled
 * flag and color are read by listeners through properties.
 */
using App.Managers;
using App.UI;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.Common.UI;
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static CalendarSource;

namespace App.Popups
{
    public class PopupAddAgendaSource : Popup
    {
        /// <summary>
        /// Listeners receive this popup so they can also read sourceInEdition, pendingEnabled and
        /// pendingColorHex, which are not passed as arguments.
        /// </summary>
        public UnityEvent<PopupAddAgendaSource, string, CalendarSource.Provider, string> onSourceAdded;
        [Header("PopupAddAgendaSource")]
        [SerializeField] private Button _addButton;
        [SerializeField] private TMP_InputField _inputName;
        [SerializeField] private TMP_InputField _inputProvider;
        [SerializeField] private TMP_InputField _inputUrl;
        [SerializeField] private TextLocalisation _titleTextLoca;
        [SerializeField] private TextLocalisation _addBtnTextLoca;
        [SerializeField] private Toggle _enableToggle;
        [SerializeField] private FieldLabeledColor _colorPicker;
        [Header("ADE student-id mode")]
        [SerializeField] private Toggle _modeAde;
        [SerializeField] private GameObject _urlSection;
        [SerializeField] private GameObject _studentIdSection;
        [SerializeField] private TMP_InputField _inputStudentId;
        [SerializeField] private TextMeshProUGUI _adeErrorLabel;

        /// <summary>
        /// These fields mirror the input fields through the change callbacks, so validation reads
        /// them instead of the widgets.
        /// </summary>
        string _name = string.Empty;
        string _url = string.Empty;
        string _studentId = string.Empty;
        /// <summary>
        /// Starts true, so a new source is enabled unless the toggle is changed.
        /// </summary>
        bool _pendingEnabled = true;

        private CalendarSource _sourceInEdition;
        public CalendarSource sourceInEdition { get => _sourceInEdition;  }
        private string _pendingColorHex;
        public bool pendingEnabled { get => _pendingEnabled;  }
        public string pendingColorHex { get => _pendingColorHex;  }

        public void InitSource(CalendarSource source)
        {
            // The popup keeps the reference, so a listener can tell an edit (non-null) from an add
            // (null).
            _sourceInEdition = source;

            _name = source.displayName;
            _url = source.url;
            _inputName.text = _name;
            _inputUrl.text = _url;
            _pendingEnabled = source.enabled;
            _pendingColorHex = source.colorHex;
            // The toggle is set without notify; _pendingEnabled is already assigned directly on
            // the line above.
            _enableToggle.SetIsOnWithoutNotify(_pendingEnabled);

            // An empty or null color keeps the picker in the empty state set in Awake.
            if (!string.IsNullOrEmpty(_pendingColorHex))
            {
                Color color = UtilsColor.FromHTML(_pendingColorHex, Color.white);
                _colorPicker.SetColor(color);
            }

			_addBtnTextLoca.SetId("PopupAddAgendaSource_Update");
			_titleTextLoca.SetId("PopupAddAgendaSource_Title_Edit");

            // Editing an existing source → start in classic URL/ICS mode.
            if (_modeAde != null) _modeAde.SetIsOnWithoutNotify(false);
            // The mode toggle was changed without notify, so OnModeAdeChanged did not run and the
            // sections must be switched here explicitly.
            ApplyMode();
            UpdateAddButton();
        }

        protected override void Awake()
        {
            base.Awake();

            _addButton.onClick.AddListener(OnAddClicked);

            _inputName.onValueChanged.AddListener(OnNameChanged);
            _inputUrl.onValueChanged.AddListener(OnUrlChanged);

            // The provider field is pre-filled with "ICS" and has no change listener; OnAddClicked
            // parses whatever text it holds at click time.
            _inputProvider.text = CalendarSource.Provider.ICS.ToString();

            _enableToggle.onValueChanged.AddListener(OnToggleChanged);
            _colorPicker.onColorChanged.AddListener(OnColorChanged);
            _colorPicker.SetEmpty();

            // ADE student-id mode wiring
            if (_modeAde != null) _modeAde.onValueChanged.AddListener(OnModeAdeChanged);
            if (_inputStudentId != null) _inputStudentId.onValueChanged.AddListener(OnStudentIdChanged);
            // The error label stays hidden until a failed Add in ADE mode shows it.
            if (_adeErrorLabel != null) _adeErrorLabel.gameObject.SetActive(false);

            // Applies the initial visibility of the URL and student-id sections before any input,
            // from the toggle's serialized state.
            ApplyMode();
        }

        protected override void OnDestroy()
        {
            // Dropping the event and the edited source releases references held by listeners once
            // the popup is gone.
            onSourceAdded = null;
            _sourceInEdition = null;
            _addButton.onClick.RemoveListener(OnAddClicked);
            _inputName.onValueChanged.RemoveListener(OnNameChanged);
            _inputUrl.onValueChanged.RemoveListener(OnUrlChanged);
            _enableToggle.onValueChanged.RemoveListener(OnToggleChanged);
            _colorPicker.onColorChanged.RemoveListener(OnColorChanged);

            if (_modeAde != null) _modeAde.onValueChanged.RemoveListener(OnModeAdeChanged);
            if (_inputStudentId != null) _inputStudentId.onValueChanged.RemoveListener(OnStudentIdChanged);

            base.OnDestroy();
        }

        // ------------------------------------------------------------------
        // ADE student-id mode
        // ------------------------------------------------------------------

        private bool IsAdeMode => _modeAde != null && _modeAde.isOn;

        /// <summary>
        /// Shows exactly one of the URL and student-id sections, hides the error when leaving ADE
        /// mode and recomputes the button state.
        /// </summary>
        private void ApplyMode()
        {
            bool ade = IsAdeMode;

            if (_urlSection != null) _urlSection.SetActive(!ade);
            if (_studentIdSection != null) _studentIdSection.SetActive(ade);

            if (_adeErrorLabel != null && !ade) _adeErrorLabel.gameObject.SetActive(false);

            // Suggest a default name when switching to ADE mode if empty.
            if (ade && string.IsNullOrEmpty(_name) && _inputName != null)
            {
                string defaultName = LangManager.L.Get("PopupAddAgendaSource_AdeDefaultName");
                // A localized value that is empty or starts with "[[" is not used as the default
                // name.
                if (!string.IsNullOrEmpty(defaultName) && !defaultName.StartsWith("[["))
                {
                    _inputName.text = defaultName;
                }
            }

            UpdateAddButton();
        }

        /// <summary>
        /// In ADE mode the URL is ignored and only name plus student id count; in URL mode the
        /// student id is ignored.
        /// </summary>
        private void UpdateAddButton()
        {
            bool valid;
            if (IsAdeMode)
            {
                valid = !string.IsNullOrEmpty(_name) && IsStudentIdValid(_studentId);
            }
            else
            {
                valid = !string.IsNullOrEmpty(_name) && !string.IsNullOrEmpty(_url) && IsCalendarUrl(_url);
            }
            _addButton.interactable = valid;
        }

        /// <summary>
        /// Accepts only ASCII digits after trimming: " 12345 " passes, "12a4" and "   " fail.
        /// </summary>
        private static bool IsStudentIdValid(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            string trimmed = id.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        // Returns true if the url is a valid https calendar URL (webcal is normalized to https first).
        private static bool IsCalendarUrl(string url)
        {
            string probe = ToHttps(url);
            if (!Uri.TryCreate(probe, UriKind.Absolute, out Uri uri)) return false;
            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        private static string ToHttps(string url)
        {
            url = (url ?? string.Empty).Trim();
            if (!url.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase)) return url;
            return "https://" + url.Substring("webcal://".Length);
        }

        /// <summary>
        /// Runs after Awake, so the button starts disabled while the name is still empty.
        /// </summary>
        void Start()
        {
            UpdateAddButton();
        }

        void OnNameChanged(string newName)
        {
            _name = newName;
            UpdateAddButton();
        }

        void OnUrlChanged(string newUrl)
        {
            _url = newUrl;
            UpdateAddButton();
        }

        void OnStudentIdChanged(string newId)
        {
            _studentId = newId;
            // Editing the id clears a stale format error from a previous Add attempt.
            if (_adeErrorLabel != null) _adeErrorLabel.gameObject.SetActive(false);
            UpdateAddButton();
        }

        void OnModeAdeChanged(bool isOn)
        {
            ApplyMode();
        }

        void OnToggleChanged(bool value)
        {
            _pendingEnabled = value;
            // The enabled flag does not affect validity, so this call leaves the button state as
            // it was.
            UpdateAddButton(); // even though color isn't involved, keeps Add-button consistent
        }

        void OnColorChanged(FieldLabeledColor field, Color color)
        {
            _pendingColorHex = UtilsColor.ToHTML(color);
            UpdateAddButton(); // something in the view changed → keep the button state fresh
        }

        void OnAddClicked()
        {
            // Both paths must produce finalUrl before the shared provider and invoke steps run.
            string finalUrl;
            CalendarSource.Provider providerEnum;

            if (IsAdeMode)
            {
                string id = (_studentId ?? string.Empty).Trim();
                if (!IsStudentIdValid(id))
                {
                    if (_adeErrorLabel != null)
                    {
                        _adeErrorLabel.text = LangManager.L.Get("PopupAddAgendaSource_AdeError_Format");
                        _adeErrorLabel.gameObject.SetActive(true);
                    }
                    // Returning here keeps the popup open with the error visible.
                    return;
                }
                finalUrl = BuildAdeUrl(id);
            }
            else
            {
                finalUrl = ToHttps(_inputUrl.text);
                // In URL mode an invalid URL makes the click do nothing, with no message shown.
                if (!IsCalendarUrl(finalUrl)) return;
            }

            providerEnum = CalendarSource.Provider.ICS;
            // Provider names are matched case-insensitively.
            System.Enum.TryParse(_inputProvider.text, true, out providerEnum);
            // The name comes from the input field text rather than the _name copy.
            onSourceAdded?.Invoke(this, _inputName.text, providerEnum, finalUrl);

            ClosePopup();
        }

        /// <summary>
        /// Fills &lt;RESOURCE_ID&gt; with the id and the two &lt;YYYY-MM-DD&gt; placeholders with
        /// the academic-year range; a non-empty AdeUrlTemplate from the mobile config replaces the
        /// built-in template.
        /// </summary>
        private static string BuildAdeUrl(string studentId)
        {
            // Template from the config manager, with a built-in fallback.
            string template = "https://ade.campus.example/jsp/custom/modules/plannings/anonymous_cal.jsp?projectId=1&resources=<RESOURCE_ID>&calType=ical&firstDate=<YYYY-MM-DD>&lastDate=<YYYY-MM-DD>";
            if (AppManager.instance != null && AppManager.instance.configManager != null
                && AppManager.instance.configManager.mobile != null
                && !string.IsNullOrEmpty(AppManager.instance.configManager.mobile.AdeUrlTemplate))
            {
                template = AppManager.instance.configManager.mobile.AdeUrlTemplate;
            }

            string url = template.Replace("<RESOURCE_ID>", studentId);

            // firstDate: current academic year start (1st Aug); lastDate: 1st Aug of next year + 1 month.
            DateTime today = DateTime.Today;
            // August or later counts as the current year's academic year; in March of year Y,
            // startYear is Y−1, firstDate is 1 August Y−1 and lastDate is 1 September Y.
            int startYear = today.Month >= 8 ? today.Year : today.Year - 1;
            DateTime firstDate = new DateTime(startYear, 8, 1);
            DateTime lastDate = firstDate.AddYears(1).AddMonths(1);

            // The two calls fill the first placeholder with the start date and the next remaining
            // one with the end date; a template with a single placeholder keeps only the start
            // date.
            url = ReplaceFirst(url, "<YYYY-MM-DD>", firstDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            url = ReplaceFirst(url, "<YYYY-MM-DD>", lastDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            return url;
        }

        /// <summary>
        /// Replaces only the first ordinal match and returns the string unchanged when the needle
        /// is absent.
        /// </summary>
        private static string ReplaceFirst(string s, string needle, string repl)
        {
            int i = s.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return s;
            return s.Substring(0, i) + repl + s.Substring(i + needle.Length);
        }
    }
}
