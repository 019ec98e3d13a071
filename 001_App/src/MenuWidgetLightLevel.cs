/*
 * Shows ambient brightness from the app's shared light detector, handles camera permission, and
 * lets the user tune sensitivity and threshold on two whole-number sliders from 1 to 10.
 * Permission is checked in a coroutine started when the menu becomes ready or the app regains
 * focus. The result switches between the content and the permission panel and registers or
 * releases "widget" as a requester of the detector. Slider steps are reloaded from PlayerPrefs on
 * Start and on Activation, sent to the detector in scaled form, and saved back on every change,
 * while Update redraws the gauge each frame.
 */
using System.Collections;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using App.Guides;

public class MenuWidgetLightLevel : MenuWidgetBase
{
    [SerializeField] private GameObject _contentRoot;
    [SerializeField] private GameObject _permissionPanel;
    [SerializeField] private Button _permissionAllowButton;
    [SerializeField] private Image _brightnessBar;
    [SerializeField] private Image _alertProgressBar;
    [SerializeField] private TextMeshProUGUI _alertProgressLabel;
    [SerializeField] private TextMeshProUGUI _sensibilityLabel;
    [SerializeField] private Slider _sensibilitySlider;
    [SerializeField] private TextMeshProUGUI _thresholdLabel;
    [SerializeField] private Slider _thresholdSlider;
    [SerializeField] private RectTransform _thresholdLineRT;
    [SerializeField] private Button _settingsButton;

    /// <summary>
    /// Slider steps from 1 to 10; these defaults only last until ReloadFromPrefs runs in Start.
    /// </summary>
    private int _sensitivity = 5;
    private int _threshold = 5;
    /// <summary>
    /// Set after a prompt started from the allow button is refused, so the next click opens the
    /// system permission settings instead of prompting again; cleared on any grant.
    /// </summary>
    private bool _hasTriedReprompt;
    /// <summary>
    /// Holds the single running permission coroutine; every starter stops the previous one first so
    /// two checks never race on the panels.
    /// </summary>
    private Coroutine _permissionRoutine;

    /// <summary>
    /// Resolved on each access and null whenever AppManager.instance is null, which is why every
    /// use is null-checked.
    /// </summary>
    private AmbientLightDetector detector =>
        App.Managers.AppManager.instance != null ? App.Managers.AppManager.instance.brightLightDetector : null;

    public override void OnMenuReady()
    {
        base.OnMenuReady();
        StartPermissionRoutine();
    }

    public override void OnMenuLeft()
    {
        base.OnMenuLeft();
        // Stopping a pending check keeps it from calling RequestActive after the menu has been
        // left.
        if (_permissionRoutine != null)
        {
            StopCoroutine(_permissionRoutine);
            _permissionRoutine = null;
        }

        // Releases this widget's "widget" claim on the detector.
        detector?.RequestInactive("widget");
    }

    private void OnApplicationFocus(bool focused)
    {
        // Rechecks on return to the app, for example after the user changed permissions in system
        // settings.
        if (focused && isActiveAndEnabled)
            StartPermissionRoutine();
    }

    protected override void Awake()
    {
        base.Awake();
        GuideAnchors.RegisterAs(this, "MenuWidgetSensor", "Gauge", new Component[] { _brightnessBar });
        GuideAnchors.RegisterAs(this, "MenuWidgetSensor", "Threshold", new Component[] { _thresholdSlider, _thresholdLineRT });

        if (_permissionAllowButton != null)
            _permissionAllowButton.onClick.AddListener(OnAllowCameraClicked);

        if (_sensibilitySlider != null)
        {
            _sensibilitySlider.wholeNumbers = true;
            _sensibilitySlider.minValue = 1;
            _sensibilitySlider.maxValue = 10;
            _sensibilitySlider.onValueChanged.AddListener(OnSensibilityChanged);
        }

        if (_thresholdSlider != null)
        {
            _thresholdSlider.wholeNumbers = true;
            _thresholdSlider.minValue = 1;
            _thresholdSlider.maxValue = 10;
            _thresholdSlider.onValueChanged.AddListener(OnThresholdChanged);
        }

        if (_settingsButton != null)
            _settingsButton.onClick.AddListener(OnSettingsClicked);

        // Sets the first panel state from the detector's cached flag until a permission coroutine
        // confirms it.
        bool hasPermission = detector != null && detector.hasPermission;
        if (_contentRoot != null) _contentRoot.SetActive(hasPermission);
        if (_permissionPanel != null) _permissionPanel.SetActive(!hasPermission);
    }

    protected override void Start()
    {
        base.Start();
        ReloadFromPrefs();
    }

    private void Update()
    {
        if (detector == null) return;

        if (_brightnessBar != null)
        {
            float max = detector.maxBrightness;
            // With brightness 30 and maximum 60, fill is 0.5; a maximum of 0 leaves the bar empty
            // rather than dividing by zero.
            float fill = max > 0f ? Mathf.Clamp01(detector.currentBrightness / max) : 0f;
            _brightnessBar.fillAmount = fill;
            // Green at empty, yellow at half, red at full: a fill of 0.75 gives Lerp(yellow, red,
            // 0.5).
            _brightnessBar.color = fill > 0.5f
                ? Color.Lerp(Color.yellow, Color.red, (fill - 0.5f) * 2f)
                : Color.Lerp(Color.green, Color.yellow, fill * 2f);
        }

        // Skipped when the duration is zero, which would otherwise divide by zero; the bar then
        // keeps its last fill.
        if (_alertProgressBar != null && detector.durationSec > 0f)
            _alertProgressBar.fillAmount = Mathf.Clamp01(detector.cumulativeBrightSec / detector.durationSec);

        // Both times are rounded to whole seconds before formatting.
        if (_alertProgressLabel != null)
            _alertProgressLabel.text = L.Get("MenuWidget_AlertProgress") + "\n" + TimeFormat.Sec(Mathf.RoundToInt(detector.cumulativeBrightSec)) + " / " + TimeFormat.Sec(Mathf.RoundToInt(detector.durationSec));
    }

    protected override void OnDestroy()
    {
        if (_permissionAllowButton != null)
            _permissionAllowButton.onClick.RemoveListener(OnAllowCameraClicked);
        if (_sensibilitySlider != null)
            _sensibilitySlider.onValueChanged.RemoveListener(OnSensibilityChanged);
        if (_thresholdSlider != null)
            _thresholdSlider.onValueChanged.RemoveListener(OnThresholdChanged);
        if (_settingsButton != null)
            _settingsButton.onClick.RemoveListener(OnSettingsClicked);

        // Same release as in OnMenuLeft, for when the widget is destroyed while still shown.
        detector?.RequestInactive("widget");
        base.OnDestroy();
    }

    protected override void Activation()
    {
        base.Activation();
        ReloadFromPrefs();
    }

    private void ReloadFromPrefs()
    {
        _sensitivity = SensitivityCransFromPref();
        _threshold = ThresholdCransFromPref();
        // SetValueWithoutNotify keeps the slider listeners silent; the two calls below still push
        // the values to the detector and rewrite the prefs.
        if (_sensibilitySlider != null) _sensibilitySlider.SetValueWithoutNotify(_sensitivity);
        if (_thresholdSlider != null) _thresholdSlider.SetValueWithoutNotify(_threshold);
        UpdateSensibility();
        UpdateThreshold();
    }

    private void OnSettingsClicked()
    {
        App.Managers.AppManager.instance.menuManager
            .GetMenu<App.Menus.MenuDetectionSettings>(App.Menus.MenuId.MenuLightSettings).Open(null);
    }

    private void StartPermissionRoutine()
    {
        if (detector == null) return;
        if (_permissionRoutine != null) StopCoroutine(_permissionRoutine);
        _permissionRoutine = StartCoroutine(EnsurePermissionAndStartEnum());
    }

    private IEnumerator EnsurePermissionAndStartEnum()
    {
        var d = detector;
        if (d == null) yield break;
        bool granted = false;
        // The result arrives through the callback; granted stays false if the callback is never
        // invoked.
        yield return d.EnsureCameraPermissionEnum(b => granted = b);
        ApplyPermissionState(granted);
        // Cleared once finished so the field never points at a completed coroutine.
        _permissionRoutine = null;
    }

    private void ApplyPermissionState(bool granted)
    {
        if (_contentRoot != null) _contentRoot.SetActive(granted);
        if (_permissionPanel != null) _permissionPanel.SetActive(!granted);

        if (granted)
        {
            _hasTriedReprompt = false;
            detector?.RequestActive("widget");
            UpdateSensibility();
            UpdateThreshold();
        }
        else
        {
            detector?.RequestInactive("widget");
        }
    }

    private void OnAllowCameraClicked()
    {
        if (_hasTriedReprompt)
        {
            App.Managers.NotificationsManager.OpenAppPermissionsSettings();
            return;
        }

        if (_permissionRoutine != null) StopCoroutine(_permissionRoutine);
        _permissionRoutine = StartCoroutine(TryRepromptEnum());
    }

    private IEnumerator TryRepromptEnum()
    {
        var d = detector;
        if (d == null) yield break;
        bool granted = false;
        yield return d.EnsureCameraPermissionEnum(b => granted = b);
        // Cleared before ApplyPermissionState runs, unlike EnsurePermissionAndStartEnum, which
        // clears it afterwards.
        _permissionRoutine = null;
        ApplyPermissionState(granted);
        // Set after ApplyPermissionState, which only resets the flag on a grant, so the next
        // refused click goes to system settings.
        if (!granted) _hasTriedReprompt = true;
    }

    private void OnSensibilityChanged(float newValue)
    {
        _sensitivity = Mathf.RoundToInt(newValue);
        UpdateSensibility();
    }

    private void OnThresholdChanged(float newValue)
    {
        _threshold = Mathf.RoundToInt(newValue);
        UpdateThreshold();
    }

    private void UpdateSensibility()
    {
        // Step 7 becomes 70, both for the detector and the saved pref, so this pref holds the
        // scaled value.
        int brightRatio = _sensitivity * 10;
        if (_sensibilityLabel != null)
            _sensibilityLabel.text = $"{L.Get("MenuWidgetLightLevel_Sensitivity")} {_sensitivity}/10";
        detector?.SetSensibility(brightRatio);
        PlayerPrefs.SetInt("bright_light_sensibility", brightRatio);
        PlayerPrefsExt.SetDirty();
    }

    private void UpdateThreshold()
    {
        // Step 5 gives 45, which is 0.45 as both the line anchor and the detector ratio; step 10
        // reaches only 0.9.
        int lightThreshold = _threshold * 9;
        if (_thresholdLabel != null)
            _thresholdLabel.text = $"{L.Get("MenuWidgetLightLevel_Threshold")} {_threshold}/10";
        if (_thresholdLineRT != null)
        {
            _thresholdLineRT.anchorMin = new Vector2(0f, lightThreshold * 0.01f);
            _thresholdLineRT.anchorMax = new Vector2(1f, lightThreshold * 0.01f);
        }
        detector?.SetRatioThreshold(lightThreshold * 0.01f);
        // Saves the step itself, not the scaled value, unlike the sensitivity pref.
        PlayerPrefs.SetInt("bright_light_threshold", _threshold);
        PlayerPrefsExt.SetDirty();
    }

    private static int SensitivityCransFromPref()
    {
        int raw = PlayerPrefs.GetInt("bright_light_sensibility", 50);
        // Reverses the factor of 10: a stored 70 gives 7, and the default 50 gives 5.
        return Mathf.Clamp(Mathf.RoundToInt(raw / 10f), 1, 10);
    }

    private static int ThresholdCransFromPref()
    {
        int raw = PlayerPrefs.GetInt("bright_light_threshold", 50);
        // Values up to 10 are taken as steps, as UpdateThreshold saves them; larger values are
        // divided by 9, so the default 50 gives round(5.56) = 6.
        if (raw <= 10) return Mathf.Clamp(raw, 1, 10);
        return Mathf.Clamp(Mathf.RoundToInt(raw / 9f), 1, 10);
    }
}
