/*
 * Drives the noise-level widget: a live volume gauge, a progress bar for time spent above the
 * loudness limit, and two 1–10 sliders for sensitivity and threshold. Each frame it reads values
 * from the shared microphone detector. The slider values are stored in PlayerPrefs, reloaded on
 * Start and on each Activation, and pushed to the detector. On the first enable it runs a
 * microphone-permission flow: an explanation popup first, then the system request, then a popup
 * for the denied case. A regained app focus re-checks the permission.
 */
using System.Collections;
using App.Managers;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using App.Popups;

public class MenuWidgetNoiseLevel : MenuWidgetBase
{
    [SerializeField]
    private Image _volumeBar;

    [SerializeField]
    private TextMeshProUGUI _liveDbLabel;

    [SerializeField]
    private Image _alertProgressBar;

    [SerializeField]
    private TextMeshProUGUI _alertProgressLabel;

    [SerializeField]
    private TextMeshProUGUI _sensibilityLabel;

    [SerializeField]
    private Slider _sensibilitySlider;

    [SerializeField]
    private TextMeshProUGUI _thresholdLabel;

    [SerializeField]
    private Slider _thresholdSlider;

    [SerializeField]
    private RectTransform _thresholdLineRT;

    [SerializeField]
    private Button _settingsButton;

    private int _sensitivity = 5;
    private int _threshold = 5;
    private bool _permFlowStarted;
    private Coroutine _permFlowRoutine;

    /// <summary>
    /// Read again on every access; it is null whenever there is no AppManager instance, so every
    /// user checks it first.
    /// </summary>
    private MicrophoneVolumeDetector detector =>
        AppManager.instance != null ? AppManager.instance.noiseDetector : null;

    protected override void Awake()
    {
        base.Awake();
        App.Guides.GuideAnchors.RegisterAs(this, "MenuWidgetSensor", "Gauge", _volumeBar);
        App.Guides.GuideAnchors.RegisterAs(this, "MenuWidgetSensor", "Threshold", _thresholdSlider, _thresholdLineRT);

        // Both sliders are forced to whole numbers from 1 to 10, the range that the preference
        // conversions below clamp to.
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
        {
            _settingsButton.onClick.AddListener(OnSettingsClicked);
        }
    }

    protected override void Start()
    {
        base.Start();

        ReloadFromPrefs();
    }

    private void Update()
    {
        // Nothing is drawn until a detector exists, so the widget shows nothing live while
        // AppManager is not ready.
        if (detector == null)
        {
            return;
        }

        if (_volumeBar != null && detector.maxVolume > 0f)
        {
            // The gauge fades from green to yellow for ratios up to 0.5, then from yellow to red.
            // Example: a ratio of 0.75 gives Lerp(yellow, red, 0.5), halfway between yellow and
            // red.
            float ratio = Mathf.Clamp01(detector.currentVolume / detector.maxVolume);
            _volumeBar.fillAmount = ratio;
            Color barColor;
            if (ratio > 0.5f)
            {
                barColor = Color.Lerp(Color.yellow, Color.red, (ratio - 0.5f) * 2f);
            }
            else
            {
                barColor = Color.Lerp(Color.green, Color.yellow, ratio * 2f);
            }

            _volumeBar.color = barColor;
        }

        if (_liveDbLabel != null)
        {
            _liveDbLabel.text = $"{Mathf.RoundToInt(detector.currentLevelDbApprox)} {"MenuWidgetNoiseLevel_DbEstimated".Get()}";
        }

        // Skipped when durationSec is zero, so the fill never comes from a division by zero.
        if (_alertProgressBar != null && detector.durationSec > 0f)
        {
            _alertProgressBar.fillAmount = Mathf.Clamp01(detector.cumulativeLoudSec / detector.durationSec);
        }

        if (_alertProgressLabel != null)
        {
            _alertProgressLabel.text = "MenuWidget_AlertProgress".Get()
                                       + "\n"
                                       + TimeFormat.Sec(Mathf.RoundToInt(detector.cumulativeLoudSec))
                                       + " / "
                                       + TimeFormat.Sec(Mathf.RoundToInt(detector.durationSec));
        }
    }

    protected override void OnDestroy()
    {
        if (_sensibilitySlider != null)
        {
            _sensibilitySlider.onValueChanged.RemoveListener(OnSensibilityChanged);
        }

        if (_thresholdSlider != null)
        {
            _thresholdSlider.onValueChanged.RemoveListener(OnThresholdChanged);
        }

        if (_settingsButton != null)
        {
            _settingsButton.onClick.RemoveListener(OnSettingsClicked);
        }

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
        _threshold   = ThresholdCransFromPref();

        // SetValueWithoutNotify keeps the slider callbacks from firing. UpdateSensibility and
        // UpdateThreshold are then called directly, so the detector, the labels and the stored
        // preferences are all updated once.
        if (_sensibilitySlider != null)
        {
            _sensibilitySlider.SetValueWithoutNotify(_sensitivity);
        }

        if (_thresholdSlider != null)
        {
            _thresholdSlider.SetValueWithoutNotify(_threshold);
        }

        UpdateSensibility();
        UpdateThreshold();
    }

    private void OnSettingsClicked()
    {
        App.Menus.MenuDetectionSettings menu = AppManager.instance.menuManager.GetMenu<App.Menus.MenuDetectionSettings>(App.Menus.MenuId.MenuNoiseSettings);
        menu.Open(null);
    }

    private void OnEnable()
    {
        if (detector != null)
        {
            detector.SetWidgetActive(true);
        }

        // The flag is never cleared, so the permission flow starts at most once in this
        // component's lifetime, even if the widget is disabled and enabled again.
        if (!_permFlowStarted && detector != null)
        {
            _permFlowStarted = true;
            _permFlowRoutine = StartCoroutine(EnsureMicPermissionFlow());
        }
    }

    private void OnDisable()
    {
        if (detector != null)
        {
            detector.SetWidgetActive(false);
        }
    }

    /// <summary>
    /// Covers a permission granted outside the app: when focus comes back while the widget is
    /// active and permission was missing, the status is re-read and the microphone is started once
    /// it is granted.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus || detector == null || !isActiveAndEnabled)
        {
            return;
        }

        if (detector.hasMicPermission)
        {
            return;
        }

        detector.RefreshPermissionStatus();

        if (detector.hasMicPermission)
        {
            StartCoroutine(detector.InitMicNowEnum());
        }
    }

    private IEnumerator EnsureMicPermissionFlow()
    {
        Debug.Log("[NoisePerm] widget EnsureMicPermissionFlow start");

        // The status is refreshed first so that a permission already granted skips both popups.
        detector.RefreshPermissionStatus();
        if (detector.hasMicPermission)
        {
            Debug.Log("[NoisePerm] widget: already granted → InitMicNowEnum only");
            yield return detector.InitMicNowEnum();
            yield break;
        }

        bool userAccepted = false;
        bool userAnswered = false;

        PopupConfirm rationalePopup = AppManager.instance
                                                .popupManager
                                                .OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
        Debug.Log($"[NoisePerm] widget: rationale popup opened={(rationalePopup != null)}");

        if (rationalePopup != null)
        {
            rationalePopup.SetTitle("MenuWidgetNoiseLevel_MicPerm_Ask_Title".Get());
            rationalePopup.SetBody("MenuWidgetNoiseLevel_MicPerm_Ask_Body".Get());
            rationalePopup.onValidPopup += () =>
                                           {
                                               userAccepted = true;
                                               userAnswered = true;
                                           };
            rationalePopup.onCancelPopup += () =>
                                            {
                                                userAccepted = false;
                                                userAnswered = true;
                                            };

            // Polled once per frame until either button sets userAnswered. If the popup failed to
            // open, userAccepted stays false and the flow ends below.
            while (!userAnswered)
            {
                yield return null;
            }
        }

        Debug.Log($"[NoisePerm] widget: rationale answered accepted={userAccepted}");

        if (!userAccepted)
        {
            yield break;
        }

        // The system request runs only after the user accepted the explanation popup.
        yield return detector.RequestPermissionEnum();
        Debug.Log($"[NoisePerm] widget: RequestPermissionEnum returned granted={detector.hasMicPermission}");

        if (detector.hasMicPermission)
        {
            yield return detector.InitMicNowEnum();
            yield break;
        }

        // Reached only when the permission is still denied after the request; the popup's confirm
        // action is wired to OpenAppSettings.
        PopupConfirm deniedPopup = AppManager.instance
                                             .popupManager
                                             .OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
        if (deniedPopup == null)
        {
            yield break;
        }

        deniedPopup.SetTitle("MenuWidgetNoiseLevel_MicPerm_Denied_Title".Get());
        deniedPopup.SetBody("MenuWidgetNoiseLevel_MicPerm_Denied_Body".Get());
        deniedPopup.onValidPopup += OpenAppSettings;
    }

    private static void OpenAppSettings()
    {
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
        // Stored and sent to the detector at ten times the slider value, so slider 7 is saved as
        // 70 under "noise_sensibility".
        int sensitivityValue = _sensitivity * 10;
        if (_sensibilityLabel != null)
        {
            _sensibilityLabel.text = $"{"MenuWidgetNoiseLevel_Sensitivity".Get()} {_sensitivity}/10";
        }

        detector?.SetSensibility(sensitivityValue);

        PlayerPrefs.SetInt("noise_sensibility", sensitivityValue);
        PlayerPrefsExt.SetDirty();
        // The threshold label also shows the detector's dB estimate, so it is refreshed after a
        // sensitivity change too.
        RefreshThresholdLabel();
    }

    private void UpdateThreshold()
    {
        // The slider value times 9 is a percentage: slider 5 gives 45, which places the threshold
        // line at 0.45 of the gauge height and sets the detector ratio to 0.45.
        int thresholdValue = _threshold * 9;
        if (_thresholdLineRT != null)
        {
            _thresholdLineRT.anchorMin = new Vector2(0f, thresholdValue * 0.01f);
            _thresholdLineRT.anchorMax = new Vector2(1f, thresholdValue * 0.01f);
        }

        detector?.SetRatioThreshold(thresholdValue * 0.01f);

        // The raw 1–10 slider value is saved here, not the ×9 percentage.
        PlayerPrefs.SetInt("noise_threshold", _threshold);
        PlayerPrefsExt.SetDirty();
        RefreshThresholdLabel();
    }

    private void RefreshThresholdLabel()
    {
        if (_thresholdLabel == null)
        {
            return;
        }

        string roughDb = detector != null
                         ? $"  ≈ {Mathf.RoundToInt(detector.thresholdLevelDbApprox)} {"MenuWidgetNoiseLevel_DbEstimated".Get()}"
                         : string.Empty;
        _thresholdLabel.text = $"{"MenuWidgetNoiseLevel_Threshold".Get()} {_threshold}/10{roughDb}";
    }

    private static int SensitivityCransFromPref()
    {
        int stored = PlayerPrefs.GetInt("noise_sensibility", 50);
        // Undoes the ×10 scaling; the default 50 gives 5, and stored values outside 5–104 clamp to
        // 1 or 10.
        return Mathf.Clamp(Mathf.RoundToInt(stored / 10f), 1, 10);
    }

    private static int ThresholdCransFromPref()
    {
        int stored = PlayerPrefs.GetInt("noise_threshold", 50);
        // Values of 10 or less are read as raw slider values. Larger ones are treated as ×9
        // percentages, so 45 gives 5, and the default 50 gives round(5.56) = 6.
        if (stored <= 10)
        {
            return Mathf.Clamp(stored, 1, 10);
        }

        return Mathf.Clamp(Mathf.RoundToInt(stored / 9f), 1, 10);
    }
}
