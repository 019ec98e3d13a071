/*
 * Loads the user's assistant preferences from the server, lets toggles, the period tab strip and
 * two sliders edit a local copy, then sends that copy back when Save is clicked. Awake wires the
 * listeners and builds the period tabs, and Start launches the fetch coroutine. When the fetch
 * returns, PopulateUI pushes the values into the controls while _suppressEvents is set, so those
 * programmatic changes are not written back. Toggle and tab handlers update _editing as soon as
 * they fire, but slider values are only read at save time. The patch response then replaces
 * _editing and redraws the controls.
 */
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.App.Menus;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Reflective;
using App.UI;
using App.WebServices;
using App.Menus;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Menu where the user tunes the behavior of the assistant: activation,
/// form of address, style (warmth, encouragement), default period and
/// indicator sharing.
/// </summary>
public class MenuReflectivePrefs : Menu
{
    //----------------------------------------------------------------
    #region Fields

    [Header("Controls — wire in inspector")]
    [SerializeField] private Toggle                   _enabledToggle;
    /// <summary>
    /// Both address toggles edit the single addressForm field; see the handlers for how the pair
    /// stays consistent.
    /// </summary>
    [SerializeField] private Toggle                   _addressTuToggle;   // "Tu"
    [SerializeField] private Toggle                   _addressVousToggle; // "Vous"
    [SerializeField] private FieldLabeledSlider       _warmthSlider;
    [SerializeField] private FieldLabeledSlider       _encouragementSlider;
    [SerializeField] private ScrollBase               _periodScrollBase;
    [SerializeField] private Toggle                   _shareIndicatorsToggle;
    [SerializeField] private Button                   _saveButton;
    [SerializeField] private TextMeshProUGUI          _frozenNoticeLabel;

    /// <summary>
    /// Working copy behind every control. It starts as a default ReflectivePrefs, so if the fetch
    /// fails the screen shows defaults and a later save sends them.
    /// </summary>
    private ReflectivePrefs _editing = new ReflectivePrefs();
    // True while we load the values from the server: we don't react to the
    // toggles being changed programmatically.
    private bool _suppressEvents = false;
    private MenuWidget_Top _top;

    #endregion

    //----------------------------------------------------------------
    #region Inherited

    protected override void Awake()
    {
        base.Awake();
        // Passing true also finds the top widget when it is inactive at Awake.
        _top = this.GetComponentInChildren<MenuWidget_Top>(true);
        if (_top != null)
        {
            _top.onBackClicked += OnBackClicked;
        }

        // Wire the toggles.
        if (_enabledToggle != null)
        {
            // Each listener added here has a matching removal in OnDestroy.
            _enabledToggle.onValueChanged.AddListener(OnEnabledChanged);
        }
        if (_addressTuToggle != null)
        {
            _addressTuToggle.onValueChanged.AddListener(OnAddressTuChanged);
        }
        if (_addressVousToggle != null)
        {
            _addressVousToggle.onValueChanged.AddListener(OnAddressVousChanged);
        }
        if (_shareIndicatorsToggle != null)
        {
            _shareIndicatorsToggle.onValueChanged.AddListener(OnShareIndicatorsChanged);
        }

        // Period picker.
        InitPeriodTabs();

        if (_saveButton != null)
        {
            _saveButton.onClick.AddListener(OnSaveClicked);
        }
        if (_frozenNoticeLabel != null)
        {
            _frozenNoticeLabel.text = LangManager.L.Get("MenuReflectivePrefs_FrozenNotice");
        }
    }

    protected override void OnDestroy()
    {
        if (_top != null)
        {
            _top.onBackClicked -= OnBackClicked;
        }
        if (_enabledToggle != null)
        {
            _enabledToggle.onValueChanged.RemoveListener(OnEnabledChanged);
        }
        if (_addressTuToggle != null)
        {
            _addressTuToggle.onValueChanged.RemoveListener(OnAddressTuChanged);
        }
        if (_addressVousToggle != null)
        {
            _addressVousToggle.onValueChanged.RemoveListener(OnAddressVousChanged);
        }
        if (_shareIndicatorsToggle != null)
        {
            _shareIndicatorsToggle.onValueChanged.RemoveListener(OnShareIndicatorsChanged);
        }
        if (_periodScrollBase != null)
        {
            _periodScrollBase.ResetZones();
        }
        if (_saveButton != null)
        {
            // This clears every listener on the button, not only OnSaveClicked.
            _saveButton.onClick.RemoveAllListeners();
        }
        base.OnDestroy();
    }

    #endregion

    //----------------------------------------------------------------
    #region Period picker

    private void InitPeriodTabs()
    {
        if (_periodScrollBase == null) return;
        // Each tab id is the period's API string. PopulateUI selects a tab by that same string,
        // and OnPeriodElemClicked parses it back with FromApiString, so ids and parsing must stay
        // in step. Labels come from localization keys, and the list order is the display order.
        List<IScrollElem> elems = new List<IScrollElem>
        {
            new ScrollTabElem(ReflectivePeriod.Day.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.Day.ToLocKey()), null),
            new ScrollTabElem(ReflectivePeriod.Week.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.Week.ToLocKey()), null),
            new ScrollTabElem(ReflectivePeriod.Month.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.Month.ToLocKey()), null),
            new ScrollTabElem(ReflectivePeriod.SixMonths.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.SixMonths.ToLocKey()), null),
            new ScrollTabElem(ReflectivePeriod.Year.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.Year.ToLocKey()), null),
        };
        // OnPeriodElemClicked becomes the click callback for every tab.
        _periodScrollBase.InitElems(elems, OnPeriodElemClicked);
    }

    private void OnBackClicked()
    {
        Back();
    }

    #endregion

    //----------------------------------------------------------------
    #region Data

    protected override void Start()
    {
        base.Start();
        StartCoroutine(FetchEnum());
    }

    private IEnumerator FetchEnum()
    {
        // Input is locked for the request, and Unlock runs right after Run finishes, whether the
        // request failed or not.
        AppManager.instance.Lock(this, false, 1.5f);
        WebServiceApiReflectivePrefsGet ws =
            new WebServiceApiReflectivePrefsGet(AppManager.instance.userManager.token);
        yield return ws.Run(0);
        AppManager.instance.Unlock(this);

        // Even on failure the controls are filled from _editing, so they show the current values
        // rather than the prefab's.
        if (ws.hasFailed)
        {
            PopulateUI(_editing);
            yield break;
        }

        Dictionary<string, object> data = null;
        // Any parse exception is swallowed and treated like no data, which falls back to a default
        // ReflectivePrefs.
        try { data = ws.GetResultAsDic(); } catch { data = null; }
        _editing = data != null ? new ReflectivePrefs(data) : new ReflectivePrefs();
        PopulateUI(_editing);
    }

    private IEnumerator SaveEnum()
    {
        AppManager.instance.Lock(this, false, 1.5f);
        WebServiceApiReflectivePrefsPatch ws =
            new WebServiceApiReflectivePrefsPatch(
                AppManager.instance.userManager.token,
                _editing.ToApiDict());
        yield return ws.Run(0);
        AppManager.instance.Unlock(this);

        // On failure _editing keeps the user's edits, so Save can be pressed again without
        // re-entering anything.
        if (ws.hasFailed)
        {
            // Keep the user on the page; show a small info popup.
            PopupInfo popup = AppManager.instance.popupManager
                .OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            if (popup != null)
            {
                popup.SetTitle(null);
                popup.SetBody(LangManager.L.Get("ReflectiveError_Generic"));
            }
            yield break;
        }
        // Refresh the UI from the saved state (server is canonical).
        Dictionary<string, object> data = null;
        try { data = ws.GetResultAsDic(); } catch { data = null; }
        // If the response can't be read, _editing and the controls keep the user's values
        // unchanged.
        if (data != null)
        {
            _editing = new ReflectivePrefs(data);
            PopulateUI(_editing);
        }
    }

    private void PopulateUI(ReflectivePrefs prefs)
    {
        // Setting isOn fires onValueChanged, so the flag must be raised first. The finally clears
        // it even if a setter throws; otherwise every later user change would be ignored.
        _suppressEvents = true;
        try
        {
            if (_enabledToggle != null)
            {
                _enabledToggle.isOn = prefs.enabled;
            }
            if (_addressTuToggle != null)
            {
                // Both toggles are derived from the same field, so at most one is on. A value
                // other than Tu or Vous leaves both off.
                _addressTuToggle.isOn = (prefs.addressForm == ReflectiveAddressForm.Tu);
            }
            if (_addressVousToggle != null)
            {
                _addressVousToggle.isOn = (prefs.addressForm == ReflectiveAddressForm.Vous);
            }
            if (_warmthSlider != null)
            {
                // The sliders have no listener here; these values are read back only in
                // OnSaveClicked.
                _warmthSlider.SetValue(prefs.warmth);
            }
            if (_encouragementSlider != null)
            {
                _encouragementSlider.SetValue(prefs.encouragement);
            }
            if (_shareIndicatorsToggle != null)
            {
                _shareIndicatorsToggle.isOn = prefs.sendIndicatorSummary;
            }
            if (_periodScrollBase != null)
            {
                // Selects the tab whose id matches the default period's API string.
                _periodScrollBase.SetElemSelected(prefs.defaultPeriod.ToApiString(), false);
            }
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    #endregion

    //----------------------------------------------------------------
    #region Events

    private void OnEnabledChanged(bool value)
    {
        if (_suppressEvents) return;
        _editing.enabled = value;
    }

    private void OnShareIndicatorsChanged(bool value)
    {
        if (_suppressEvents) return;
        _editing.sendIndicatorSummary = value;
    }

    private void OnAddressTuChanged(bool value)
    {
        if (_suppressEvents) return;
        // Only the toggle that turns on writes the field, and the one turning off reports false
        // and is ignored. Switching from Tu to Vous therefore ends on Vous whichever event fires
        // first.
        if (value) _editing.addressForm = ReflectiveAddressForm.Tu;
    }

    private void OnAddressVousChanged(bool value)
    {
        if (_suppressEvents) return;
        if (value) _editing.addressForm = ReflectiveAddressForm.Vous;
    }

    private void OnPeriodElemClicked(IScrollElem elem)
    {
        if (_suppressEvents) return;
        // Null elements and empty ids are ignored. Otherwise the tab id is mapped back to a
        // period.
        if (elem == null || string.IsNullOrEmpty(elem.id)) return;
        _editing.defaultPeriod = ReflectivePeriodExtensions.FromApiString(elem.id);
    }

    private void OnSaveClicked()
    {
        // Sliders use float; clamp into [0;100].
        if (_warmthSlider != null)
        {
            // The cast truncates before clamping: 73.8 gives 73, 120.5 gives 120 and then 100, and
            // -3.2 gives -3 and then 0.
            _editing.warmth = Mathf.Clamp((int)_warmthSlider.Value, 0, 100);
        }
        if (_encouragementSlider != null)
        {
            _editing.encouragement = Mathf.Clamp((int)_encouragementSlider.Value, 0, 100);
        }
        StartCoroutine(SaveEnum());
    }

    #endregion
}
