/*
 * Lets the user edit their energy settings: a daily maximum typed into an input field, sliders for
 * the maximum per event, the daily and weekly alert thresholds and optional pause reminders, and
 * an agenda display toggle. Start loads the stored settings into two sets of fields: the values at
 * load or last save, and the values being edited. Each control handler updates the edited set and
 * shows the save container, which also serves as the unsaved-changes flag. A change to the daily
 * maximum rescales the other sliders and, after a short delay in Update, redraws today's graph and
 * gauge from the edited values. Saving sends a snapshot to a web service, and leaving with unsaved
 * changes asks for confirmation and then restores the loaded values.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using App.WebServices;
using App.Managers;
using App.Popups;
using App.Guides;
using ExternalTools;
using LangManager = ExternalTools.LangManager;

public class MenuWidgetMyEnergy : MenuWidgetBase
{
    [Header("MenuWidgetMyEnergy")]
    [SerializeField] private SkinnedInputFieldLabel _maxPerDayInput;
    [SerializeField] private TextMeshProUGUI _maxPerEventLabel;
    [SerializeField] private Slider _maxPerEventSlider;
    [SerializeField] private TextMeshProUGUI _alertThresholdPerDayLabel;
    [SerializeField] private Slider _alertThresholdPerDaySlider;
    [SerializeField] private TextMeshProUGUI _alertThresholdPerWeekLabel;
    [SerializeField] private Slider _alertThresholdPerWeekSlider;
    [SerializeField] private TextMeshProUGUI _pauseRemindersLabel;
    [SerializeField] private Slider _pauseRemindersSlider;
    [SerializeField] private GameObject _saveContainer;
    [SerializeField] private Button _saveButton;
    [SerializeField] private Toggle _displayToggle;
    [SerializeField] private Image _energyGauge;
    [SerializeField] private EnergyGraphView _graph;

    /// <summary>
    /// Values from Start or the last successful save; ConfirmQuit writes them back when the user
    /// leaves without saving.
    /// </summary>
    private int _initAlertThresholdPerDay;
    private int _initAlertThresholdPerWeek;
    private int _initPauseRemindersPerDay;
    private int _initMaxPerDayEnergy = 10;
    private int _initMaxPerEventEnergy = 10;
    private bool _initDisplayInAgenda;

    /// <summary>
    /// Values as currently edited in the controls; the graph refresh and the save request read
    /// these.
    /// </summary>
    private int _maxPerDayEnergy = 10;
    private int _maxPerEventEnergy = 10;
    private int _alertThresholdPerDay;
    private int _alertThresholdPerWeek;
    private int _pauseRemindersPerDay;
    private bool _displayInAgenda;

    /// <summary>
    /// Debounce for the graph refresh: OnMaxPerDayChanged sets the flag and the time, and Update
    /// redraws once more than 0.3 seconds have passed since the latest change.
    /// </summary>
    private bool _needToUpdateVisuals = false;
    private float _startDelayToUpdateVisuals;

    protected override void Awake()
    {
        base.Awake();

        GuideAnchors.Register(this, "Gauge", _energyGauge, _graph);
        GuideAnchors.Register(this, "Limits", _maxPerDayInput, _alertThresholdPerDaySlider);
        GuideAnchors.Register(this, "Save", _saveButton);

        _graph.onGraphClicked += OnGraphClicked;

        _maxPerDayInput.inputField.contentType = TMP_InputField.ContentType.IntegerNumber;
        // Listening to onEndEdit means the value is checked and clamped once, when editing ends,
        // not on each keystroke.
        _maxPerDayInput.inputField.onEndEdit.AddListener(OnMaxPerDayInputCommitted);

        _maxPerEventSlider.onValueChanged.AddListener(OnMaxPerEventSliderChanged);
        _alertThresholdPerDaySlider.onValueChanged.AddListener(OnAlertThresholdPerDayChanged);
        _alertThresholdPerWeekSlider.onValueChanged.AddListener(OnAlertThresholdPerWeekChanged);
        // The pause reminders slider and its label are optional, and every use of them is guarded
        // by a null check.
        if (_pauseRemindersSlider != null)
            _pauseRemindersSlider.onValueChanged.AddListener(OnPauseRemindersChanged);

        _saveButton.onClick.AddListener(OnSaveClicked);
        _displayToggle.onValueChanged.AddListener(OnDisplayChanged);

        // These ranges are defaults; Start and OnMaxPerDayChanged replace the maximums of the
        // first three sliders based on the daily maximum.
        _maxPerEventSlider.wholeNumbers = true;
        _maxPerEventSlider.minValue = 3;
        _maxPerEventSlider.maxValue = 50;

        _alertThresholdPerDaySlider.wholeNumbers = true;
        _alertThresholdPerDaySlider.minValue = 0;
        _alertThresholdPerDaySlider.maxValue = 50;

        _alertThresholdPerWeekSlider.wholeNumbers = true;
        _alertThresholdPerWeekSlider.minValue = 0;
        _alertThresholdPerWeekSlider.maxValue = 350;

        if (_pauseRemindersSlider != null)
        {
            _pauseRemindersSlider.wholeNumbers = true;
            _pauseRemindersSlider.minValue = 0;
            _pauseRemindersSlider.maxValue = 10;
        }
    }

    protected override void Start()
    {
        base.Start();

        var settings = AppManager.instance.userManager.energySettings;
        _initMaxPerDayEnergy = settings.maxPerDay;
        _initMaxPerEventEnergy = settings.maxPerEvent;
        _initAlertThresholdPerDay = settings.thresholdPerDay;
        _initAlertThresholdPerWeek = settings.thresholdPerWeek;
        _initPauseRemindersPerDay = settings.pauseRemindersPerDay;
        _initDisplayInAgenda = settings.displayInAgenda;

        _maxPerDayEnergy = settings.maxPerDay;
        _maxPerEventEnergy = settings.maxPerEvent;
        _alertThresholdPerDay = settings.thresholdPerDay;
        _alertThresholdPerWeek = settings.thresholdPerWeek;
        _pauseRemindersPerDay = settings.pauseRemindersPerDay;
        _displayInAgenda = settings.displayInAgenda;

        _maxPerDayInput.SetLabel(LangManager.L.Get("MenuWidgetMyEnergy_MaxEnergyPerDay"));
        _maxPerDayInput.SetInputText(_maxPerDayEnergy.ToString());
        // The maximums follow the daily maximum with integer division: a daily maximum of 15 gives
        // a per-event maximum of 15, a daily threshold maximum of 7 and a weekly one of 105 / 2 =
        // 52.
        _maxPerEventSlider.maxValue = _maxPerDayEnergy;
        _alertThresholdPerDaySlider.maxValue = _maxPerDayEnergy / 2;
        _alertThresholdPerWeekSlider.maxValue = (_maxPerDayEnergy * 7) / 2;
        // Setting a slider value clamps it into the slider's range, and when it changes the
        // listener copies the rounded result into the edited field. A stored per-event value of 2
        // becomes 3 here.
        _maxPerEventSlider.value = _maxPerEventEnergy;
        _alertThresholdPerDaySlider.value = _alertThresholdPerDay;
        _alertThresholdPerWeekSlider.value = _alertThresholdPerWeek;
        if (_pauseRemindersSlider != null)
            _pauseRemindersSlider.value = _pauseRemindersPerDay;
        // This is hidden after the slider values are set, because their listeners show the save
        // container even though nothing has been edited yet.
        _saveContainer.SetActive(false);
        _displayToggle.SetValue(_displayInAgenda);

        UpdateMaxByEventLabel();
        UpdateAlertThersholdPerDayLabel();
        UpdateAlertThersholdPerWeekLabel();
        UpdatePauseRemindersLabel();

        // The graph stays hidden until UpdateGraphAndGauge has filled it with values.
        _graph.gameObject.SetActive(false);
        UpdateGraphAndGauge();
    }

    protected override void OnDestroy()
    {
        // Removes each listener added in Awake before the base teardown.
        _graph.onGraphClicked -= OnGraphClicked;
        _maxPerDayInput.inputField.onEndEdit.RemoveListener(OnMaxPerDayInputCommitted);
        _maxPerEventSlider.onValueChanged.RemoveListener(OnMaxPerEventSliderChanged);
        _alertThresholdPerDaySlider.onValueChanged.RemoveListener(OnAlertThresholdPerDayChanged);
        _alertThresholdPerWeekSlider.onValueChanged.RemoveListener(OnAlertThresholdPerWeekChanged);
        if (_pauseRemindersSlider != null)
            _pauseRemindersSlider.onValueChanged.RemoveListener(OnPauseRemindersChanged);
        _saveButton.onClick.RemoveListener(OnSaveClicked);
        _displayToggle.onValueChanged.RemoveListener(OnDisplayChanged);
        
        base.OnDestroy();
    }

    private void Update()
    {
        // Time.time is in seconds. The refresh runs on the first frame more than 0.3 s after the
        // latest daily maximum change, so several quick commits cause a single redraw.
        if (_needToUpdateVisuals && Time.time - _startDelayToUpdateVisuals > 0.3f)
        {
            _needToUpdateVisuals = false;
            _startDelayToUpdateVisuals = 0f;

            UpdateGraphAndGauge();
        }
    }

    /// <summary>
    /// Builds a one-day graph for today and fills the gauge. Only Start and debounced daily maximum
    /// changes call it, so slider edits alone don't redraw.
    /// </summary>
    private void UpdateGraphAndGauge()
    {
        UserEnergySettings energySettings = AppManager.instance.userManager.energySettings;

        // Copying the edited values onto the settings before the query makes the graph reflect
        // unsaved edits; ConfirmQuit undoes these writes if the user leaves without saving.
        energySettings.maxPerDay = _maxPerDayEnergy;
        energySettings.maxPerEvent = _maxPerEventEnergy;
        energySettings.displayInAgenda = _displayInAgenda;
        energySettings.thresholdPerDay = _alertThresholdPerDay;
        energySettings.thresholdPerWeek = _alertThresholdPerWeek;
        energySettings.pauseRemindersPerDay = _pauseRemindersPerDay;

        DateTime today = DateTime.Now.Date;
        DateTime firstDate = today;
        List<Vector2> values = AppManager.instance.calendarManager.GetValuesForGraphicFromItems(firstDate, CalendarManager.Period.Day, energySettings);

        _graph.InitValues(firstDate, values, CalendarManager.Period.Day);
        _graph.gameObject.SetActive(true);

        int maxEnergyPerDay = _maxPerDayEnergy;
        int totalEnergyToday = GetTotalEnergy(today, maxEnergyPerDay);
        // This uses float division. With a daily maximum of 10 and item energies summing to -4,
        // the total is 6 and the fill is 0.6; Image clamps fillAmount into 0 to 1.
        _energyGauge.fillAmount = (float)totalEnergyToday / maxEnergyPerDay;
    }

    /// <summary>
    /// Starts from the daily maximum and adds each non-null item's effective energy for the given
    /// day; a null list leaves the total at the maximum.
    /// </summary>
    int GetTotalEnergy(DateTime date, int energyMaxPerDay)
    {
        int totalEnergy = energyMaxPerDay;

        List<CalendarItem> itemList = AppManager.instance.calendarManager.GetItemsForDay(date);

        if (itemList != null)
        {
            itemList.Sort((a, b) => { return a.startDateWithOverride.CompareTo(b.startDateWithOverride); });

            foreach (var item in itemList)
            {
                if (item != null)
                {
                    totalEnergy += item.effectiveEnergy;
                }
            }
        }

        return totalEnergy;
    }

    void OnMaxPerDayInputCommitted(string raw)
    {
        // A parse failure, including empty text or a number too large for int, keeps the current
        // value. Anything below 10 is raised to 10, so "4" becomes 10.
        int val = int.TryParse(raw, out var v) ? v : _maxPerDayEnergy;
        val = Mathf.Max(val, 10);
        // The text is written back before the equality check, so the field shows the clamped value
        // even when nothing changes; for example, "3" with a current maximum of 10 displays 10 and
        // returns.
        _maxPerDayInput.SetInputText(val.ToString());
        if (val == _maxPerDayEnergy)
            return;  
        OnMaxPerDayChanged(val);
    }

    void OnMaxPerDayChanged(int newValue)
    {
        _maxPerDayEnergy = newValue;
        _saveContainer.SetActive(true);

        // Lowering a slider's maximum can clamp its current value, and that change reaches the
        // slider's listener, which updates the matching edited field and label.
        _maxPerEventSlider.maxValue = _maxPerDayEnergy;
        _alertThresholdPerDaySlider.maxValue = _maxPerDayEnergy / 2;
        _alertThresholdPerWeekSlider.maxValue = (_maxPerDayEnergy * 7) / 2;

        // Restarting the timer on each change defers the redraw until 0.3 s after the last one.
        _needToUpdateVisuals = true;
        _startDelayToUpdateVisuals = Time.time;
    }

    void OnMaxPerEventSliderChanged(float newValue)
    {
        // The slider uses whole numbers, so rounding only turns the float into the stored int.
        _maxPerEventEnergy = Mathf.RoundToInt(newValue);
        UpdateMaxByEventLabel();
        _saveContainer.SetActive(true);
    }

    void OnAlertThresholdPerDayChanged(float newValue)
    {
        _alertThresholdPerDay = Mathf.RoundToInt(newValue);
        UpdateAlertThersholdPerDayLabel();
        _saveContainer.SetActive(true);
    }

    void OnAlertThresholdPerWeekChanged(float newValue)
    {
        _alertThresholdPerWeek = Mathf.RoundToInt(newValue);
        UpdateAlertThersholdPerWeekLabel();
        _saveContainer.SetActive(true);
    }

    void OnPauseRemindersChanged(float newValue)
    {
        _pauseRemindersPerDay = Mathf.RoundToInt(newValue);
        UpdatePauseRemindersLabel();
        _saveContainer.SetActive(true);
    }

    void OnDisplayChanged(bool toggle)
    {
        _displayInAgenda = toggle;
        _saveContainer.SetActive(true);
    }

    void OnSaveClicked()
    {
        // Saving runs as a coroutine so the web request can be awaited across frames.
        StartCoroutine(SaveEnergySettingsEnum());
    }

    private void OnGraphClicked(DateTime firstDate, List<Vector2> values, CalendarManager.Period period)
    {
        // Opens the energy graph popup in full screen with the same start date, values and period
        // the small graph was given.
        PopupGraphEnergy popup = AppManager.instance.popupManager.OpenPopup<PopupGraphEnergy>(PopupManager.PopupId.GraphEnergy, true);
        popup.InitValues(firstDate, values, period);
        popup.ToggleFullScreen(true);
    }

    void UpdateMaxByEventLabel()
    {
        // Each label is the localized caption, a space and the current value.
        _maxPerEventLabel.text = LangManager.L.Get("MenuWidgetMyEnergy_MaxEnergyPerEvent") + " " + _maxPerEventEnergy.ToString();
    }

    void UpdateAlertThersholdPerDayLabel()
    {
        _alertThresholdPerDayLabel.text = LangManager.L.Get("MenuWidgetMyEnergy_AlertThresholdPerDay") + " " + _alertThresholdPerDay.ToString();
    }

    void UpdateAlertThersholdPerWeekLabel()
    {
        _alertThresholdPerWeekLabel.text = LangManager.L.Get("MenuWidgetMyEnergy_AlertThresholdPerWeek") + " " + _alertThresholdPerWeek.ToString();
    }

    void UpdatePauseRemindersLabel()
    {
        if (_pauseRemindersLabel == null) return;
        // A value of zero or less shows the localized disabled text instead of a number.
        string val = _pauseRemindersPerDay <= 0 ? LangManager.L.Get("MenuWidgetMyEnergy_PauseRemindersDisabled") : _pauseRemindersPerDay.ToString();
        _pauseRemindersLabel.text = LangManager.L.Get("MenuWidgetMyEnergy_PauseRemindersPerDay") + " " + val;
    }

    /// <summary>
    /// Snapshots the edited values before the request, because the user can keep editing while the
    /// coroutine waits on it.
    /// </summary>
    IEnumerator SaveEnergySettingsEnum()
    {
        UserEnergySettings energySettings = AppManager.instance.userManager.energySettings;
        string token = AppManager.instance.userManager.token;
        int maxPerDay = _maxPerDayEnergy;
        int maxPerEvent = _maxPerEventEnergy;
        int thresholdPerDay = _alertThresholdPerDay;
        int thresholdperWeek = _alertThresholdPerWeek;
        bool displayInAgenda = _displayInAgenda;
        int pauseReminders = _pauseRemindersPerDay;

        WebServiceApiEnergySettingsSet ws = new WebServiceApiEnergySettingsSet(token, maxPerDay, maxPerEvent, thresholdPerDay, thresholdperWeek, displayInAgenda, pauseReminders);
        yield return ws.Run(0);

        // On failure nothing is written and the save container stays visible, so the user can save
        // again.
        if (!ws.hasFailed)
        {
            energySettings.maxPerDay = maxPerDay;
            energySettings.maxPerEvent = maxPerEvent;
            energySettings.displayInAgenda = displayInAgenda;
            energySettings.thresholdPerDay = thresholdPerDay;
            energySettings.thresholdPerWeek = thresholdperWeek;
            energySettings.pauseRemindersPerDay = pauseReminders;

            // The saved values become the new baseline that ConfirmQuit restores.
            _initMaxPerDayEnergy = maxPerDay;
            _initMaxPerEventEnergy = maxPerEvent;
            _initDisplayInAgenda = displayInAgenda;
            _initAlertThresholdPerDay = thresholdPerDay;
            _initAlertThresholdPerWeek = thresholdperWeek;
            _initPauseRemindersPerDay = pauseReminders;

            // The save container is hidden only if nothing was edited while the request ran;
            // otherwise the newer edits stay pending.
            if (_maxPerDayEnergy == maxPerDay && _maxPerEventEnergy == maxPerEvent && _alertThresholdPerDay == thresholdPerDay && _alertThresholdPerWeek == thresholdperWeek && _displayInAgenda == displayInAgenda && _pauseRemindersPerDay == pauseReminders)
            {
                _saveContainer.SetActive(false);
            }
        }
    }

    protected override void OnBackClicked()
    {
        // A visible save container means there are unsaved changes.
        if (_saveContainer.activeSelf)
        {
            var popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            popup.SetTitle(LangManager.L.Get("PopupConfirm_QuitEnergySettings_Title"));
            popup.SetBody(LangManager.L.Get("PopupConfirm_QuitEnergySettings_Body"));
            // Only confirmation calls ConfirmQuit; no handler is attached for other outcomes, so
            // the widget then stays open with its edits.
            popup.onValidPopup += ConfirmQuit;
        }
        else Back();
    }

    /// <summary>
    /// Writes the baseline values back onto the user's settings, undoing the unsaved edits that
    /// UpdateGraphAndGauge copied there, then leaves.
    /// </summary>
    void ConfirmQuit()
    {
        UserEnergySettings energySettings = AppManager.instance.userManager.energySettings;

        energySettings.maxPerDay = _initMaxPerDayEnergy;
        energySettings.maxPerEvent = _initMaxPerEventEnergy;
        energySettings.displayInAgenda = _initDisplayInAgenda;
        energySettings.thresholdPerDay = _initAlertThresholdPerDay;
        energySettings.thresholdPerWeek = _initAlertThresholdPerWeek;
        energySettings.pauseRemindersPerDay = _initPauseRemindersPerDay;

        Back();
    }
}
