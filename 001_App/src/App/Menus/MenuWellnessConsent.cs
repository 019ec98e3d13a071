namespace App.Menus
{
    using App.Managers;
    using App.Popups;
    using App.Wellness;
    using App.WebServices;
    using ExternalTools.LangManager;
    using System.Collections;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    // Lets the user choose which wellness indicators may be collected.
    // The consent fetched from the server is also pushed to UserManager.
    public class MenuWellnessConsent : Menu
    {
        // One toggle per wellness indicator. A toggle left unbound is
        // simply ignored.
        [Header("MenuWellnessConsent — wire by name in inspector")]
        [SerializeField] private Toggle _activityTypeToggle;
        /// <summary>
        /// The six toggles are bound to their server indicator names in Awake, so renaming a field
        /// here does not change what is sent.
        /// </summary>
        [SerializeField] private Toggle _activityQualityToggle;
        [SerializeField] private Toggle _feelingsToggle;
        [SerializeField] private Toggle _energyToggle;
        [SerializeField] private Toggle _usageToggle;
        [SerializeField] private Toggle _tasksCompletionToggle;
        [SerializeField] private Button _saveButton;
        [SerializeField] private TextMeshProUGUI _statusLabel;

        private MenuWidget_Top _top;
        private WellnessConsent _server;    // last value returned by the API
        // Editing buffer — toggles mutate this. The diff against _server is
        // pushed on Save. Back while they're different → confirm popup.
        // After a successful Save _server := the saved values.
        private WellnessConsent _editing;
        /// <summary>
        /// Guards OnSaveClicked so a second tap during the PATCH cannot start a parallel save; it
        /// is cleared again on every activation.
        /// </summary>
        private bool _saving;

        protected override void Awake()
        {
            base.Awake();
            // Back handling depends on this child; without a MenuWidget_Top the menu has no back
            // route of its own.
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) _top.onBackClicked += OnBackClicked;

            if (_saveButton != null)
            {
                _saveButton.onClick.AddListener(OnSaveClicked);
                // Hidden until the first toggle makes the buffer differ from the server copy.
                _saveButton.gameObject.SetActive(false);
            }
            if (_statusLabel != null) _statusLabel.gameObject.SetActive(false);
            WireToggle(_activityTypeToggle,        "activity_type");
            WireToggle(_activityQualityToggle,     "activity_quality");
            WireToggle(_feelingsToggle,            "feelings");
            WireToggle(_energyToggle,              "energy");
            WireToggle(_usageToggle,               "usage");
            WireToggle(_tasksCompletionToggle,     "tasks_completion");
        }

        protected override void OnDestroy()
        {
            if (_top != null) _top.onBackClicked -= OnBackClicked;
            if (_saveButton != null) _saveButton.onClick.RemoveListener(OnSaveClicked);
            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();
            // Fetched once per menu instance in Start, not per activation, so reopening shows the
            // last loaded or saved state.
            StartCoroutine(FetchEnum());
        }

        protected override void Activation()
        {
            base.Activation();
            _saving = false;
            // Portrait-only menu.
            if (AppManager.instance != null && AppManager.instance.orientationManager != null)
                AppManager.instance.orientationManager.DisableLandscapeOrientation();
        }

        // Tap on the top-bar back: if the player has unsaved edits, route
        // through the confirm popup; otherwise close immediately. The
        // popup's onValidPopup runs Back().
        private void OnBackClicked()
        {
            if (!HasUnsavedChanges()) { Back(); return; }
            // The popup wires Back onto onValidPopup; dismissing it any other way keeps the menu
            // and its edits open.
            var popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            popup.SetTitle(L.Get("MenuWellnessConsent_QuitConfirm_Title"));
            popup.SetBody(L.Get("MenuWellnessConsent_QuitConfirm_Body"));
            popup.onValidPopup += Back;
        }

        // True when the in-memory buffer diverges from the last server
        // round-trip — i.e. the user toggled a checkbox without saving
        // it. Drives the back-button confirm and the visibility of the
        // Save button.
        private bool HasUnsavedChanges()
        {
            // A null buffer (fetch failed or not finished) counts as no changes, so Back closes at
            // once and Save stays hidden.
            return _editing != null && _editing.DiffAgainst(_server).Count > 0;
        }

        private void RefreshSaveButton()
        {
            if (_saveButton != null) _saveButton.gameObject.SetActive(HasUnsavedChanges());
        }

        // Each toggle just mutates the in-memory _editing buffer — no
        // server write yet. The Save button (hidden until the buffer
        // diverges from _server) ships the diff in a single PATCH.
        private void WireToggle(Toggle t, string indicatorName)
        {
            if (t == null) return;
            t.onValueChanged.AddListener(delegate (bool v)
            {
                // Before the fetch completes _editing is null and the toggle change is dropped,
                // not queued.
                if (_editing != null) _editing.SetEnabled(indicatorName, v);
                RefreshSaveButton();
            });
        }

        private IEnumerator FetchEnum()
        {
            AppManager.instance.Lock(this, false, 1.5f);
            var ws = new WebServiceApiWellnessConsentGet(AppManager.instance.userManager.token);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            Dictionary<string, object> resp = null;
            if (!ws.hasFailed)
            {
                // A parse failure is handled exactly like a network failure.
                try { resp = ws.GetResultAsDic(); } catch { resp = null; }
            }
            if (resp == null)
            {
                // Both copies are cleared so Save and the diff check stay inert until a later
                // fetch succeeds.
                _server = null;
                _editing = null;
                SetTogglesInteractable(false);
                RefreshSaveButton();
                ShowStatus(L.Get("Social_Error_Generic"));
                yield break;
            }
            SetTogglesInteractable(true);
            // Two separate instances from the same response, so editing one never moves the other.
            _server = new WellnessConsent(resp);
            _editing = new WellnessConsent(resp);
            PopulateUI();
            RefreshSaveButton();
            // UserManager gets the server copy, never the unsaved buffer.
            AppManager.instance.userManager.UpdateWellnessConsent(_server);
        }

        private void PopulateUI()
        {
            SetToggle(_activityTypeToggle,    _editing.IsEnabled("activity_type"));
            SetToggle(_activityQualityToggle, _editing.IsEnabled("activity_quality"));
            SetToggle(_feelingsToggle,        _editing.IsEnabled("feelings"));
            SetToggle(_energyToggle,          _editing.IsEnabled("energy"));
            SetToggle(_usageToggle,           _editing.IsEnabled("usage"));
            SetToggle(_tasksCompletionToggle, _editing.IsEnabled("tasks_completion"));
        }

        private void SetTogglesInteractable(bool value)
        {
            foreach (var t in new[] { _activityTypeToggle, _activityQualityToggle, _feelingsToggle, _energyToggle, _usageToggle, _tasksCompletionToggle })
                if (t != null) t.interactable = value;
        }

        private static void SetToggle(Toggle t, bool value)
        {
            if (t == null) return;
            // Without-notify, so populating does not run the toggle listeners and mark the buffer
            // dirty.
            t.SetIsOnWithoutNotify(value);
        }

        // Save → send only the fields the user has flipped (DiffAgainst)
        // and keep a full copy of the edited values to adopt as the new
        // server state. Empty diff means nothing to send: just confirm.
        private void OnSaveClicked()
        {
            if (_editing == null || _server == null || _saving) return;
            var diff = _editing.DiffAgainst(_server);
            if (diff.Count == 0)
            {
                ShowStatus(L.Get("MenuWellnessConsent_Saved"));
                return;
            }

            // Rebuilt from AllNames rather than reusing _editing, so later toggles during the
            // request cannot alter what becomes _server.
            var sent = new WellnessConsent(new Dictionary<string, object>());
            foreach (var name in WellnessConsent.AllNames)
                sent.SetEnabled(name, _editing.IsEnabled(name));
            StartCoroutine(SaveEnum(diff, sent));
        }

        private IEnumerator SaveEnum(Dictionary<string, object> diff, WellnessConsent sent)
        {
            _saving = true;
            AppManager.instance.Lock(this, false, 1.5f);
            var ws = new WebServiceApiWellnessConsentPatch(AppManager.instance.userManager.token, diff);
            yield return ws.Run();
            AppManager.instance.Unlock(this);
            _saving = false;

            if (ws.hasFailed)
            {
                ShowStatus(L.Get("Social_Error_Generic"));
                yield break;
            }
            // Only reached on success; on failure _server is unchanged and the edits stay pending
            // with Save still visible.
            _server = sent;
            AppManager.instance.userManager.UpdateWellnessConsent(_server);
            RefreshSaveButton();
            ShowStatus(L.Get("MenuWellnessConsent_Saved"));
        }

        private void ShowStatus(string text)
        {
            if (_statusLabel == null) return;
            _statusLabel.text = text;
            _statusLabel.gameObject.SetActive(true);
        }
    }
}
