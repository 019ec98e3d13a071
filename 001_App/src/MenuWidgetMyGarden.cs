/*
 * Shows the user's garden as one of four stage scenes picked from a wellness score, with an animal
 * count, a fountain flow level and ambient bird and fountain sounds driven by those values. On
 * Awake it draws the values saved in PlayerPrefs. When the menu is ready, FetchEnum asks the web
 * service for the current state, and ApplyState redraws the garden and saves the new values.
 * ApplyStage, ApplyAnimals and ApplyFountain each record their value in a field and then call
 * UpdateAmbientAudio, which mixes those fields with the user's ambiance volume. Users who can use
 * test tools get a debug panel whose sliders drive the same Apply methods to preview states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Garden;
using App.Managers;
using App.WebServices;
using ExternalTools.Common.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LangManager = ExternalTools.LangManager.L;

public class MenuWidgetMyGarden : MenuWidgetBase
{
    [SerializeField] private Camera _gardenCam;
    [Header("MenuWidgetMyGarden — Wellness overlay (B.2.5)")]
    [SerializeField] private TextMeshProUGUI _stateLabel;
    [SerializeField] private TextMeshProUGUI _scoreLabel;
    [SerializeField] private Button _settingsButton;
    [SerializeField] private Button _infoButton;

    [Header("Fit-to-screen")]
    [SerializeField] private RectTransform _bkgGardenRt;

    [Header("Score-driven stages")]
    [SerializeField] private GameObject _stage1Root;
    [SerializeField] private GameObject _stage2Root;
    [SerializeField] private GameObject _stage3Root;
    [SerializeField] private GameObject _stage4Root;

    [Header("Fade-in on menu open")]
    [SerializeField] private CanvasGroup _bkgGardenCanvasGroup;
    [SerializeField] private float _fadeInDuration = 0.25f;

    [Header("Ambient sounds")]
    [SerializeField] private AudioSource _birdsSource;
    [SerializeField] private AudioSource _fountainSource;

    [Header("Debug — admin/developer only (preview garden states)")]
    [SerializeField] private GameObject _debugPanel;
    [SerializeField] private Slider _debugScoreSlider;
    [SerializeField] private TextMeshProUGUI _debugScoreLabel;
    [SerializeField] private Slider _debugFountainSlider;
    [SerializeField] private TextMeshProUGUI _debugFountainLabel;
    [SerializeField] private Slider _debugSunSlider;
    [SerializeField] private TextMeshProUGUI _debugSunLabel;
    [SerializeField] private Slider _debugAnimalsSlider;
    [SerializeField] private TextMeshProUGUI _debugAnimalsLabel;
    [SerializeField] private Slider _debugFishSlider;
    [SerializeField] private TextMeshProUGUI _debugFishLabel;
    [SerializeField] private Slider _debugBirdSlider;
    [SerializeField] private TextMeshProUGUI _debugBirdLabel;
    [SerializeField] private Slider _debugAnchorsSlider;
    [SerializeField] private TextMeshProUGUI _debugAnchorsLabel;
    [SerializeField] private Slider _debugCatSlider;
    [SerializeField] private TextMeshProUGUI _debugCatLabel;
    [SerializeField] private Button _debugToggleButton;
    [SerializeField] private TextMeshProUGUI _debugToggleLabel;
    /// <summary>
    /// Starts true, so the debug panel stays hidden until the toggle button is pressed, even for
    /// users allowed to see it.
    /// </summary>
    private bool _debugCollapsed = true;
    /// <summary>
    /// Holds the running fade so StartFadeIn can stop it before starting a new one; FadeInEnum
    /// clears it when it finishes.
    /// </summary>
    private Coroutine _fadeRoutine;
    /// <summary>
    /// Set once the debug sliders have listeners, so the second SetupDebugPanel call (Awake, then
    /// OnMenuReady) only updates visibility. It also tells ApplyStage and RefreshDebugOverlay
    /// whether slider values can be read.
    /// </summary>
    private bool _debugWired;
    private GardenAnimals _stage4Animals;
    private GardenFishPond _stage4FishPond;
    /// <summary>
    /// Makes the stage-4 component lookup run once. It is set even when no stage-4 root exists, so
    /// the lookup is not retried.
    /// </summary>
    private bool _stage4AnimalsResolved;

    /// <summary>
    /// Lazily built cache with one slot per stage root, in stage order; a slot is null when that
    /// root or its fountain is missing.
    /// </summary>
    private GardenFountain[] _stageFountains;
    private int _currentFountainFlow;
    private int _currentAnimals;
    /// <summary>
    /// Stage numbers run from 1 to 4. The default of 1 matches the lowest stage until ApplyStage
    /// runs.
    /// </summary>
    private int _currentStage = 1;
    private SunArc[] _stageSuns;
    /// <summary>
    /// Holds the amplitude from AudioVolumes.ToAmplitude, not the raw slider value.
    /// UpdateAmbientAudio scales both sources by it.
    /// </summary>
    private float _ambientVolume01 = 1f;
    
    public override void OnMenuReady()
    {
        base.OnMenuReady();
        // Calls SetupDebugPanel again here so the debug controls reflect the user's permissions at
        // the time the menu opens, not only at Awake.
        StartCoroutine(FetchEnum());
        SetupDebugPanel();
    }

    public override void OnMenuLeft()
    {
        base.OnMenuLeft();
    }
    
    protected override void Awake()
    {
        base.Awake();
        App.Guides.GuideAnchors.Register(this, "Info", _infoButton);
        App.Guides.GuideAnchors.Register(this, "Settings", _settingsButton);
        if (_settingsButton != null)
        {
            _settingsButton.onClick.AddListener(OnSettingsClicked);
        }
        if (_infoButton != null)
        {
            _infoButton.onClick.AddListener(OnInfoClicked);
        }
        // Draws the last saved state first, so the garden is not blank while FetchEnum waits for
        // the server. The defaults (score 0, "normal") give stage 1 with no animals and no flow.
        var lastScore = PlayerPrefs.GetInt("garden_last_score_percent", 0);
        var lastState = PlayerPrefs.GetString("garden_last_visual_state", "normal");
        if (_stateLabel != null)
        {
            _stateLabel.text = LangManager.Get(LocKeyForState(lastState));
        }
        if (_scoreLabel != null)
        {
            _scoreLabel.text = string.Format(LangManager.Get("MenuGarden_Score"), lastScore);
        }
        // ApplyStage runs before ApplyAnimals, so at this point its audio update still sees zero
        // animals. ApplyAnimals then recomputes the bird volume with the saved count.
        ApplyStage(lastScore);
        ApplyAnimals(PlayerPrefs.GetInt("garden_last_animals", 0));
        ApplyFountain(PlayerPrefs.GetInt("garden_last_fountain_flow", 0));
        // Subscribes to a static event, so OnDestroy must unsubscribe it.
        AudioVolumes.onChanged += OnAudioVolumeChanged;
        ApplyAmbientVolume(AudioVolumes.Get(AudioVolumes.Channel.Ambiance));
        if (_bkgGardenCanvasGroup != null)
        {
            // Hides the background now; RevealEnum fades it in one frame later, after layout has
            // given the rect transforms their sizes.
            _bkgGardenCanvasGroup.alpha = 0f;
        }
        StartCoroutine(RevealEnum());
        UpdateBkgGardenScale();
        SetupDebugPanel();
    }

    private void OnEnable()
    {
        // Brings playing and stopped sources back in line with the current volumes each time the
        // widget is enabled again.
        UpdateAmbientAudio();
    }
    
    private void OnRectTransformDimensionsChange()
    {
        UpdateBkgGardenScale();
    }

    /// <summary>
    /// Scales the background uniformly so its width matches its parent's width, which keeps the
    /// aspect ratio. Example: parent 1080 wide and texture 2160 wide give scale 0.5 on x and y. It
    /// returns early while either width is zero or below, which is how rects measure before the
    /// first layout.
    /// </summary>
    private void UpdateBkgGardenScale()
    {
        if ( _bkgGardenRt == null || _bkgGardenRt.parent == null)
        {
            return;
        }
        var parentRect = _bkgGardenRt.parent as RectTransform;
        if (parentRect == null)
        {
            return;
        }
        var parentWidth = parentRect.rect.width;
        var textureWidth = _bkgGardenRt.rect.width;
        if (textureWidth <= 0f || parentWidth <= 0f)
        {
            return;
        }
        var scale = parentWidth / textureWidth;
        _bkgGardenRt.localScale = new Vector3(scale, scale, 1f);
    }

    protected override void OnDestroy()
    {
        // Removes every listener that Awake and SetupDebugPanel added. The static volume event
        // would otherwise keep calling into the destroyed widget.
        AudioVolumes.onChanged -= OnAudioVolumeChanged;
        if (_settingsButton != null)
        {
            _settingsButton.onClick.RemoveListener(OnSettingsClicked);
        }

        if (_infoButton != null)
        {
            _infoButton.onClick.RemoveListener(OnInfoClicked);
        }
        if (_debugScoreSlider != null)
        {
            _debugScoreSlider.onValueChanged.RemoveListener(OnDebugScoreChanged);
        }
        if (_debugFountainSlider != null)
        {
            _debugFountainSlider.onValueChanged.RemoveListener(OnDebugFountainChanged);
        }
        if (_debugSunSlider != null)
        {
            _debugSunSlider.onValueChanged.RemoveListener(OnDebugSunChanged);
        }
        if (_debugAnimalsSlider != null)
        {
            _debugAnimalsSlider.onValueChanged.RemoveListener(OnDebugAnimalsChanged);
        }
        if (_debugFishSlider != null)
        {
            _debugFishSlider.onValueChanged.RemoveListener(OnDebugFishChanged);
        }
        if (_debugBirdSlider != null)
        {
            _debugBirdSlider.onValueChanged.RemoveListener(OnDebugBirdChanged);
        }
        if (_debugAnchorsSlider != null)
        {
            _debugAnchorsSlider.onValueChanged.RemoveListener(OnDebugAnchorsChanged);
        }
        if (_debugCatSlider != null)
        {
            _debugCatSlider.onValueChanged.RemoveListener(OnDebugCatChanged);
        }
        if (_debugToggleButton != null)
        {
            _debugToggleButton.onClick.RemoveListener(OnDebugToggleClicked);
        }

        base.OnDestroy();
    }
    
    private void OnSettingsClicked()
    {
        AppManager.instance.menuManager.GetMenu<App.Menus.MenuGardenSettings>(App.Menus.MenuId.MenuGardenSettings).Open(null);
    }

    private void OnInfoClicked()
    {
        var popup = AppManager.instance.popupManager.OpenPopup<App.Popups.PopupInfo>(App.Popups.PopupManager.PopupId.Info, true);
        if (popup == null)
        {
            return;
        }
        
        popup.SetTitle(LangManager.Get("MenuGarden_ImproveTitle"));
        popup.SetBody(LangManager.Get("MenuGarden_ImproveBody"));
        popup.SetBodyAlignment(TextAlignmentOptions.Left);
    }
    
    /// <summary>
    /// Lock is released right after the request, before any result check, so each path past Run
    /// unlocks. On failure, or when the result cannot be read as a dictionary, the garden keeps
    /// showing the values saved in PlayerPrefs.
    /// </summary>
    private IEnumerator FetchEnum()
    {
        AppManager.instance.Lock(this, false, 1.5f);
        var ws = new WebServiceApiGardenState(AppManager.instance.userManager.token);
        yield return ws.Run(0);
        AppManager.instance.Unlock(this);
        if (ws.hasFailed)
        {
            yield break;
        }

        Dictionary<string, object> data = null;
        try
        {
            // A parse exception is swallowed and treated like a missing result, so a malformed
            // reply leaves the display unchanged.
            data = ws.GetResultAsDic();
        }
        catch
        {
            data = null;
        }

        if (data == null)
        {
            yield break;
        }
        ApplyState(new GardenState(data));
    }

    /// <summary>
    /// A null state draws the defaults ("normal", 0, 0, 0) but does not overwrite the saved values.
    /// Only a real server state is stored for the next Awake.
    /// </summary>
    private void ApplyState(GardenState state)
    {
        var visualState = state != null ? state.VisualState : "normal";
        var scorePercent = state != null ? state.ScorePercent : 0;
        var animals = state != null ? state.Animals : 0;
        var fountainFlow = state != null ? state.FountainFlow : 0;
        if (_stateLabel != null)
        {
            _stateLabel.text = LangManager.Get(LocKeyForState(visualState));
        }
        if (_scoreLabel != null)
        {
            _scoreLabel.text = string.Format(LangManager.Get("MenuGarden_Score"), scorePercent);
        }
        ApplyStage(scorePercent);
        ApplyAnimals(animals);
        ApplyFountain(fountainFlow);
        if (state != null)
        {
            PlayerPrefs.SetInt("garden_last_score_percent", scorePercent);
            PlayerPrefs.SetString("garden_last_visual_state", visualState);
            PlayerPrefs.SetInt("garden_last_animals", animals);
            PlayerPrefs.SetInt("garden_last_fountain_flow", fountainFlow);
            PlayerPrefsExt.SetDirty();
        }
    }
    
    /// <summary>
    /// Waits one frame so the first layout pass has run, then rescales and fades, which avoids a
    /// first frame drawn at the wrong scale.
    /// </summary>
    private IEnumerator RevealEnum()
    {
        yield return null;
        UpdateBkgGardenScale();
        StartFadeIn();
    }

    private void StartFadeIn()
    {
        if (_bkgGardenCanvasGroup == null)
        {
            return;
        }
        if (_fadeRoutine != null)
        {
            StopCoroutine(_fadeRoutine);
        }
        _fadeRoutine = StartCoroutine(FadeInEnum());
    }

    /// <summary>
    /// Fades from the current alpha to 1 over _fadeInDuration; Mathf.Lerp clamps t at 1. Example:
    /// with 0.25 s and 0.1 s frames, alpha goes 0.4, 0.8, then 1 and the loop ends. A duration of
    /// zero or less shows the background at once.
    /// </summary>
    private IEnumerator FadeInEnum()
    {
        if (_bkgGardenCanvasGroup == null)
        {
            yield break;
        }
        if (_fadeInDuration <= 0f)
        {
            _bkgGardenCanvasGroup.alpha = 1f;
            yield break;
        }
        var elapsed = 0f;
        var startAlpha = _bkgGardenCanvasGroup.alpha;
        while (elapsed < _fadeInDuration)
        {
            elapsed += Time.deltaTime;
            _bkgGardenCanvasGroup.alpha = Mathf.Lerp(startAlpha, 1f, elapsed / _fadeInDuration);
            yield return null;
        }
        _bkgGardenCanvasGroup.alpha = 1f;
        _fadeRoutine = null;
    }

    private void ApplyStage(int scorePercent)
    {
        // Score bands are under 25 for stage 1, 25–49 for stage 2, 50–74 for stage 3 and 75 or
        // more for stage 4. Example: 60 gives stage 3 and 75 gives stage 4. Negative scores fall
        // into stage 1.
        var stage = scorePercent < 25 ? 1 : (scorePercent < 50 ? 2 : (scorePercent < 75 ? 3 : 4));
        // Must be set before UpdateAmbientAudio, RefreshDebugOverlay and ApplyDebugBird, because
        // all three read it to find the active stage.
        _currentStage = stage;
        if (_stage1Root != null)
        {
            _stage1Root.SetActive(stage == 1);
        }
        if (_stage2Root != null)
        {
            _stage2Root.SetActive(stage == 2);
        }
        if (_stage3Root != null)
        {
            _stage3Root.SetActive(stage == 3);
        }
        if (_stage4Root != null)
        {
            _stage4Root.SetActive(stage == 4);
        }
        UpdateAmbientAudio();
        RefreshDebugOverlay();
        // Before the debug panel is wired this passes 0, which shows every bird of the new active
        // stage with no rush. Once wired, the bird slider's choice is carried over to the new
        // stage.
        ApplyDebugBird(_debugWired && _debugBirdSlider != null ? Mathf.RoundToInt(_debugBirdSlider.value) : 0);
    }

    /// <summary>
    /// Animals and fish exist only under the stage-4 root. The count is still stored at every
    /// stage, because UpdateAmbientAudio uses it for bird volume.
    /// </summary>
    private void ApplyAnimals(int count)
    {
        ResolveStage4Refs();
        if (_stage4Animals != null)
        {
            _stage4Animals.SetVisibleCount(count);
        }
        if (_stage4FishPond != null)
        {
            _stage4FishPond.SetVariantCount(count);
        }
        _currentAnimals = count;
        UpdateAmbientAudio();
    }

    /// <summary>
    /// Sets the same flow on the fountain of every stage, including inactive ones, so a later stage
    /// change needs no extra call. Fountains are found once, with inactive children included.
    /// </summary>
    private void ApplyFountain(int flow)
    {
        _currentFountainFlow = flow;
        if (_stageFountains == null)
        {
            var roots = new[] { _stage1Root, _stage2Root, _stage3Root, _stage4Root };
            _stageFountains = new GardenFountain[roots.Length];
            for (var i = 0; i < roots.Length; i++)
            {
                if (roots[i] != null)
                {
                    _stageFountains[i] = roots[i].GetComponentInChildren<GardenFountain>(true);
                }
            }
        }
        for (var i = 0; i < _stageFountains.Length; i++)
        {
            if (_stageFountains[i] != null)
            {
                _stageFountains[i].SetFlow(flow);
            }
        }
        UpdateAmbientAudio();
    }

    /// <summary>
    /// Ignores every channel but ambiance.
    /// </summary>
    private void OnAudioVolumeChanged(AudioVolumes.Channel channel, float volume01)
    {
        if (channel == AudioVolumes.Channel.Ambiance)
        {
            ApplyAmbientVolume(volume01);
        }
    }

    private void ApplyAmbientVolume(float volume01)
    {
        _ambientVolume01 = AudioVolumes.ToAmplitude(volume01);
        UpdateAmbientAudio();
    }

    /// <summary>
    /// Bird volume grows with the stage: (stage − 1) / 3, so stage 1 is silent. It is then scaled
    /// from 0.6 to 1 by how full the stage-4 animal slots are. Example: stage 3, 2 of 4 slots:
    /// 0.667 × Lerp(0.6, 1, 0.5) = 0.667 × 0.8 ≈ 0.53 of the ambiance amplitude. Fountain volume is
    /// flow × 0.25, so flow 4 gives full volume and flow 2 gives half.
    /// </summary>
    private void UpdateAmbientAudio()
    {
        if (_birdsSource != null)
        {
            var stageFactor = (_currentStage - 1) / 3f;
            var steadySlots = ResolveStage4AnimalSlots();
            var animalsFactor = steadySlots > 0
                ? Mathf.Clamp01(_currentAnimals / (float)steadySlots)
                : 0f;
            SetAmbientVolume(_birdsSource, _ambientVolume01 * stageFactor * Mathf.Lerp(0.6f, 1f, animalsFactor));
        }
        if (_fountainSource != null)
        {
            SetAmbientVolume(_fountainSource, _ambientVolume01 * (_currentFountainFlow * 0.25f));
        }
    }

    /// <summary>
    /// Stops a source whose clamped volume is 0.001 or less, and starts a silent one once its
    /// volume rises. Sources are only playing while they can be heard.
    /// </summary>
    private static void SetAmbientVolume(AudioSource source, float volume01)
    {
        source.volume = Mathf.Clamp01(volume01);
        if (source.volume <= 0.001f)
        {
            if (source.isPlaying)
            {
                source.Stop();
            }
        }
        else if (!source.isPlaying)
        {
            source.Play();
        }
    }

    /// <summary>
    /// Any state other than "dry" or "lush", including null, uses the normal label.
    /// </summary>
    private static string LocKeyForState(string visualState)
    {
        switch (visualState)
        {
            case "dry":
                return "MenuGarden_State_Dry";
            case "lush":
                return "MenuGarden_State_Lush";
            default:
                return "MenuGarden_State_Normal";
        }
    }

    /// <summary>
    /// Visibility is recomputed on every call, but listeners are added only once, guarded by
    /// _debugWired. Users without test tools never get any slider wiring.
    /// </summary>
    private void SetupDebugPanel()
    {
        var ut = AppManager.instance != null ? AppManager.instance.userManager : null;
        var show = ut != null && ut.CanUseTestTools;
        if (_debugToggleButton != null)
        {
            _debugToggleButton.gameObject.SetActive(show);
        }
        if (_debugPanel != null)
        {
            _debugPanel.SetActive(show && !_debugCollapsed);
        }
        if (!show || _debugWired)
        {
            return;
        }
        // If no score slider is assigned, the first Slider found under the panel, inactive ones
        // included, is used.
        if (_debugScoreSlider == null && _debugPanel != null)
        {
            _debugScoreSlider = _debugPanel.GetComponentInChildren<Slider>(true);
        }
        if (_debugScoreSlider != null)
        {
            _debugScoreSlider.minValue = 0f;
            _debugScoreSlider.maxValue = 100f;
            _debugScoreSlider.wholeNumbers = true;
            var initialScore = PlayerPrefs.GetInt("garden_last_score_percent", 0);
            // SetValueWithoutNotify places each slider at its start value without firing its
            // handler, so the garden shown from saved values is not replaced while the panel is
            // wired.
            _debugScoreSlider.SetValueWithoutNotify(Mathf.Clamp(initialScore, 0, 100));
            _debugScoreSlider.onValueChanged.AddListener(OnDebugScoreChanged);
            UpdateDebugLabel(Mathf.RoundToInt(_debugScoreSlider.value));
        }
        if (_debugFountainSlider != null)
        {
            _debugFountainSlider.minValue = 0f;
            _debugFountainSlider.maxValue = 4f;
            _debugFountainSlider.wholeNumbers = true;
            var initialFlow = PlayerPrefs.GetInt("garden_last_fountain_flow", 0);
            _debugFountainSlider.SetValueWithoutNotify(Mathf.Clamp(initialFlow, 0, 4));
            _debugFountainSlider.onValueChanged.AddListener(OnDebugFountainChanged);
            UpdateFountainDebugLabel(Mathf.RoundToInt(_debugFountainSlider.value));
        }
        if (_debugSunSlider != null)
        {
            _debugSunSlider.minValue = 0f;
            _debugSunSlider.maxValue = 24f;
            _debugSunSlider.wholeNumbers = false;
            // Starts at the device's local time as fractional hours. Example: 14:30 gives 14.5.
            var localHour = (float)DateTime.Now.TimeOfDay.TotalHours;
            _debugSunSlider.SetValueWithoutNotify(Mathf.Clamp(localHour, 0f, 24f));
            _debugSunSlider.onValueChanged.AddListener(OnDebugSunChanged);
            UpdateSunDebugLabel(_debugSunSlider.value);
        }
        if (_debugAnimalsSlider != null)
        {
            _debugAnimalsSlider.minValue = 0f;
            // Its range is the stage-4 animal slot count, and it starts at full, so a preview of
            // stage 4 shows every animal.
            _debugAnimalsSlider.maxValue = ResolveStage4AnimalSlots();
            _debugAnimalsSlider.wholeNumbers = true;
            _debugAnimalsSlider.SetValueWithoutNotify(_debugAnimalsSlider.maxValue);
            _debugAnimalsSlider.onValueChanged.AddListener(OnDebugAnimalsChanged);
            UpdateAnimalsDebugLabel(Mathf.RoundToInt(_debugAnimalsSlider.value));
        }
        if (_debugFishSlider != null)
        {
            _debugFishSlider.minValue = 0f;
            _debugFishSlider.maxValue = ResolveStage4FishSlots();
            _debugFishSlider.wholeNumbers = true;
            _debugFishSlider.SetValueWithoutNotify(0f);
            _debugFishSlider.onValueChanged.AddListener(OnDebugFishChanged);
            UpdateFishDebugLabel(0);
        }
        if (_debugBirdSlider != null)
        {
            _debugBirdSlider.minValue = 0f;
            _debugBirdSlider.maxValue = ResolveMaxBirdCount();
            _debugBirdSlider.wholeNumbers = true;
            _debugBirdSlider.SetValueWithoutNotify(0f);
            _debugBirdSlider.onValueChanged.AddListener(OnDebugBirdChanged);
            UpdateBirdDebugLabel(0);
        }
        if (_debugAnchorsSlider != null)
        {
            _debugAnchorsSlider.minValue = 0f;
            _debugAnchorsSlider.maxValue = 1f;
            _debugAnchorsSlider.wholeNumbers = true;
            _debugAnchorsSlider.SetValueWithoutNotify(0f);
            _debugAnchorsSlider.onValueChanged.AddListener(OnDebugAnchorsChanged);
            UpdateAnchorsDebugLabel(false);
        }
        if (_debugCatSlider != null)
        {
            _debugCatSlider.minValue = 0f;
            // Slider value 0 maps to the "normal" label; values 1 and up index
            // GardenCat.DebugPhases.
            _debugCatSlider.maxValue = GardenCat.DebugPhases.Length - 1;
            _debugCatSlider.wholeNumbers = true;
            _debugCatSlider.SetValueWithoutNotify(0f);
            _debugCatSlider.onValueChanged.AddListener(OnDebugCatChanged);
            UpdateCatDebugLabel(0);
        }
        if (_debugToggleButton != null)
        {
            _debugToggleButton.onClick.AddListener(OnDebugToggleClicked);
        }
        UpdateDebugToggleLabel();
        _debugWired = true;
    }
    
    /// <summary>
    /// The debug score uses its own state bands (see DebugStateForScore), separate from the stage
    /// bands. It shows animals only when the score reaches stage 4 (75 or more), taking the count
    /// from the animals slider.
    /// </summary>
    private void OnDebugScoreChanged(float v)
    {
        var s = Mathf.RoundToInt(v);
        var visualState = DebugStateForScore(s);
     
        if (_stateLabel != null)
        {
            _stateLabel.text = LangManager.Get(LocKeyForState(visualState));
        }

        if (_scoreLabel != null)
        {
            _scoreLabel.text = string.Format(LangManager.Get("MenuGarden_Score"), s);
        }

        ApplyStage(s);
        ApplyAnimals(s >= 75 ? CurrentDebugAnimals() : 0);
        UpdateDebugLabel(s);
        
    }
    
    /// <summary>
    /// Falls back to int.MaxValue when no animals slider exists, and passes it on to
    /// SetVisibleCount and SetVariantCount as it is.
    /// </summary>
    private int CurrentDebugAnimals()
    {
        if (_debugAnimalsSlider != null)
        {
            return Mathf.RoundToInt(_debugAnimalsSlider.value);
        }

        return int.MaxValue;
    }
    
    private int ResolveStage4AnimalSlots()
    {
        ResolveStage4Refs();
        return _stage4Animals != null ? _stage4Animals.SlotCount : 0;
    }
    
    private int ResolveStage4FishSlots()
    {
        ResolveStage4Refs();
        return _stage4FishPond != null ? _stage4FishPond.VariantSlots : 0;
    }
    
    private void ResolveStage4Refs()
    {
        if (_stage4AnimalsResolved)
        {
            return;
        }
        if (_stage4Root != null)
        {
            _stage4Animals = _stage4Root.GetComponentInChildren<GardenAnimals>(true);
            _stage4FishPond = _stage4Root.GetComponentInChildren<GardenFishPond>(true);
        }
        _stage4AnimalsResolved = true;
    }
    
    /// <summary>
    /// Moving the slider changes the garden only while the score slider is at 75 or more, or
    /// absent. Otherwise only the label updates, and the value is used once the score reaches stage
    /// 4.
    /// </summary>
    private void OnDebugAnimalsChanged(float v)
    {
        var n = Mathf.RoundToInt(v);
        if (_debugScoreSlider == null || _debugScoreSlider.value >= 75f)
        {
            ApplyAnimals(n);
        }
        UpdateAnimalsDebugLabel(n);
    }
    
    private void UpdateAnimalsDebugLabel(int count)
    {
        if (_debugAnimalsLabel == null)
        {
            return;
        }
        _debugAnimalsLabel.text = string.Format("DEBUG — animaux : {0}", count);
    }
    
    private void OnDebugFishChanged(float v)
    {
        var n = Mathf.RoundToInt(v);
        ResolveStage4Refs();
        if (_stage4FishPond != null)
        {
            // Slider value 0 passes −1 to SetDebugLoop; values 1 and up pass a zero-based index.
            _stage4FishPond.SetDebugLoop(n - 1);
        }
        UpdateFishDebugLabel(n);
    }
    
    private void UpdateFishDebugLabel(int n)
    {
        if (_debugFishLabel == null)
        {
            return;
        }
        _debugFishLabel.text = n <= 0 ? "DEBUG — poisson : normal" : string.Format("DEBUG — poisson : {0}", n);
    }
    
    private void OnDebugBirdChanged(float v)
    {
        var n = Mathf.RoundToInt(v);
        ApplyDebugBird(n);
        UpdateBirdDebugLabel(n);
    }
    
    /// <summary>
    /// n of 0 or less shows every bird of the active stage with no rush. n of 1 or more shows only
    /// bird n − 1 and sets it rushing. Example: n = 2 keeps index 1 only. A value above the bird
    /// count hides them all.
    /// </summary>
    private void ApplyDebugBird(int n)
    {
        var root = ActiveStageRoot();
        if (root == null)
        {
            return;
        }
        var birds = root.GetComponentsInChildren<BirdFlight>(true);
        for (var i = 0; i < birds.Length; i++)
        {
            var isTarget = i == n - 1;
            birds[i].gameObject.SetActive(n <= 0 || isTarget);
            birds[i].SetDebugRush(isTarget);
        }
    }
    
    private void UpdateBirdDebugLabel(int n)
    {
        if (_debugBirdLabel == null)
        {
            return;
        }
        _debugBirdLabel.text = n <= 0 ? "DEBUG — oiseau : normal" : string.Format("DEBUG — oiseau : {0}", n);
    }
    
    private void OnDebugCatChanged(float v)
    {
        var n = Mathf.RoundToInt(v);
        // The cat is looked up on each change instead of being cached, and only under the stage-4
        // root.
        var cat = _stage4Root != null ? _stage4Root.GetComponentInChildren<GardenCat>(true) : null;
        if (cat != null)
        {
            cat.SetDebugLoop(n);
        }
        UpdateCatDebugLabel(n);
    }
    
    private void UpdateCatDebugLabel(int n)
    {
        if (_debugCatLabel == null)
        {
            return;
        }
        var phase = n > 0 && n < GardenCat.DebugPhases.Length ? GardenCat.DebugPhases[n] : "normal";
        _debugCatLabel.text = "DEBUG — chat : " + phase;
    }
    
    private void OnDebugAnchorsChanged(float v)
    {
        RefreshDebugOverlay();
        UpdateAnchorsDebugLabel(Mathf.RoundToInt(v) > 0);
    }
    
    private void UpdateAnchorsDebugLabel(bool on)
    {
        if (_debugAnchorsLabel == null)
        {
            return;
        }
        _debugAnchorsLabel.text = on ? "DEBUG — ancres : ON" : "DEBUG — ancres : OFF";
    }
    
    /// <summary>
    /// Shows the anchor overlay only on the active stage's root while the anchors slider is on, and
    /// hides it on every other root. ApplyStage calls it so the overlay follows stage changes.
    /// </summary>
    private void RefreshDebugOverlay()
    {
        var show = _debugWired && _debugAnchorsSlider != null && Mathf.RoundToInt(_debugAnchorsSlider.value) > 0;
        var active = ActiveStageRoot();
        var roots = new[] { _stage1Root, _stage2Root, _stage3Root, _stage4Root };
        foreach (var r in roots)
        {
            if (r == null)
            {
                continue;
            }
            if (show && r == active)
            {
                GardenDebugOverlay.Show(r.transform as RectTransform);
            }
            else
            {
                GardenDebugOverlay.Hide(r.transform as RectTransform);
            }
        }
    }
    
    /// <summary>
    /// Clamps the stage so a value outside 1–4 still picks the first or last root. The result can
    /// be null if that root is not assigned.
    /// </summary>
    private GameObject ActiveStageRoot()
    {
        var roots = new[] { _stage1Root, _stage2Root, _stage3Root, _stage4Root };
        var i = Mathf.Clamp(_currentStage - 1, 0, roots.Length - 1);
        return roots[i];
    }
    
    /// <summary>
    /// The bird slider's range is the largest bird count of any one stage, inactive birds included.
    /// On stages with fewer birds, high values hide them all.
    /// </summary>
    private int ResolveMaxBirdCount()
    {
        var max = 0;
        var roots = new[] { _stage1Root, _stage2Root, _stage3Root, _stage4Root };
        foreach (var r in roots)
        {
            if (r != null)
            {
                max = Mathf.Max(max, r.GetComponentsInChildren<BirdFlight>(true).Length);
            }
        }
        return max;
    }
    
    /// <summary>
    /// Only this handler and the initial field value control collapse; SetupDebugPanel reads the
    /// flag but never changes it.
    /// </summary>
    private void OnDebugToggleClicked()
    {
        _debugCollapsed = !_debugCollapsed;
        if (_debugPanel != null)
        {
            _debugPanel.SetActive(!_debugCollapsed);
        }
        UpdateDebugToggleLabel();
    }
    
    private void UpdateDebugToggleLabel()
    {
        if (_debugToggleLabel == null)
        {
            return;
        }
        // The up arrow shows while collapsed and the down arrow while expanded.
        _debugToggleLabel.text = _debugCollapsed ? "DEBUG ▲" : "DEBUG ▼";
    }

    private void UpdateDebugLabel(int s)
    {
        if (_debugScoreLabel == null)
        {
            return;
        }
        _debugScoreLabel.text = string.Format("DEBUG — score : {0}", s);
    }

    private void OnDebugFountainChanged(float v)
    {
        var flow = Mathf.RoundToInt(v);
        ApplyFountain(flow);
        UpdateFountainDebugLabel(flow);
    }

    private void UpdateFountainDebugLabel(int flow)
    {
        if (_debugFountainLabel == null)
        {
            return;
        }
        _debugFountainLabel.text = string.Format("DEBUG — débit : {0}", flow);
    }

    private void OnDebugSunChanged(float v)
    {
        ApplySunPreviewHour(v);
        UpdateSunDebugLabel(v);
    }
    
    /// <summary>
    /// SunArcs from all four stages are collected on first use, inactive ones included, and the
    /// list is reused for every later preview hour.
    /// </summary>
    private void ApplySunPreviewHour(float hour)
    {
        if (_stageSuns == null)
        {
            var suns = new List<SunArc>();
            var roots = new[] { _stage1Root, _stage2Root, _stage3Root, _stage4Root };
            foreach (var root in roots)
            {
                if (root != null)
                {
                    suns.AddRange(root.GetComponentsInChildren<SunArc>(true));
                }
            }
            _stageSuns = suns.ToArray();
        }
        for (var i = 0; i < _stageSuns.Length; i++)
        {
            if (_stageSuns[i] != null)
            {
                _stageSuns[i].SetPreviewHour(hour);
            }
        }
    }

    private void UpdateSunDebugLabel(float hour)
    {
        if (_debugSunLabel == null)
        {
            return;
        }
        // The label rounds to the nearest hour (13.6 shows 14h), but the suns receive the
        // unrounded value.
        _debugSunLabel.text = string.Format("DEBUG — heure : {0}h", Mathf.RoundToInt(hour));
    }
    
    /// <summary>
    /// Bands are 33 and below for dry, 34–66 for normal and 67 and up for lush. These are separate
    /// from the 25/50/75 stage limits, so a score of 30 shows stage 2 with the dry label.
    /// </summary>
    private static string DebugStateForScore(int s)
    {
        if (s < 34)
        {
            return "dry";
        }
        if (s > 66)
        {
            return "lush";
        }
        return "normal";
    }
}
