/*
 * Runs a countdown timer screen: the user picks a duration, then starts, pauses, stops, or
 * dismisses a finished run, and button visibility, the time input and a VisualTimer are kept in
 * step. While running or paused, the state is written to PlayerPrefs as either a UTC end instant
 * or the paused remaining seconds, plus the starting duration, so Start can rebuild it through
 * RestoreFromPersistedState. While running, a local notification is scheduled for the end. The
 * VisualTimer drives the flow back: its change event updates the input and plays sounds as
 * checkpoints are crossed, and its end event shows the finish view. Recently started durations are
 * kept as a capped JSON list of whole seconds and offered as quick-pick buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Guides;
using App.Managers;
using App.Menus;
using App.Popups;
using App.UI;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Button listeners are added in Awake and removed in OnDestroy. The VisualTimer events are
/// subscribed in Start but unsubscribed in OnDestroy.
/// </summary>
public class MenuWidgetTimeTimer : MenuWidgetBase
{
    [SerializeField]
    private VisualTimer _visualTimer;
    [SerializeField]
    private FieldLabeledTime _timeInput;
    [SerializeField]
    private Button _startButton;
    [SerializeField]
    private Button _stopButton;
    [SerializeField]
    private Button _pauseButton;
    [SerializeField]
    private Button _pauseOnButton;
    [SerializeField]
    private Button _pauseOffButton;
    [SerializeField]
    private GameObject _visualPause;
    [SerializeField]
    private GameObject _visualFinish;
    [SerializeField]
    private GameObject _visualInstructions;
    [SerializeField]
    private Button _finishDismissButton;

    [Header("Customization")]
    [SerializeField]
    private Button _directionCwButton;
    [SerializeField]
    private Button _directionCcwButton;
    [SerializeField]
    private Button _colorButton;
    [SerializeField]
    private GameObject _quickPicksRoot;
    [SerializeField]
    private Button[] _quickPickButtons;
    [SerializeField]
    private TextMeshProUGUI[] _quickPickLabels;
    [SerializeField]
    private Button _settingsButton;
    [SerializeField]
    private AudioSource _audioSource;
    [SerializeField]
    private AudioClip _endSound;
    [SerializeField]
    private AudioClip[] _endSounds;
    [SerializeField]
    private AudioClip _checkpointSound;
    [SerializeField]
    private AudioClip[] _checkpointSounds;
    [SerializeField]
    private TimerSoundBank _soundBank;
    /// <summary>
    /// Cap on the recent-durations list; PushLastDuration trims anything beyond it, dropping the
    /// oldest entries.
    /// </summary>
    private const int LAST_DURATIONS_MAX = 5;
    /// <summary>
    /// Number of noise-detector playback holds still outstanding, one per sound coroutine that has
    /// not yet released. OnDisable drains it, because a coroutine that is stopped before its wait
    /// ends never reaches its own release call.
    /// </summary>
    private int _micHolds;
    /// <summary>
    /// Index into the end-sound bank. A negative value means no end sound; values past the bank's
    /// end are clamped to the last clip.
    /// </summary>
    private int _endSoundIndex = 0;
    /// <summary>
    /// Same convention as the end-sound index, but for the checkpoint bank.
    /// </summary>
    private int _checkpointSoundIndex = 0;
    /// <summary>
    /// Seconds used when no starting duration is known. At 3600 s this equals the upper bound that
    /// Start gives the input range.
    /// </summary>
    private float _defaultTime = 3600;
    /// <summary>
    /// Raised only while a quick pick writes the input. This keeps OnTimeChanged from treating that
    /// write as a manual edit and clearing the selection.
    /// </summary>
    private bool _isSettingFromQuickPick;
    /// <summary>
    /// Most recent first, whole positive seconds, no duplicates, at most LAST_DURATIONS_MAX
    /// entries; index i feeds quick-pick button i.
    /// </summary>
    private List<float> _lastDurations = new List<float>();
    /// <summary>
    /// Duration of the highlighted quick pick, or -1 when none is highlighted; buttons are matched
    /// against it by value.
    /// </summary>
    private float _selectedQuickPickDuration = -1f;
    /// <summary>
    /// Passed both when scheduling and when cancelling, so the two calls refer to the same
    /// notification.
    /// </summary>
    private const string TIMER_NOTIF_IDENTIFIER = "TimerFinished";
    /// <summary>
    /// Handle returned by ScheduleLocal; reset to 0 after a cancel or when the timer ends.
    /// </summary>
    private int _scheduledNotifHandle;

    /// <summary>
    /// Last remaining seconds reported by the VisualTimer, reset to 0 on stop and dismiss. When
    /// positive, it takes precedence over the input value for scheduling the notification and
    /// persisting the running state.
    /// </summary>
    private float _lastKnownRemainingTime;
    // Baseline seconds captured at Start; 0 while idle/finished.
    private float _durationAtStart;
    // Last seen remaining-time value for the running timer; for checkpoint crossing detection.
    private float _lastSeenTime = -1f;

    /// <summary>
    /// JsonUtility serializes objects with fields rather than a bare list, so the list is wrapped
    /// in this class to be stored.
    /// </summary>
    [Serializable]
    private class LastDurationsData
    {
        public List<float> durations = new List<float>();
    }

    /// <summary>
    /// Returns an empty list for an empty string or missing data, and otherwise keeps only positive
    /// whole-number entries. For example, stored [600, 90.5, -5, 0] parses to [600].
    /// </summary>
    public static List<float> ParseLastDurations(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return new List<float>();
        }

        LastDurationsData data = JsonUtility.FromJson<LastDurationsData>(json);
        if (data == null || data.durations == null)
        {
            return new List<float>();
        }

        // Mathf.Approximately allows for float drift, so a value such as 600.0000001 still counts
        // as whole.
        return data.durations.FindAll(d => d > 0f && Mathf.Approximately(d, Mathf.Round(d)));
    }

    /// <summary>
    /// Writes the list under the durations field of the wrapper; ParseLastDurations reads the same
    /// shape back.
    /// </summary>
    public static string SerializeLastDurations(List<float> durations)
    {
        return JsonUtility.ToJson(new LastDurationsData { durations = durations });
    }

    /// <summary>
    /// Rounds the value, rejects results of zero or below (for example 0.4 rounds to 0), moves an
    /// existing equal entry to the front, then trims to max. For example, [300, 600, 900] plus
    /// 600.4 becomes [600, 300, 900]. Returns false only on rejection, so callers skip saving.
    /// </summary>
    public static bool PushLastDuration(List<float> durations, float duration, int max)
    {
        duration = Mathf.Round(duration);
        if (duration <= 0f)
        {
            return false;
        }

        durations.RemoveAll(d => Mathf.Approximately(d, duration));
        durations.Insert(0, duration);
        if (durations.Count > max)
        {
            durations.RemoveRange(max, durations.Count - max);
        }

        return true;
    }

    /// <summary>
    /// The start button is visible only when idle, so this begins a new run; resuming from pause
    /// goes through TogglePauseTimer instead.
    /// </summary>
    private void OnStartClicked()
    {
        // The baseline is captured, and the duration recorded in the quick-pick history, only when
        // no run is in progress.
        if (_durationAtStart <= 0f)
        {
            _durationAtStart = _timeInput.timeInSecond;
            PushLastDuration(_durationAtStart);
            _lastSeenTime = -1f; // reset so stale value can't trigger spurious checkpoint on first tick
        }

        // The visual timer is reset from the input value, which OnVisualTimerChanged keeps equal
        // to the latest remaining time.
        _visualTimer.InitTime(_timeInput.timeInSecond);
        _visualTimer.StartTimer();
        // Both calls derive the end time from _lastKnownRemainingTime when it is positive, and
        // otherwise from the input.
        ScheduleEndNotification();
        PersistRunning();

        _startButton.gameObject.SetActive(false);
        _stopButton.gameObject.SetActive(true);
        _pauseButton.gameObject.SetActive(true);
        _pauseOnButton.gameObject.SetActive(true);
        _pauseOffButton.gameObject.SetActive(false);

        _timeInput.SetInteractable(false);
        _visualFinish.SetActive(false);
        _visualInstructions.SetActive(false);
        SetQuickPicksInteractable(false);

        // Keeps the screen awake while counting. Stop and the end path restore the system setting.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
    }


    /// <summary>
    /// Returns to idle and refills the input with the run's starting duration rather than the time
    /// left. For example, a 600 s run stopped at 120 s shows 600 again.
    /// </summary>
    private void OnStopClicked()
    {
        // Read before _durationAtStart is cleared below; the default is used if no run was
        // started.
        float initialValue = _durationAtStart > 0f ? _durationAtStart : _defaultTime;
        _visualTimer.StopTimer();

        // Cancelling the notification and deleting the saved keys stop a later launch from
        // restoring a run the user ended.
        CancelEndNotification();
        _durationAtStart = 0f;
        _lastSeenTime = -1f;
        _lastKnownRemainingTime = 0;
        ClearPersistedState();

        _visualTimer.InitTime(initialValue);
        _timeInput.InitTime(initialValue, AppManager.instance.popupManager.popupRoot, true, true);

        _startButton.gameObject.SetActive(true);
        _stopButton.gameObject.SetActive(false);
        _pauseButton.gameObject.SetActive(false);
        _pauseOnButton.gameObject.SetActive(false);
        _pauseOffButton.gameObject.SetActive(false);

        _timeInput.SetInteractable(true);
        _visualPause.SetActive(false);
        _visualFinish.SetActive(false);
        _visualInstructions.SetActive(true);
        SetQuickPicksInteractable(true);
        UpdateQuickPicksVisuals();

        Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }

    private void OnPauseClicked()
    {
        TogglePauseTimer();
    }

    /// <summary>
    /// Chooses the branch from the visual timer's own running flag. Pausing cancels the
    /// notification and saves the remaining seconds; resuming reschedules and saves a new end
    /// instant from _lastKnownRemainingTime.
    /// </summary>
    private void TogglePauseTimer()
    {
        if (_visualTimer.isRunning)
        {
            _visualTimer.StopTimer();
            CancelEndNotification();
            PersistPaused();
        }
        else
        {
            _visualTimer.StartTimer();
            ScheduleEndNotification();
            PersistRunning();
        }

        // Read after the toggle so the pause overlay and buttons show the state the timer actually
        // ended up in.
        bool paused = !_visualTimer.isRunning;
        _visualPause.SetActive(paused);
        _pauseOnButton.gameObject.SetActive(!paused);
        _pauseOffButton.gameObject.SetActive(paused);
    }

    private void ScheduleEndNotification()
    {
        // Cancelling first leaves at most one pending end notification, however many times pause
        // and resume alternate.
        CancelEndNotification();
        
        float remaining = _lastKnownRemainingTime > 0f ? _lastKnownRemainingTime : _timeInput.timeInSecond;
        
        // A zero or negative remaining time schedules nothing.
        if (remaining <= 0f)
        {
            return;
        }
        DateTime endUtc = DateTime.UtcNow.AddSeconds(remaining);
        _scheduledNotifHandle = NotificationsManager.ScheduleLocal(
            NotificationsManager.Type.TimerFinished,
            L.Get("Notification_TimerFinished_Title"),
            L.Get("Notification_TimerFinished_Body"),
            endUtc,
            TIMER_NOTIF_IDENTIFIER);
    }

    private void CancelEndNotification()
    {
        // Resets the handle so a later cancel refers to no notification.
        NotificationsManager.CancelScheduled(_scheduledNotifHandle, TIMER_NOTIF_IDENTIFIER);
        _scheduledNotifHandle = 0;
    }

    /// <summary>
    /// Saves an absolute end instant rather than remaining seconds, so time spent with the app
    /// closed counts on restore. For example, 300 s left gives an end of now plus 300 s. The "o"
    /// round-trip format matches the RoundtripKind parse in RestoreFromPersistedState.
    /// </summary>
    private void PersistRunning()
    {
        float remaining = _lastKnownRemainingTime > 0f ? _lastKnownRemainingTime : _timeInput.timeInSecond;
        DateTime endUtc = DateTime.UtcNow.AddSeconds(remaining);
        PlayerPrefs.SetString("timer_end_utc", endUtc.ToString("o"));
        // The paused key is removed so the saved state describes only the running case.
        PlayerPrefs.DeleteKey("timer_paused_s");
        PlayerPrefs.SetFloat("timer_dur_start_s", _durationAtStart);
        PlayerPrefs.Save();
        Debug.Log($"[TimeTimer] PersistRunning remaining={remaining}s endUtc={endUtc:o}");
    }

    /// <summary>
    /// Deleting the end key sends a later restore into the paused branch. There the saved seconds
    /// are shown unchanged, however long the app was closed.
    /// </summary>
    private void PersistPaused()
    {
        PlayerPrefs.DeleteKey("timer_end_utc");
        PlayerPrefs.SetFloat("timer_paused_s", _lastKnownRemainingTime);
        PlayerPrefs.SetFloat("timer_dur_start_s", _durationAtStart);
        PlayerPrefs.Save();
        Debug.Log($"[TimeTimer] PersistPaused remaining={_lastKnownRemainingTime}s");
    }

    private void ClearPersistedState()
    {
        PlayerPrefs.DeleteKey("timer_end_utc");
        PlayerPrefs.DeleteKey("timer_paused_s");
        PlayerPrefs.DeleteKey("timer_dur_start_s");
        PlayerPrefs.Save();
        Debug.Log("[TimeTimer] ClearPersistedState");
    }

    // Returns true if a running, paused or finished state was restored.
    private bool RestoreFromPersistedState()
    {
        // The starting duration is read first so that stop or dismiss after a restore still
        // returns to the original duration. The running state is checked before the paused one;
        // with neither present, the widget stays idle.
        _durationAtStart = PlayerPrefs.GetFloat("timer_dur_start_s", 0f);
        string endStr = PlayerPrefs.GetString("timer_end_utc", string.Empty);
        Debug.Log($"[TimeTimer] Restore: endStr='{endStr}' durationAtStart={_durationAtStart}");
        if (!string.IsNullOrEmpty(endStr)
            && DateTime.TryParse(endStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime endUtc))
        {
            // Clamped at zero. A run that expired while the app was closed takes the finish path:
            // the saved state is cleared, the timer is marked finished, and OnTimerEnd plays the
            // end sound and shows the finish view.
            float remaining = (float)Math.Max(0d, (endUtc - DateTime.UtcNow).TotalSeconds);
            if (remaining <= 0f)
            {
                ClearPersistedState();
                _visualTimer.MarkFinished();
                OnTimerEnd();
                return true;
            }
            // Resumes from the recomputed remaining time. For example, an end saved as now plus
            // 300 s and reopened 120 s later resumes at 180 s.
            _visualTimer.InitTime(remaining);
            _visualTimer.StartTimer();
            _startButton.gameObject.SetActive(false);
            _stopButton.gameObject.SetActive(true);
            _pauseButton.gameObject.SetActive(true);
            _pauseOnButton.gameObject.SetActive(true);
            _pauseOffButton.gameObject.SetActive(false);
            _timeInput.SetInteractable(false);
            _visualFinish.SetActive(false);
            _visualInstructions.SetActive(false);
            _visualPause.SetActive(false);
            SetQuickPicksInteractable(false);
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            return true;
        }

        // A paused entry is restored only when its value is positive; zero falls through to the
        // idle setup below.
        if (PlayerPrefs.HasKey("timer_paused_s"))
        {
            float pausedRemaining = PlayerPrefs.GetFloat("timer_paused_s", 0f);
            if (pausedRemaining > 0f)
            {
                _visualTimer.InitTime(pausedRemaining);
                // Set explicitly so that a later resume through TogglePauseTimer schedules and
                // persists from this value instead of the input.
                _lastKnownRemainingTime = pausedRemaining;
                _startButton.gameObject.SetActive(false);
                _stopButton.gameObject.SetActive(true);
                _pauseButton.gameObject.SetActive(true);
                _pauseOnButton.gameObject.SetActive(false);
                _pauseOffButton.gameObject.SetActive(true);
                _timeInput.SetInteractable(false);
                _visualFinish.SetActive(false);
                _visualInstructions.SetActive(false);
                _visualPause.SetActive(true);
                _selectedQuickPickDuration = -1f;
                UpdateQuickPicksVisuals();
                SetQuickPicksInteractable(false);
                return true;
            }
        }
        // Idle case: no quick pick is highlighted and the picks are usable again.
        _selectedQuickPickDuration = -1f;
        UpdateQuickPicksVisuals();
        SetQuickPicksInteractable(true);
        return false;
    }

    /// <summary>
    /// A manual edit drops the quick-pick highlight, but a change raised while a quick pick is
    /// applying its value keeps it. The visual timer is re-initialised on every change so the dial
    /// previews the new duration.
    /// </summary>
    private void OnTimeChanged(float time)
    {
        if (!_isSettingFromQuickPick && _selectedQuickPickDuration >= 0f)
        {
            _selectedQuickPickDuration = -1f;
            UpdateQuickPicksVisuals();
        }
        _visualTimer.InitTime(time);
    }

    /// <summary>
    /// Remaining-time thresholds in seconds, largest first: 30 min, 10 min, 1 min, 10 s, then each
    /// of the last five seconds.
    /// </summary>
    private static readonly float[] CHECKPOINTS = new float[] { 1800f, 600f, 60f, 10f, 5f, 4f, 3f, 2f, 1f };

    /// <summary>
    /// Records the time, mirrors it into the input, and plays a checkpoint sound for every
    /// threshold crossed since the previous update. For example, 600.2 then 599.8 crosses 600 and
    /// plays one sound, while a jump from 11 to 3 crosses 10, 5, 4 and 3 and plays four.
    /// </summary>
    private void OnVisualTimerChanged(float time)
    {
        _lastKnownRemainingTime = time;
        _timeInput.InitTime(time, AppManager.instance.popupManager.popupRoot, true, true);
        // Requiring a positive previous value means the first update after a start or reset never
        // plays a sound.
        if (_visualTimer.isRunning && _lastSeenTime > 0f)
        {
            foreach (float cp in CHECKPOINTS)
            {
                if (_lastSeenTime > cp && time <= cp)
                {
                    PlayCheckpointSoundIfEnabled();
                }
            }
        }
        // Storing -1 whenever an update arrives while the timer is not running disables crossing
        // checks on the next update.
        _lastSeenTime = _visualTimer.isRunning ? time : -1f;
    }

    /// <summary>
    /// Reached from the visual timer's end event and from an expired restore. Every control button
    /// is hidden, so dismiss is the only way back to idle. _durationAtStart is left set so dismiss
    /// can refill the input with it.
    /// </summary>
    private void OnTimerEnd()
    {
        _scheduledNotifHandle = 0; // notification already fired externally
        _lastSeenTime = -1f;
        ClearPersistedState();
        PlayEndSoundIfEnabled();
        _startButton.gameObject.SetActive(false);
        _stopButton.gameObject.SetActive(false);
        _pauseButton.gameObject.SetActive(false);
        _pauseOnButton.gameObject.SetActive(false);
        _pauseOffButton.gameObject.SetActive(false);
        _visualPause.SetActive(false);
        _visualInstructions.SetActive(false);
        _visualFinish.SetActive(true);
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }

    /// <summary>
    /// Mirrors the stop reset. It does not cancel or clear persisted state, because OnTimerEnd has
    /// already cleared it.
    /// </summary>
    private void OnFinishDismissed()
    {
        float initialValue = _durationAtStart > 0f ? _durationAtStart : _defaultTime;
        _durationAtStart = 0f;
        _lastKnownRemainingTime = 0;

        _visualTimer.InitTime(initialValue);
        _timeInput.InitTime(initialValue, AppManager.instance.popupManager.popupRoot, true, true);

        UpdateQuickPicksVisuals();
        SetQuickPicksInteractable(true);

        _startButton.gameObject.SetActive(true);
        _stopButton.gameObject.SetActive(false);
        _pauseButton.gameObject.SetActive(false);
        _pauseOnButton.gameObject.SetActive(false);
        _pauseOffButton.gameObject.SetActive(false);

        _timeInput.SetInteractable(true);
        _visualPause.SetActive(false);
        _visualFinish.SetActive(false);
        _visualInstructions.SetActive(true);
    }

    /// <summary>
    /// Releases every outstanding playback hold. If the timer is still running, it passes the end
    /// instant and the chosen clip to TimerSoundService, which is told to stop tracking again in
    /// OnEnable.
    /// </summary>
    private void OnDisable()
    {
        while (_micHolds > 0) ReleaseMicHold();
        if (_visualTimer != null && _visualTimer.isRunning && AppManager.instance != null)
        {
            // The end instant is computed from the last reported remaining seconds.
            DateTime endUtc = DateTime.UtcNow.AddSeconds(_lastKnownRemainingTime);
            TimerSoundService.instance.BeginTracking(endUtc, SelectedEndSound);
        }
    }

    private void OnEnable()
    {
        if (TimerSoundService.instance != null)
        {
            TimerSoundService.instance.EndTracking();
        }
    }

    /// <summary>
    /// Registers guide anchors, binds the audio source to the timer volume channel, and wires every
    /// button. Optional buttons are skipped when unassigned. It then hides all controls except the
    /// start button, which keeps its scene state.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        GuideAnchors.Register(this, "Duration", _timeInput);
        GuideAnchors.Register(this, "Start", _startButton, _pauseOnButton, _pauseOffButton, _stopButton);
        AudioVolumes.Bind(_audioSource, AudioVolumes.Channel.Timer);
        _timeInput.onTimeChanged.AddListener(OnTimeChanged);
        _startButton.onClick.AddListener(OnStartClicked);
        _stopButton.onClick.AddListener(OnStopClicked);
        _pauseButton.onClick.AddListener(OnPauseClicked);
        _pauseOnButton.onClick.AddListener(OnPauseClicked);
        _pauseOffButton.onClick.AddListener(OnPauseClicked);
        if (_finishDismissButton != null)
            _finishDismissButton.onClick.AddListener(OnFinishDismissed);
        if (_directionCwButton != null)
            _directionCwButton.onClick.AddListener(OnDirectionToggleClicked);
        if (_directionCcwButton != null)
            _directionCcwButton.onClick.AddListener(OnDirectionToggleClicked);
        if (_colorButton != null)
            _colorButton.onClick.AddListener(OnColorButtonClicked);
        if (_settingsButton != null)
            _settingsButton.onClick.AddListener(OnSettingsClicked);
        if (_quickPickButtons != null)
        {
            for (int i = 0; i < _quickPickButtons.Length; i++)
            {
                // Copies the loop index so each lambda captures its own value rather than the
                // shared loop variable.
                int idx = i;
                if (_quickPickButtons[i] != null)
                    _quickPickButtons[i].onClick.AddListener(() => OnQuickPickClicked(idx));
            }
        }

        _stopButton.gameObject.SetActive(false);
        _pauseButton.gameObject.SetActive(false);
        _pauseOnButton.gameObject.SetActive(false);
        _pauseOffButton.gameObject.SetActive(false);
        _visualPause.SetActive(false);
        _visualFinish.SetActive(false);
        _visualInstructions.SetActive(true);
    }

    protected override void OnDestroy()
    {
        _timeInput.onTimeChanged.RemoveListener(OnTimeChanged);
        _startButton.onClick.RemoveListener(OnStartClicked);
        _stopButton.onClick.RemoveListener(OnStopClicked);
        _pauseButton.onClick.RemoveListener(OnPauseClicked);
        _pauseOnButton.onClick.RemoveListener(OnPauseClicked);
        _pauseOffButton.onClick.RemoveListener(OnPauseClicked);
        if (_finishDismissButton != null)
            _finishDismissButton.onClick.RemoveListener(OnFinishDismissed);
        if (_directionCwButton != null)
            _directionCwButton.onClick.RemoveListener(OnDirectionToggleClicked);
        if (_directionCcwButton != null)
            _directionCcwButton.onClick.RemoveListener(OnDirectionToggleClicked);
        if (_colorButton != null)
            _colorButton.onClick.RemoveListener(OnColorButtonClicked);
        if (_settingsButton != null)
            _settingsButton.onClick.RemoveListener(OnSettingsClicked);
        // The quick-pick listeners are lambdas with no stored reference, so they are removed with
        // RemoveAllListeners instead.
        if (_quickPickButtons != null)
            foreach (var b in _quickPickButtons)
                if (b != null) b.onClick.RemoveAllListeners();
        _visualTimer.onTimerEnd -= OnTimerEnd;
        _visualTimer.onTimeChanged -= OnVisualTimerChanged;
        base.OnDestroy();
    }

    /// <summary>
    /// Applies customization, shows the default duration, subscribes to the timer events and limits
    /// the input to 0 to 3600. Restore runs last so any saved state replaces these defaults.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        LoadCustomization();
        _timeInput.SetAccessibleLabel("Accessibility_TimerDuration");
        _timeInput.SetPickerTitle("Accessibility_TimerDial");
        _visualTimer.InitTime(_defaultTime);
        _visualTimer.onTimerEnd += OnTimerEnd;
        _visualTimer.onTimeChanged += OnVisualTimerChanged;
        _timeInput.InitTime(_defaultTime, AppManager.instance.popupManager.popupRoot, true, true);
        _timeInput.SetRange(0, 60 * 60);
        RestoreFromPersistedState();
    }

    private void OnSettingsClicked()
    {
        MenuTimeTimerSettings settingsMenu = AppManager.instance.menuManager.GetMenu<MenuTimeTimerSettings>(MenuId.MenuTimeTimerSettings);
        settingsMenu.Open(null);
    }

    protected override void Activation()
    {
        // Customization prefs are re-read on each activation, so values changed while the widget
        // was inactive are applied.
        base.Activation();
        LoadCustomization();
    }

    /// <summary>
    /// Fill direction defaults to clockwise when unset. A color is applied only when the stored
    /// string parses. The recent-durations list is replaced only when a stored string exists, and
    /// the quick picks are rebuilt from it either way.
    /// </summary>
    private void LoadCustomization()
    {
        bool cw = PlayerPrefs.GetString("timer_fill_cw", "1") == "1";
        _visualTimer.SetFillClockwise(cw);
        ApplyDirectionUI(cw);

        string colorStr = PlayerPrefs.GetString("timer_color", string.Empty);
        if (!string.IsNullOrEmpty(colorStr) && ColorUtility.TryParseHtmlString(colorStr, out Color color))
            _visualTimer.ApplyColor(color);

        // Runs before the indices are read, so a legacy "off" setting is already turned into -1.
        MigrateSoundPrefs();
        _endSoundIndex = PlayerPrefs.GetInt("timer_end_sound_idx", 0);
        _checkpointSoundIndex = PlayerPrefs.GetInt("timer_ckpt_sound_idx", 0);

        string lastDurs = PlayerPrefs.GetString("timer_last_durs", string.Empty);
        if (!string.IsNullOrEmpty(lastDurs))
            _lastDurations = ParseLastDurations(lastDurs);

        RefreshQuickPicks();
    }

    private void OnDirectionToggleClicked()
    {
        // Flips the timer's current direction; both direction buttons call this, since only the
        // one matching the state is visible.
        bool cw = !_visualTimer.fillClockwise;
        _visualTimer.SetFillClockwise(cw);
        ApplyDirectionUI(cw);

        PlayerPrefs.SetString("timer_fill_cw", cw ? "1" : "0");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Shows only the button that matches the current direction.
    /// </summary>
    private void ApplyDirectionUI(bool clockwise)
    {
        if (_directionCwButton != null)
            _directionCwButton.gameObject.SetActive(clockwise);
        if (_directionCcwButton != null)
            _directionCcwButton.gameObject.SetActive(!clockwise);
    }

    private void OnColorButtonClicked()
    {
        PopupColorPicker picker = AppManager.instance.popupManager.OpenPopup<PopupColorPicker>(PopupManager.PopupId.ColorPicker, true);
        // The picker opens on the gradient's color at position 0, or on white when there is no
        // gradient.
        Color initial = _visualTimer.colorGradient != null ? _visualTimer.colorGradient.Evaluate(0f) : Color.white;
        picker.InitColor(initial);
        picker.onColorChanged.AddListener(OnColorPicked);
    }

    /// <summary>
    /// Stored as "#RRGGBB" without alpha; LoadCustomization parses this string back on the next
    /// load.
    /// </summary>
    private void OnColorPicked(Color color)
    {
        _visualTimer.ApplyColor(color);
        PlayerPrefs.SetString("timer_color", "#" + ColorUtility.ToHtmlStringRGB(color));
        PlayerPrefs.Save();
    }
    /// <summary>
    /// Converts a legacy single sound flag: a stored "0" turns both sounds off by setting both
    /// indices to -1. The key is then deleted, so the conversion runs at most once.
    /// </summary>
    private void MigrateSoundPrefs()
    {
        if (!PlayerPrefs.HasKey("timer_sound")) return;
        if (PlayerPrefs.GetString("timer_sound", "1") == "0")
        {
            PlayerPrefs.SetInt("timer_end_sound_idx", -1);
            PlayerPrefs.SetInt("timer_ckpt_sound_idx", -1);
        }
        PlayerPrefs.DeleteKey("timer_sound");
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Uses the sound bank asset's end clips when it has any, and otherwise the serialized array.
    /// </summary>
    private AudioClip[] EndBank
    {
        get
        {
            bool hasNewBank = _soundBank != null && _soundBank.endSounds != null && _soundBank.endSounds.Length > 0;
            return hasNewBank ? _soundBank.endSounds : _endSounds;
        }
    }

    /// <summary>
    /// Same choice as EndBank, for checkpoint clips.
    /// </summary>
    private AudioClip[] CheckpointBank
    {
        get
        {
            bool hasNewBank = _soundBank != null && _soundBank.checkpointSounds != null && _soundBank.checkpointSounds.Length > 0;
            return hasNewBank ? _soundBank.checkpointSounds : _checkpointSounds;
        }
    }

    /// <summary>
    /// Returns null when the index is negative (sound off) and the single _endSound when the bank
    /// is empty. Otherwise the index is clamped, so index 7 with three clips selects the third.
    /// </summary>
    private AudioClip SelectedEndSound
    {
        get
        {
            if (_endSoundIndex < 0) return null;
            var bank = EndBank;
            if (bank == null || bank.Length == 0) return _endSound;
            return bank[Mathf.Clamp(_endSoundIndex, 0, bank.Length - 1)];
        }
    }

    /// <summary>
    /// Nothing plays when there is no audio source or no clip is selected.
    /// </summary>
    private void PlayEndSoundIfEnabled()
    {
        if (_audioSource == null || SelectedEndSound == null) return;
        StartCoroutine(PlayOneShotWithMicHoldEnum(_audioSource, SelectedEndSound));
    }

    /// <summary>
    /// Follows the same rules as SelectedEndSound, over the checkpoint bank and _checkpointSound.
    /// </summary>
    private AudioClip SelectedCheckpointSound
    {
        get
        {
            if (_checkpointSoundIndex < 0) return null;
            var bank = CheckpointBank;
            if (bank == null || bank.Length == 0) return _checkpointSound;
            return bank[Mathf.Clamp(_checkpointSoundIndex, 0, bank.Length - 1)];
        }
    }

    private void PlayCheckpointSoundIfEnabled()
    {
        if (_audioSource == null || SelectedCheckpointSound == null) return;
        StartCoroutine(PlayOneShotWithMicHoldEnum(_audioSource, SelectedCheckpointSound));
    }

    /// <summary>
    /// Holds the app noise detector for the clip's length so the timer's own sound is not treated
    /// as noise, then releases it. The hold counter is increased here and decreased by
    /// ReleaseMicHold.
    /// </summary>
    private IEnumerator PlayOneShotWithMicHoldEnum(AudioSource src, AudioClip clip)
    {
        AppManager.instance?.noiseDetector?.HoldForPlayback();
        _micHolds++;
        src.PlayOneShot(clip);
        yield return new WaitForSeconds(clip.length);
        ReleaseMicHold();
    }

    private void ReleaseMicHold()
    {
        // Returns early at zero, so a coroutine finishing after OnDisable drained the holds does
        // not release twice.
        if (_micHolds <= 0) return;
        _micHolds--;
        AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
    }
    private void OnQuickPickClicked(int index)
    {
        // Out-of-range indices are ignored, as are clicks while a run is running, paused or
        // finished.
        if (index < 0 || index >= _lastDurations.Count) return;
        if (_visualTimer.isRunning || _durationAtStart > 0f) return;
        // The flag surrounds the input write, so OnTimeChanged sees it as a quick-pick change.
        _isSettingFromQuickPick = true;
        float duration = _lastDurations[index];
        _timeInput.SetTime(duration);
        _visualTimer.InitTime(duration);
        _isSettingFromQuickPick = false;
        _selectedQuickPickDuration = duration;
        UpdateQuickPicksVisuals();
    }

    private void SetQuickPicksInteractable(bool interactable)
    {
        // Nothing happens when no buttons are assigned; empty slots in the array are skipped.
        if (_quickPickButtons == null) return;
        foreach (var btn in _quickPickButtons)
            if (btn != null) btn.interactable = interactable;
    }

    /// <summary>
    /// Enlarges the selected button to 1.1 scale and swaps its background skin. The label skin is
    /// changed only while the button is interactable.
    /// </summary>
    private void UpdateQuickPicksVisuals()
    {
        if (_quickPickButtons == null) return;
        for (int i = 0; i < _quickPickButtons.Length; i++)
        {
            var btn = _quickPickButtons[i];
            if (btn == null) continue;
            // Matches by value against the list, which holds no duplicates, so at most one button
            // is selected.
            bool isSelected = _selectedQuickPickDuration >= 0f && i < _lastDurations.Count
                && Mathf.Approximately(_lastDurations[i], _selectedQuickPickDuration);
            btn.transform.localScale = isSelected ? new Vector3(1.1f, 1.1f, 1f) : Vector3.one;

            var skinned = btn.GetComponentInChildren<SkinnedImage>(true);
            if (skinned != null)
                skinned.skin = isSelected ? UISkinDefinition.SkinColorDefinitions.PICKER_BUTTON_ACTIVE : UISkinDefinition.SkinColorDefinitions.SURFACE_INSIDE_2;
            var label = btn.GetComponentInChildren<SkinnedTMProUGUI>(true);
            if (label != null && btn.interactable)
            {
                label.skin = isSelected ? UISkinDefinition.SkinColorDefinitions.WHITE : UISkinDefinition.SkinColorDefinitions.MONSTROUS;
                label.UpdateSkin();
            }
        }
    }

    /// <summary>
    /// Saves and refreshes only when the shared helper accepted the duration, so a rejected zero
    /// leaves the prefs untouched.
    /// </summary>
    private void PushLastDuration(float duration)
    {
        if (!PushLastDuration(_lastDurations, duration, LAST_DURATIONS_MAX))
        {
            return;
        }

        PlayerPrefs.SetString("timer_last_durs", SerializeLastDurations(_lastDurations));
        PlayerPrefs.Save();
        RefreshQuickPicks();
    }

    /// <summary>
    /// Hides the quick-pick root when the list is empty and shows button i only when entry i
    /// exists. Its label is set to the short format of that entry, and the highlight is reapplied.
    /// </summary>
    private void RefreshQuickPicks()
    {
        if (_quickPicksRoot != null)
            _quickPicksRoot.SetActive(_lastDurations.Count > 0);

        if (_quickPickButtons == null) return;
        for (int i = 0; i < _quickPickButtons.Length; i++)
        {
            bool hasDuration = i < _lastDurations.Count;
            if (_quickPickButtons[i] != null)
                _quickPickButtons[i].gameObject.SetActive(hasDuration);
            if (hasDuration && _quickPickLabels != null && i < _quickPickLabels.Length && _quickPickLabels[i] != null)
                _quickPickLabels[i].text = FormatDurationShort(_lastDurations[i]);
        }
        UpdateQuickPicksVisuals();
    }

    /// <summary>
    /// Formats whole seconds as short text. For example, 3600 gives "1 h", 5400 gives "1 h 30",
    /// 3725 gives "1:02:05", 600 gives "10 min", 90 gives "1:30" and 45 gives "45 s".
    /// </summary>
    private static string FormatDurationShort(float seconds)
    {
        int total = Mathf.RoundToInt(seconds);
        int h = total / 3600;
        int m = (total % 3600) / 60;
        int s = total % 60;
        if (h > 0)
        {
            if (s <= 0)
                return m <= 0 ? $"{h} h" : $"{h} h {m:00}";
            return $"{h}:{m:00}:{s:00}";
        }
        if (m > 0)
            return s <= 0 ? $"{m} min" : $"{m}:{s:00}";
        return $"{s} s";
    }
}
