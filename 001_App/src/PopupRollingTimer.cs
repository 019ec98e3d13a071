/*
 * Lets the user pick a time of day, in seconds since midnight, with three vertical scroll wheels
 * for hours, minutes and seconds, whose entries Setup builds from a prefab during Awake. Each
 * scroll event lays the wheel out around the fractional index under the scroll position and
 * updates the selected value. Update then waits until the pointer is released and the wheel has
 * slowed, and snaps it to the nearest index by easing its normalized position toward a target.
 * When all three selections are set, TriggerEvent combines them, clamps the sum to the range from
 * SetRange, and passes it to the callback from SetOnTimerChanged. Closing through the close button
 * or the background reports the time given to InitTimer instead.
 */
using System.Collections.Generic;
using App.Managers;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class PopupRollingTimer : Popup
{
    [Header("PopupRollingTimer")]
    [SerializeField]
    RollingTimerElem _elemPrefab;
    [SerializeField]
    Transform _hourParent;
    [SerializeField]
    Transform _minuteParent;
    [SerializeField]
    Transform _secondParent;
    [SerializeField]
    ScrollRect _hourScroll;
    [SerializeField]
    ScrollRect _minuteScroll;
    [SerializeField]
    ScrollRect _secondScroll;
    [SerializeField]
    GameObject _hourPart;
    [SerializeField]
    GameObject _secondPart;
    [SerializeField]
    Button _validButton;
    [SerializeField]
    TMP_Text _title;

    /// <summary>
    /// These are the entry counts Setup builds for each wheel; the minute and second counts also
    /// set the index scale used in GetDecimaMinuteFromRatio and GetDecimaSecondFromRatio.
    /// </summary>
    int _secondCount = 60;
    int _minuteCount = 60;
    int _hourCount = 24;

    List<RollingTimerElem> _hourElems;
    List<RollingTimerElem> _minuteElems;
    List<RollingTimerElem> _secondElems;

    /// <summary>
    /// This is the normalized position each wheel is eased toward in Update, and -1 means no snap
    /// is running; a user scroll resets it to -1 so the easing does not fight the drag.
    /// </summary>
    float _secondTarget = -1f;
    float _minuteTarget = -1f;
    float _hourTarget = -1f;

    /// <summary>
    /// The allowed range is in seconds and defaults to 0 through 86399 (23:59:59); TriggerEvent
    /// clamps the combined selection into it.
    /// </summary>
    float _minTime = 0f;
    float _maxTime = 23 * 3600 + 59 * 60 + 59;
    /// <summary>
    /// These stay at -1 until a value is first set, and TriggerEvent reports nothing until all
    /// three are non-negative.
    /// </summary>
    int _selectedSecond = -1;
    int _selectedMinute = -1;
    int _selectedHour = -1;
    /// <summary>
    /// These hold the values split by InitTimer; Start applies them if all three were set before it
    /// ran.
    /// </summary>
    int _initSeconds = -1;
    int _initMinutes = -1;
    int _initHours = -1;
    /// <summary>
    /// This is the highest hour index laid out on the hour wheel, and hours 0 through _maxHour are
    /// spread over the whole scroll range, so changing it moves the position of every hour.
    /// </summary>
    int _maxHour = 23;

    /// <summary>
    /// Scroll callbacks set these flags and Update clears them once the wheel is snapped.
    /// </summary>
    bool _secondScrollDetected = false;
    bool _minuteScrollDetected = false;
    bool _hourScrollDetected = false;

    System.Action<float> _onTimerChangedAction;

    /// <summary>
    /// CancelToInitial reports this time when the popup is dismissed.
    /// </summary>
    float _initialTime;

    /// <summary>
    /// The time is clamped to one day and split into parts; for example 3725.9 gives 5 seconds (5.9
    /// floored), 2 minutes (125.9 / 60 floored) and 1 hour. With applyNow the wheels jump at once,
    /// which needs the element lists that Setup builds; otherwise Start applies the values.
    /// </summary>
    public void InitTimer(float time, bool applyNow = false)
    {
        time = Mathf.Clamp(time, 0f, 23 * 3600 + 59 * 60 + 59);
        _initialTime = time;

        _initSeconds = (int)Mathf.FloorToInt((time % 60f));
        _initMinutes = (int)Mathf.FloorToInt((time % 3600f) / 60);
        _initHours = (int)Mathf.FloorToInt(time / 3600f);
        if (applyNow)
        {
            SetOnSecondPos(_initSeconds);
            SetOnMinutePos(_initMinutes);
            SetOnHourPos(_initHours);
        }
    }

    public void SetTitle(string title)
    {
        if (_title == null)
            return;

        _title.text = title;
        // The title object is hidden when the text is null or empty.
        _title.gameObject.SetActive(!string.IsNullOrEmpty(title));
    }

    public void ShowSeconds(bool show)
    {
        _secondPart.SetActive(show);
    }

    public void ShowHours(bool show)
    {
        _hourPart.SetActive(show);
    }

    public void SetRange(float minTime, float maxTime)
    {
        _minTime = minTime;
        _maxTime = maxTime;
        // For example, maxTime 7200 gives ceil(2) = 2, so hours 0 to 2 stay active, while 7201
        // gives 3; from 23:00 on, all 24 hours stay active. This step reads _hourElems, so it has
        // to run after Setup, which Awake calls.
        _maxHour = maxTime < 23 * 3600 ? Mathf.CeilToInt(maxTime / 3600f) : _hourCount - 1;
        for (int i = 0; i < _hourCount; i++)
        {
            _hourElems[i].gameObject.SetActive(i <= _maxHour);
        }
    }

    public void SetOnTimerChanged(System.Action<float> action)
    {
        _onTimerChangedAction = action;
    }

    protected override void Awake()
    {
        base.Awake();
        _hourScroll.onValueChanged.AddListener(OnHourScrolled);
        _minuteScroll.onValueChanged.AddListener(OnMinuteScrolled);
        _secondScroll.onValueChanged.AddListener(OnSecondScrolled);
        if (_validButton != null)
        {
            _validButton.onClick.AddListener(OnValidClicked);
        }
        // Setup runs here so the element lists exist before InitTimer with applyNow, SetRange or
        // Start touches them.
        Setup();
    }

    protected override void OnDestroy()
    {
        _hourScroll.onValueChanged.RemoveListener(OnHourScrolled);
        _minuteScroll.onValueChanged.RemoveListener(OnMinuteScrolled);
        _secondScroll.onValueChanged.RemoveListener(OnSecondScrolled);
        if (_validButton != null)
        {
            _validButton.onClick.RemoveListener(OnValidClicked);
        }
        _onTimerChangedAction = null;
        base.OnDestroy();
    }

    /// <summary>
    /// Confirming only closes the popup, because every change was already reported by TriggerEvent
    /// while scrolling.
    /// </summary>
    void OnValidClicked()
    {
        ClosePopup();
    }

    protected override void OnCloseClicked()
    {
        CancelToInitial();
        base.OnCloseClicked();
    }

    protected override void OnBackgroundClicked()
    {
        CancelToInitial();
        base.OnBackgroundClicked();
    }

    private void CancelToInitial()
    {
        // The callback is detached before the wheels are stopped, so scroll events from then on
        // report nothing. It is called once with the initial time, and after that the popup
        // reports no more changes.
        var originalAction = _onTimerChangedAction;
        _onTimerChangedAction = null;

        _hourScroll.StopMovement();
        _minuteScroll.StopMovement();
        _secondScroll.StopMovement();

        if (originalAction != null)
            originalAction(_initialTime);
    }

    void Update()
    {
        // A wheel snaps only after a scroll was detected, no pointer is held and its vertical
        // speed is under 50. The press check covers any pointer, not only one over this wheel.
        float secondSpeed = Mathf.Abs(_secondScroll.velocity.y);
        float minuteSpeed = Mathf.Abs(_minuteScroll.velocity.y);
        float hourSpeed = Mathf.Abs(_hourScroll.velocity.y);

        if (_secondScrollDetected && !IsPointerPressed() && secondSpeed < 50)
        {
            SetSelectedSecond(GetCurrentSecondFromRatio(_secondScroll.verticalNormalizedPosition));
            _secondTarget = GetTargetForSecond(_selectedSecond);
            _secondScrollDetected = false;
        }
        if (_minuteScrollDetected && !IsPointerPressed() && minuteSpeed < 50)
        {
            SetSelectedMinute(GetCurrentMinuteFromRatio(_minuteScroll.verticalNormalizedPosition));
            _minuteTarget = GetTargetForMinute(_selectedMinute);
            _minuteScrollDetected = false;
        }
        if (_hourScrollDetected && !IsPointerPressed() && hourSpeed < 50)
        {
            SetSelectedHour(GetCurrentHourFromRatio(_hourScroll.verticalNormalizedPosition));
            _hourTarget = GetTargetForHour(_selectedHour);
            _hourScrollDetected = false;

        }

        // Each frame the position moves toward the target by a fraction of about 5 times the frame
        // time. Once it is within 0.001 it is set exactly and the target is cleared to -1.
        if (_secondTarget >= 0 && _secondScroll.verticalNormalizedPosition != _secondTarget)
        {
            if (Mathf.Abs(_secondScroll.verticalNormalizedPosition - _secondTarget) > 0.001f)
            {
                _secondScroll.verticalNormalizedPosition = Mathf.Lerp(_secondScroll.verticalNormalizedPosition, _secondTarget, Time.deltaTime * 5f);
            }
            else
            {
                _secondScroll.verticalNormalizedPosition = _secondTarget;
                _secondTarget = -1f;
            }
        }
        if (_minuteTarget >= 0 && _minuteScroll.verticalNormalizedPosition != _minuteTarget)
        {
            if (Mathf.Abs(_minuteScroll.verticalNormalizedPosition - _minuteTarget) > 0.001f)
            {
                _minuteScroll.verticalNormalizedPosition = Mathf.Lerp(_minuteScroll.verticalNormalizedPosition, _minuteTarget, Time.deltaTime * 5f);
            }
            else
            {
                _minuteScroll.verticalNormalizedPosition = _minuteTarget;
                _minuteTarget = -1f;
            }
        }
        if (_hourTarget >= 0 && _hourScroll.verticalNormalizedPosition != _hourTarget)
        {
            if (Mathf.Abs(_hourScroll.verticalNormalizedPosition - _hourTarget) > 0.001f)
            {
                _hourScroll.verticalNormalizedPosition = Mathf.Lerp(_hourScroll.verticalNormalizedPosition, _hourTarget, Time.deltaTime * 5f);
            }
            else
            {
                _hourScroll.verticalNormalizedPosition = _hourTarget;
                _hourTarget = -1f;
            }
        }
    }

    private bool IsPointerPressed()
    {
        // This is true while the current pointer's press control is held down; with no pointer
        // device it is false.
        return Pointer.current != null && Pointer.current.press != null && Pointer.current.press.isPressed;
    }

    public void Setup()
    {
        _minuteElems = new List<RollingTimerElem>();
        _hourElems = new List<RollingTimerElem>();
        _secondElems = new List<RollingTimerElem>();

        // All 24 hour entries are built even when SetRange later hides some, and each entry's
        // number equals its list index.
        for (int i = 0; i < _hourCount; i++)
        {
            RollingTimerElem elem = Instantiate(_elemPrefab, _hourParent);
            elem.SetNum(i);
            _hourElems.Add(elem);
        }
        for (int i = 0; i < _minuteCount; i++)
        {
            RollingTimerElem elem = Instantiate(_elemPrefab, _minuteParent);
            elem.SetNum(i);
            _minuteElems.Add(elem);
        }
        for (int i = 0; i < _secondCount; i++)
        {
            RollingTimerElem elem = Instantiate(_elemPrefab, _secondParent);
            elem.SetNum(i);
            _secondElems.Add(elem);
        }
    }

    /// <summary>
    /// These setters call TriggerEvent only when the value actually changes, so repeated scroll
    /// events with the same index report nothing.
    /// </summary>
    void SetSelectedMinute(int minute)
    {
        if (_selectedMinute != minute)
        {
            _selectedMinute = minute;
            TriggerEvent();
        }
    }

    void SetSelectedSecond(int second)
    {
        if (_selectedSecond != second)
        {
            _selectedSecond = second;
            TriggerEvent();
        }
    }

    void SetSelectedHour(int hour)
    {
        if (_selectedHour != hour)
        {
            _selectedHour = hour;
            TriggerEvent();
        }
    }

    void TriggerEvent()
    {
        // For example, 1 h 2 min 5 s gives 3725. If the sum falls outside the range, the selection
        // is replaced by the clamped value and all three wheels get snap targets. Pending
        // detection is cleared so Update does not replace those targets with the user's scroll
        // position.
        if (_selectedSecond >= 0 && _selectedMinute >= 0 && _selectedHour >= 0)
        {
            float time = _selectedSecond + _selectedMinute * 60 + _selectedHour * 3600;

            float clampedTime = Mathf.Clamp(time, _minTime, _maxTime);
            if (time != clampedTime)
            {
                _selectedSecond = Mathf.FloorToInt((clampedTime % 60f));
                _selectedMinute = Mathf.FloorToInt((clampedTime % 3600f) / 60);
                _selectedHour = Mathf.FloorToInt(clampedTime / 3600f);
                _secondTarget = GetTargetForSecond(_selectedSecond);
                _minuteTarget = GetTargetForMinute(_selectedMinute);
                _hourTarget = GetTargetForHour(_selectedHour);

                _secondScrollDetected = false;
                _minuteScrollDetected = false;
                _hourScrollDetected = false;
            }

            // The callback receives the clamped time, which equals the raw sum whenever it was
            // already in range.
            _onTimerChangedAction?.Invoke(clampedTime);
        }
    }

    void Start()
    {
        // This applies values that InitTimer stored before the first frame, after Awake has built
        // the wheels.
        if (_initSeconds >= 0 && _initMinutes >= 0 && _initHours >= 0)
        {
            SetOnSecondPos(_initSeconds);
            SetOnMinutePos(_initMinutes);
            SetOnHourPos(_initHours);
        }
    }

    void OnHourScrolled(Vector2 scroll)
    {
        _hourScrollDetected = true;
        _hourTarget = -1f;
        // Clamp01 keeps elastic overscroll from producing indexes past either end, and only
        // _maxHour + 1 entries are laid out, the same ones SetRange keeps active.
        SetSelectedHour(LayoutWheel(_hourElems, _maxHour + 1, GetDecimaHourFromRatio(Mathf.Clamp01(scroll.y))));
    }

    void OnMinuteScrolled(Vector2 scroll)
    {
        _minuteScrollDetected = true;
        _minuteTarget = -1f;
        SetSelectedMinute(LayoutWheel(_minuteElems, _minuteElems.Count, GetDecimaMinuteFromRatio(Mathf.Clamp01(scroll.y))));
    }

    void OnSecondScrolled(Vector2 scroll)
    {
        _secondScrollDetected = true;
        _secondTarget = -1f;
        SetSelectedSecond(LayoutWheel(_secondElems, _secondElems.Count, GetDecimaSecondFromRatio(Mathf.Clamp01(scroll.y))));
    }

    /// <summary>
    /// Each entry is styled by its distance from the fractional value, and the method returns the
    /// nearest index. The curve is quadratic up to a distance of 3; at distance 1.5, curve = 0.25,
    /// which gives scale 0.8125, an offset of 6.25 toward the entry's side and alpha 0.325. From a
    /// distance of 3 on, scale is 0.25 and the offset is 25, and alpha reaches 0 at about 2.22.
    /// </summary>
    int LayoutWheel(List<RollingTimerElem> elems, int count, float value)
    {
        int selected = Mathf.RoundToInt(value);
        for (int i = 0; i < count; i++)
        {
            float dist = Mathf.Abs(i - value);
            float influence = Mathf.Min(dist, 3f) / 3f;
            float curve = influence * influence;
            elems[i].SetScale(1f - curve * 0.75f);
            elems[i].SetOffsetY(curve * 25f * Mathf.Sign(i - value));
            elems[i].SetSelected(i == selected);
            elems[i].SetAlpha(Mathf.Clamp01(1f - dist * 0.45f));
        }
        return selected;
    }

    /// <summary>
    /// This jumps without easing: it sets the scroll position, records the selection, which may
    /// call the callback, and lays the wheel out around the exact index.
    /// </summary>
    void SetOnHourPos(int hour)
    {
        _hourScroll.verticalNormalizedPosition = GetTargetForHour(hour);
        SetSelectedHour(hour);
        LayoutWheel(_hourElems, _maxHour + 1, hour);
    }

    void SetOnMinutePos(int minute)
    {
        _minuteScroll.verticalNormalizedPosition = GetTargetForMinute(minute);
        SetSelectedMinute(minute);
        LayoutWheel(_minuteElems, _minuteElems.Count, minute);
    }

    void SetOnSecondPos(int second)
    {
        _secondScroll.verticalNormalizedPosition = GetTargetForMinute(second);
        SetSelectedSecond(second);
        LayoutWheel(_secondElems, _secondElems.Count, second);
    }

    /// <summary>
    /// Hour 0 sits at the top (1) and _maxHour at the bottom (0); with _maxHour 23, hour 6 gives 1
    /// - 6/23 ≈ 0.739. A wheel whose only index is 0 stays at the top.
    /// </summary>
    float GetTargetForHour(int hour)
    {
        if (_maxHour <= 0)
            return 1f;

        float step = 1f / _maxHour;
        float normalized = 1f - step * hour;
        return normalized;
    }

    float GetTargetForMinute(int minute)
    {
        // With 60 entries the step is 1/59, so minute 0 maps to 1 and minute 59 maps to 0.
        float step = 1f / (_minuteElems.Count - 1);
        float normalized = 1f - step * minute;
        return normalized;
    }

    float GetTargetForSecond(int second)
    {
        float step = 1f / (_secondElems.Count - 1);
        float normalized = 1f - step * second;
        return normalized;
    }

    /// <summary>
    /// Rounding the fractional index gives the entry nearest the wheel position.
    /// </summary>
    int GetCurrentSecondFromRatio(float ratio)
    {
        return Mathf.RoundToInt(GetDecimaSecondFromRatio(ratio));
    }

    int GetCurrentMinuteFromRatio(float ratio)
    {
        return Mathf.RoundToInt(GetDecimaMinuteFromRatio(ratio));
    }

    int GetCurrentHourFromRatio(float ratio)
    {
        return Mathf.RoundToInt(GetDecimaHourFromRatio(ratio));
    }

    /// <summary>
    /// This is the inverse of the target mapping: ratio 1 gives 0 and ratio 0 gives 59, while ratio
    /// 0.25 gives 0.75 * 59 = 44.25, which rounds to 44.
    /// </summary>
    float GetDecimaSecondFromRatio(float ratio)
    {
        return (1f - ratio) * (_secondCount - 1);
    }

    float GetDecimaMinuteFromRatio(float ratio)
    {
        return (1f - ratio) * (_minuteCount - 1);
    }

    /// <summary>
    /// The hour wheel scales by _maxHour rather than by the fixed count, so its indexes match the
    /// entries SetRange leaves active.
    /// </summary>
    float GetDecimaHourFromRatio(float ratio)
    {
        return (1f - ratio) * _maxHour;
    }
}
