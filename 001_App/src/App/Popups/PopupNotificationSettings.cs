/*
 * Shows one row per notification type, each with a toggle, a localized label, a hint naming its
 * delivery channels and optionally a time field and a days-ahead slider, all read from and written
 * to NotificationsManager. Awake wires each control once, with the row's type captured in the
 * listener. OnEnable first fills the controls from the cached state; when a user token exists, it
 * then locks the toggles while NotificationsManager.FetchFromBackend runs and refills them
 * afterwards. Control changes are written through immediately, while OK runs the recurring
 * seven-day resync before closing. OnDestroy strips the row and button listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.UI;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LangManager = ExternalTools.LangManager;

namespace App.Popups
{
    // Popup "Notifications" ouverte depuis Parameters. Liste les notifications
    // avec un toggle chacune, suivi d'un bouton "Ouvrir les paramètres système"
    // et d'un bouton "OK".
    public class PopupNotificationSettings : Popup
    {
        /// <summary>
        /// Inspector-set row for one notification type; any of its UI references may be null, and
        /// every use checks before touching one.
        /// </summary>
        [Serializable]
        public struct Row
        {
            public NotificationsManager.Type type;
            public SkinnedToggleIcon skinnedToggle;
            public TextMeshProUGUI mechanismHint;
            public FieldLabeledTime timeField;
            public Slider daysAheadSlider;
            public TextMeshProUGUI daysAheadLabel;
        }

        [Header("PopupNotificationSettings")]
        [SerializeField]
        private List<Row> _rows = new List<Row>();

        [SerializeField]
        private GameObject _osPermissionWarning;
        [SerializeField]
        private Button _openOsSettingsButton;
        [SerializeField]
        private Button _okButton;

        // -- Lifecycle --

        protected override void Awake()
        {
            base.Awake();
            foreach (Row row in _rows)
            {
                if (row.skinnedToggle == null || row.skinnedToggle.toggle == null)
                    continue;

                // Copied into a local so each lambda holds this row's type value.
                var capturedType = row.type;
                row.skinnedToggle.toggle.onValueChanged.AddListener((v) => OnToggleChanged(capturedType, v));

                if (row.timeField != null && NotificationsManager.HasConfigurableTime(row.type))
                {
                    var mins = NotificationsManager.GetScheduledMinutes(row.type);
                    // Stored minutes become seconds for the field, e.g. 510 minutes gives 30600
                    // seconds.
                    row.timeField.InitTime(mins * 60f, transform, false, true);
                    row.timeField.onTimeChanged.AddListener((s) => OnTimeChanged(capturedType, s));
                }

                if (row.daysAheadSlider != null && NotificationsManager.HasConfigurableDaysAhead(row.type))
                {
                    // Slider entier 1..7
                    row.daysAheadSlider.wholeNumbers = true;
                    row.daysAheadSlider.minValue = 1f;
                    row.daysAheadSlider.maxValue = 7f;
                    // The stored value is loaded without firing onValueChanged.
                    row.daysAheadSlider.SetValueWithoutNotify(NotificationsManager.GetScheduledDaysAhead(row.type));
                    // Row is a struct, so this copies its references; the handler uses the copy to
                    // update this row's days label.
                    Row capturedRow = row;
                    row.daysAheadSlider.onValueChanged.AddListener((v) => OnDaysAheadChanged(capturedType, capturedRow, v));
                }
            }

            if (_openOsSettingsButton != null)
                _openOsSettingsButton.onClick.AddListener(NotificationsManager.OpenOsSettings);

            if (_okButton != null)
                _okButton.onClick.AddListener(OnOkClicked);
        }

        protected override void OnDestroy()
        {
            // Clears every listener on the row controls, not only those added in Awake, whereas
            // the two buttons remove just their own handler.
            foreach (Row row in _rows)
            {
                if (row.skinnedToggle != null && row.skinnedToggle.toggle != null)
                    row.skinnedToggle.toggle.onValueChanged.RemoveAllListeners();
                if (row.timeField != null)
                    row.timeField.onTimeChanged.RemoveAllListeners();
                if (row.daysAheadSlider != null)
                    row.daysAheadSlider.onValueChanged.RemoveAllListeners();
            }
            if (_openOsSettingsButton != null)
                _openOsSettingsButton.onClick.RemoveListener(NotificationsManager.OpenOsSettings);
            if (_okButton != null)
                _okButton.onClick.RemoveListener(OnOkClicked);
            base.OnDestroy();
        }

        // Au reopen : on rafraichit depuis le backend. Tant que la requete est
        // en cours, les toggles sont desactives.
        private void OnEnable()
        {
            // Fills the controls at once from cached state, so values show before any backend
            // reply.
            RefreshFromState();

            // If the app manager, user manager or token is missing, nothing is fetched and the
            // cached state stays shown.
            var token = App.Managers.AppManager.instance?.userManager?.token;
            if (!string.IsNullOrEmpty(token))
                StartCoroutine(FetchAndRefresh(token));
        }

        private IEnumerator FetchAndRefresh(string token)
        {
            // Only toggles are locked; time fields and sliders stay usable during the fetch.
            SetTogglesInteractable(false);
            yield return NotificationsManager.FetchFromBackend(token);
            SetTogglesInteractable(true);
            // Reapplying after the fetch also resets the time fields and sliders to the fetched
            // values.
            RefreshFromState();
        }

        private void SetTogglesInteractable(bool value)
        {
            foreach (Row row in _rows)
            {
                if (row.skinnedToggle != null && row.skinnedToggle.toggle != null)
                    row.skinnedToggle.toggle.interactable = value;
            }
        }

        // -- UI refresh --

        private void RefreshFromState()
        {
            foreach (Row row in _rows)
            {
                // The enabled state also decides whether the row's time field and slider can be
                // edited.
                bool enabled = NotificationsManager.IsEnabled(row.type);

                if (row.skinnedToggle != null && row.skinnedToggle.toggle != null)
                    row.skinnedToggle.toggle.SetIsOnWithoutNotify(enabled);

                if (row.skinnedToggle != null && row.skinnedToggle.label != null)
                    row.skinnedToggle.label.text = LangManager.L.Get("NotificationSettings_" + row.type + "_Label");

                if (row.mechanismHint != null)
                    row.mechanismHint.text = MechanismHint(NotificationsManager.GetMechanism(row.type));

                if (row.timeField != null)
                {
                    if (NotificationsManager.HasConfigurableTime(row.type))
                        row.timeField.SetTime(NotificationsManager.GetScheduledMinutes(row.type) * 60f);
                    // The time field's interactability follows the toggle even when the type has
                    // no configurable time.
                    row.timeField.SetInteractable(enabled);
                }

                if (row.daysAheadSlider != null && NotificationsManager.HasConfigurableDaysAhead(row.type))
                {
                    int days = NotificationsManager.GetScheduledDaysAhead(row.type);
                    row.daysAheadSlider.SetValueWithoutNotify(days);
                    row.daysAheadSlider.interactable = enabled;
                    UpdateDaysAheadLabel(row, days);
                }
            }

            if (_osPermissionWarning != null)
                _osPermissionWarning.SetActive(!NotificationsManager.HasOsPermission());
        }

        private void OnToggleChanged(NotificationsManager.Type type, bool value)
        {
            // The value is saved first; then every row with this type gets its time field and
            // slider enabled state updated, so several rows can share a type.
            NotificationsManager.SetEnabled(type, value);

            foreach (Row row in _rows)
            {
                if (row.type != type)
                    continue;
                if (row.timeField != null)
                    row.timeField.SetInteractable(value);
                if (row.daysAheadSlider != null)
                    row.daysAheadSlider.interactable = value;
            }

            // Le flag BrightLightAlert pilote aussi l'AmbientLightDetector.
            if (type == NotificationsManager.Type.BrightLightAlert)
            {
                // If the app manager or detector is missing, nothing more is done; the setting is
                // still saved above.
                var detector = AppManager.instance?.brightLightDetector;
                if (detector != null)
                {
                    if (value)
                        detector.RequestActive("alert");
                    else
                        detector.RequestInactive("alert");
                }
            }
        }

        private void OnTimeChanged(NotificationsManager.Type type, float timeInSecond)
        {
            // Seconds are rounded to the nearest minute, e.g. 30630 s is 510.5, which
            // Mathf.RoundToInt turns into 510 because ties go to the even number.
            int minutes = Mathf.RoundToInt(timeInSecond / 60f);
            NotificationsManager.SetScheduledMinutes(type, minutes);
        }

        private void OnDaysAheadChanged(NotificationsManager.Type type, Row row, float value)
        {
            // The whole-number slider keeps values in 1..7, so rounding only turns the float into
            // an int.
            int days = Mathf.RoundToInt(value);
            NotificationsManager.SetScheduledDaysAhead(type, days);
            UpdateDaysAheadLabel(row, days);
        }

        private static void UpdateDaysAheadLabel(Row row, int days)
        {
            if (row.daysAheadLabel == null)
                return;
            var template = LangManager.L.Get("NotificationSettings_" + row.type + "_DaysAhead");
            // Every %DAYS% in the localized template is replaced by the number, e.g. 3.
            row.daysAheadLabel.text = template.Replace("%DAYS%", days.ToString());
        }

        private static string MechanismHint(NotificationsManager.Channel ch)
        {
            // Channel is read as bit flags: each set bit adds its label in the fixed order Popup,
            // System, Push, joined by " + "; with no bits set the hint is an empty string.
            var parts = new List<string>();
            if ((ch & NotificationsManager.Channel.Popup) != 0) parts.Add(LangManager.L.Get("NotificationSettings_Channel_Popup"));
            if ((ch & NotificationsManager.Channel.Local) != 0) parts.Add(LangManager.L.Get("NotificationSettings_Channel_System"));
            if ((ch & NotificationsManager.Channel.Push) != 0)  parts.Add(LangManager.L.Get("NotificationSettings_Channel_Push"));
            return string.Join(" + ", parts);
        }

        private void OnOkClicked()
        {
            // Resynchronise les notifications locales à 7 jours à partir de
            // la dernière configuration (toggle on/off + heure + jours).
            NotificationsManager.RefreshRecurring7Days();
            ClosePopup();
        }
    }
}
