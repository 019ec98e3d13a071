using System.Linq;
using App;
using App.Managers;
using ExternalTools.Common.UI;
using UnityEngine;
using UnityEngine.UI;
using App.UI;
using TMPro;
using App.Popups;
using UnityEngine.EventSystems;

/// <summary>
/// Calendar block for one event; row visibility depends on its rect size, scaled by the grid zoom
/// text scale, and a long press turns it into a draggable ghost that saves a new start through the
/// grid's delegate.
/// </summary>
public class AgendaBloc : MonoBehaviour
{
    // Same as AgendaHoursHeader.MIN_STACKED_HEIGHT — the height at which the text in both panels aligns at the bottom.
    public const float MIN_STACKED_HEIGHT = 84f;

    // Cap on how much the text scales up with the grid zoom.
    public const float MAX_TEXT_SCALE = 1.6f;

    // Minimum block height before the tags row is shown.
    const float MIN_TAGGED_HEIGHT = 112f;

    [SerializeField] UnityEngine.UI.Image _bkg;
    [SerializeField] TextMeshProUGUI _labelHours;
    [SerializeField] TextMeshProUGUI _labelLocation;
    [SerializeField] TextMeshProUGUI _labelSummary;
    [SerializeField] SlideableButton _slideableBtn;
    [SerializeField] EnergyView _energyView;
    [SerializeField] TagBulletListView _tagList;
    [SerializeField] GameObject _energyPart;
    [SerializeField] GameObject _todoListIcon;
    [SerializeField] GameObject _bottomPart;
    [SerializeField] GameObject _locationPart;

    // Width threshold below which the hours collapse to start time only.
    [SerializeField] float _hoursLimitWidth = 100f;
    CalendarItem _calendarItem;
    bool _hasTags;
    UISkinDefinition.SkinColorDefinitions[] _defaultLabelSkins;

    // Every layout-affecting element that inherits a size from the content (main width/height), per row.
    // The label texts are skinned, they can't share an LE, so these are scaled independently.
    LayoutElement[] _rows;
    Vector2[] _rowBaseMin;
    Vector2[] _rowBasePref;

    float _textScale = 1f;

    public static float TextScaleForZoom(float zoom)
    {
        // Zooming out never shrinks the text below 1; zooming in stops at MAX_TEXT_SCALE.
        return Mathf.Clamp(zoom, 1f, MAX_TEXT_SCALE);
    }

    public void SetTextScale(float scale)
    {
        // SetTextScale can run before Awake has captured the base sizes.
        if (_rows == null)
            CaptureRowSizes();
        _textScale = scale;
        for (var i = 0; i < _rows.Length; ++i)
        {
            var row = _rows[i];
            // Negative LayoutElement values mean the field is unset and must stay unset, so only
            // non-negative bases are scaled.
            if (_rowBaseMin[i].x >= 0f) row.minWidth = _rowBaseMin[i].x * scale;
            if (_rowBaseMin[i].y >= 0f) row.minHeight = _rowBaseMin[i].y * scale;
            if (_rowBasePref[i].x >= 0f) row.preferredWidth = _rowBasePref[i].x * scale;
            if (_rowBasePref[i].y >= 0f) row.preferredHeight = _rowBasePref[i].y * scale;
        }
        SetLabelScale(_labelHours, scale);
        SetLabelScale(_labelLocation, scale);
        SetLabelScale(_labelSummary, scale);
    }

    float _gridLineHeight = 60f;

    /// <summary>
    /// Fills all present rows from the item, then adjusts the layout to the current block size
    /// (energy part only when energy is displayed in the agenda). Hour format follows the block
    /// width below _hoursLimitWidth.
    /// </summary>
    public void SetInfo(CalendarItem item)
    {
        _calendarItem = item;

        if (item.annotation == null)
        {
            // The background colour below reads the annotation, so it is created first.
            item.CreateAnnotation();
        }

        _bkg.color = item.annotation.color;
        _labelLocation.text = item.locationWithOverride;
        _labelSummary.text = item.titleWithOverride;

        DisplayHours();
        SetAccessibleLabel();

        var energySettings = AppManager.instance.userManager.energySettings;
        var effectiveEnergy = item.effectiveEnergy;
        _energyView.Init(effectiveEnergy, energySettings.displayInAgenda && item.energyAlert);
        _energyPart.SetActive(energySettings.displayInAgenda && effectiveEnergy != 0);

        // The captured skins are reapplied before the dark check, so a block reused for a light
        // colour does not keep the white text from a dark one.
        SetLabelSkin(_labelHours, _defaultLabelSkins[0]);
        SetLabelSkin(_labelLocation, _defaultLabelSkins[1]);
        SetLabelSkin(_labelSummary, _defaultLabelSkins[2]);
        if (_bkg.color.IsDark(0.4f))
        {
            ChangeSkinToWhite(_labelHours);
            ChangeSkinToWhite(_labelLocation);
            ChangeSkinToWhite(_labelSummary);
        }

        _hasTags = item.tags != null && item.tags.Count > 0;
        _tagList?.Init(item.tags);

        // Runs after the tags and location text are set, since ApplyDensity reads _hasTags and
        // _labelLocation.text.
        ApplyDensity(GetComponent<RectTransform>().rect.size);
        if (_todoListIcon != null)
        {
            _todoListIcon.SetActive(item.hasTodoLists);
        }
    }

    /// <summary>
    /// Gives the block the grid geometry and navigation callbacks it needs to notify the title of a
    /// long-press drag.
    /// </summary>
    public void SetGridContext(CalendarManager.Period period, System.DateTime baseDate, int dayIndex, float lineHeight, float allDayHeight, RectTransform blocRoot, System.Action<CalendarItem, System.DateTime, System.DateTime> saveDelegate, System.Action onSwipePrev, System.Action onSwipeNext)
    {
        _gridPeriod = period;
        _gridBaseDate = baseDate;
        _gridLineHeight = lineHeight;
        _gridAllDayHeight = allDayHeight;
        _gridBlocRoot = blocRoot;
        _saveDelegate = saveDelegate;
        _onDragSwipePrev = onSwipePrev;
        _onDragSwipeNext = onSwipeNext;
        _dragDayIndex = dayIndex;

        // Move happens on a long click (same for Day and Week now).

        if (_slideableBtn != null)
        {
            _slideableBtn.enableLongPressDrag = true;
        }
    }

    void CaptureRowSizes()
    {
        _rows = GetComponentsInChildren<LayoutElement>(true);
        _rowBaseMin = new Vector2[_rows.Length];
        _rowBasePref = new Vector2[_rows.Length];
        for (var i = 0; i < _rows.Length; ++i)
        {
            _rowBaseMin[i] = new Vector2(_rows[i].minWidth, _rows[i].minHeight);
            _rowBasePref[i] = new Vector2(_rows[i].preferredWidth, _rows[i].preferredHeight);
        }
    }

    void SetLabelScale(TextMeshProUGUI label, float scale)
    {
        if (label is SkinnedTMProUGUI skinnedLabel)
            skinnedLabel.SetSizeScale(scale);
    }

    void SetLabelSkin(TextMeshProUGUI label, UISkinDefinition.SkinColorDefinitions skin)
    {
        if (label is SkinnedTMProUGUI skinnedLabel)
        {
            skinnedLabel.skin = skin;
            skinnedLabel.UpdateSkin();
        }
    }

    void DisplayHours(bool shortFormat = false)
    {
        if (_calendarItem != null)
        {
            if (shortFormat)
            {
                _labelHours.text = _calendarItem.startDateWithOverride.ToString("HH:mm");
            }
            else
            {
                _labelHours.text = _calendarItem.startDateWithOverride.ToString("HH:mm") + " - " + _calendarItem.endDateWithOverride.ToString("HH:mm");
            }
        }
    }

    void ChangeSkinToWhite(TextMeshProUGUI label)
    {
        (label as SkinnedTMProUGUI).skin = UISkinDefinition.SkinColorDefinitions.White;
        (label as SkinnedTMProUGUI).UpdateSkin();
    }

    void OnSlideableEvent(SlideableButton sb, SlideableButton.EventType evt, PointerEventData pointerEvent, float value)
    {
        switch (evt)
        {
            case SlideableButton.EventType.CLICK:
                OnBlockClicked();
                break;
            case SlideableButton.EventType.LONG_CLICK:
                OnBlockLongClicked();
                break;
            case SlideableButton.EventType.INIT_SCROLL_X :
            case SlideableButton.EventType.INIT_SCROLL_Y:
                // Both scroll starts hand the gesture to the parent ScrollRect, so a swipe on a
                // block still scrolls the grid.
                OnInitScrollY(pointerEvent);
                break;
            case SlideableButton.EventType.MOVE: OnDragMove(pointerEvent); break;
            case SlideableButton.EventType.MOVE_END: OnDragEnd(); break;
        }
    }

    void OnInitScrollY(PointerEventData pointerEvent)
    {
        if (pointerEvent != null)
        {
            pointerEvent.pointerDrag = gameObject.GetComponentInParent<ScrollRect>().gameObject;
            ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.beginDragHandler);
        }
    }

    void OnBlockClicked()
    {
        var popup = AppManager.instance.popupManager.OpenPopup<PopupAgendaShowEvent>(PopupManager.PopupId.AgendaShowEvent, true);
        popup.Init(_calendarItem);
    }

    void SetAccessibleLabel()
    {
        var when = Unity.Samples.ScreenReader.AccessibilityLabels.SpokenRange(
            _calendarItem.startDateWithOverride, _calendarItem.endDateWithOverride,
            _calendarItem.allDayWithOverride);
        var location = _calendarItem.locationWithOverride;
        var button = Unity.Samples.ScreenReader.AccessibleElement.Ensure<Unity.Samples.ScreenReader.AccessibleButton>(_slideableBtn);
        button.runtimeLabel = string.IsNullOrEmpty(location)
            ? _calendarItem.titleWithOverride + ", " + when
            : _calendarItem.titleWithOverride + ", " + when + ", " + location;
    }

    bool OnAccessibleSelected()
    {
        // Same as the single tap on a block: open the event's show popup.
        if (_calendarItem == null) return false;
        OnBlockClicked();
        return true;
    }


    void OnBlockLongClicked()
    {
        // Without grid context from SetGridContext a long press does nothing.
        if (_calendarItem == null || _gridBlocRoot == null) return;
        EnterDragMode();
    }

    void EnterDragMode()
    {
        _isDragging = true;

        // Save original layout
        var rt = (RectTransform)transform;
        _origAnchorMin = rt.anchorMin;
        _origAnchorMax = rt.anchorMax;
        _origAnchoredPos = rt.anchoredPosition;
        _origSizeDelta = rt.sizeDelta;

        // Make semi-transparent and non-interactive during drag
        if (_canvasGroup == null)
            _canvasGroup = gameObject.GetComponent<CanvasGroup>();
        if (_canvasGroup == null)
            _canvasGroup = gameObject.AddComponent<CanvasGroup>();
        _canvasGroup.alpha = 0.75f;
        // Raycasts are turned off so the dragged block does not catch pointer events meant for the
        // grid beneath it.
        _canvasGroup.blocksRaycasts = false;

        // Move above all other blocks
        transform.SetAsLastSibling();

        // Show time label (instantiate on first use)
        EnsureDragLabel();
        if (_dragLabelInstance != null)
            _dragLabelInstance.gameObject.SetActive(true);

        _dragMinute = _calendarItem.startMinuteWithOverride;
        _dragInitialStartMinute = _calendarItem.startMinuteWithOverride;
        _dragInitialPointerMinute = -1f;
        _edgeHoldStartTime = 0f;

        UpdateDragLabel();
    }

    void OnDragMove(PointerEventData eventData)
    {
        if (!_isDragging || _gridBlocRoot == null) return;

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_gridBlocRoot, eventData.position, eventData.pressEventCamera, out var pointerLocal))
            return;

        var rootRect = _gridBlocRoot.rect;

        {
            // Reverse of CalculateRectRelativeToCalendarRoot:
            // y maps top → 0 minutes, bottom → 1440 minutes
            var pointerMinute = (rootRect.yMax - pointerLocal.y - _gridAllDayHeight - 3f) * 60f / _gridLineHeight;

            // Once, in the first call, we sotre the minute to have a relative offset (relative, because origin is bottom left corner of the panel)
            // It's important to use a relative delta to avoid topLeft problem of the block
            if (_dragInitialPointerMinute < 0f)
                _dragInitialPointerMinute = pointerMinute; // Each time the user don't drag, it's possible to drag again (the initial value change, there is no fixed value)

            var minuteDelta = pointerMinute - _dragInitialPointerMinute; // Drag relative movment
            var newMinute = _dragInitialStartMinute + minuteDelta; // Initial minute + drag offset
            var durationMin = Mathf.Min(DragDurationMinutes(), CalendarManager.MINUTES_PER_DAY);
            // The start is clamped so the whole duration stays inside the day; a 90 minute event
            // can start no later than minute 1350.
            newMinute = Mathf.Clamp(newMinute, 0f, CalendarManager.MINUTES_PER_DAY - durationMin);
            _dragMinute = newMinute;

            var newDayIndex = _dragDayIndex;
            if (_gridPeriod == CalendarManager.Period.Week)
            {
                // In week view the pointer's horizontal fraction picks one of DAYS_PER_WEEK
                // columns; a fraction of exactly 1 would give 7, hence the clamp to the last
                // column.
                newDayIndex = Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(rootRect.xMin, rootRect.xMax, pointerLocal.x) * CalendarManager.DAYS_PER_WEEK), 0, CalendarManager.DAYS_PER_WEEK - 1);
            }
            _dragDayIndex = newDayIndex;

            //  Finnaly, we move rect transform to set new height on x and new position in week view
            var rt = (RectTransform)transform;
            // Mirror of the pointer mapping above, so the block's top follows the same top margin
            // and all-day offset.
            var anchoredMinY = -(newMinute * _gridLineHeight / CalendarManager.MINUTES_PER_HOUR + 3f + _gridAllDayHeight);
            rt.anchoredPosition = new Vector2(0f, anchoredMinY);

            if (_gridPeriod == CalendarManager.Period.Week)
            {
                var x0 = (float)newDayIndex / CalendarManager.DAYS_PER_WEEK;
                var x1 = (float)(newDayIndex + 1) / CalendarManager.DAYS_PER_WEEK;
                rt.anchorMin = new Vector2(x0, _origAnchorMin.y);
                rt.anchorMax = new Vector2(x1, _origAnchorMax.y);
                // The column width comes from the anchors; the -6 trims the block inside its
                // column, while the height keeps the pre-drag size.
                rt.sizeDelta = new Vector2(-6f, _origSizeDelta.y);
            }

            UpdateDragLabel();
        }

        // Edge position swipe day
        if(_gridPeriod == CalendarManager.Period.Day)
        {
            // Fraction horizontale du pointeur dans le rect (0=gauche, 1=droite)
            var xFrac = Mathf.InverseLerp(rootRect.xMin, rootRect.xMax, pointerLocal.x);
            bool atEdgeLeft = xFrac < EDGE_FRACTION;
            bool atEdgeRight = xFrac > 1f - EDGE_FRACTION;

            if (atEdgeLeft || atEdgeRight)
            {
                // Zero means not at an edge, so the first frame at an edge only starts the hold
                // timer.
                if (_edgeHoldStartTime <= 0f)
                {
                    _edgeHoldStartTime = Time.time;
                }
                else if (Time.time - _edgeHoldStartTime >= EDGE_HOLD_TO_SWIPE)
                {
                    if (atEdgeLeft && _onDragSwipePrev != null) _onDragSwipePrev();
                    else if (atEdgeRight && _onDragSwipeNext != null) _onDragSwipeNext();
                    // Setting the start into the future delays the next swipe to about
                    // EDGE_HOLD_TO_SWIPE + 5 seconds, so one hold does not page through several
                    // days.
                    _edgeHoldStartTime = Time.time + 5; // skip one day even after a scroll
                }
            }
            else
            {
                _edgeHoldStartTime = 0f;
            }
        }
    }

    void OnDragEnd()
    {
        if (!_isDragging) return;
        _isDragging = false;
        _edgeHoldStartTime = 0f;

        // The save uses the snapped minute, not the raw drag minute, so the stored time matches
        // the label shown during the drag.
        var startMin = SnappedDragStart();
        var durationMin = DragDurationMinutes();

        System.DateTime newStart, newEnd;
        if (_gridPeriod == CalendarManager.Period.Week)
        {
            var d = _gridBaseDate.Date;
            d = d.AddDays(_dragDayIndex);
            newStart = d.AddMinutes(startMin);
        }
        else
        {
            var d = _gridBaseDate.Date;
            d = d.AddDays(_dragDayIndex);
            newStart = d.AddMinutes(startMin);
        }
        newEnd = newStart.AddMinutes(durationMin);

        // On an unchanged drop the layout is restored here; otherwise the layout is left as
        // dragged and the save delegate handles the update.
        var noChange = newStart == _calendarItem.startDateWithOverride && newEnd == _calendarItem.endDateWithOverride;

        HideDragFlair();

        if (noChange)
        {
            RestoreLayout();
        }
        else
        {
            _saveDelegate?.Invoke(_calendarItem, newStart, newEnd);
        }
    }

    /// <summary>
    /// Restore everything to opacity to display block clicked (dragging off)
    /// </summary>
    void HideDragFlair()
    {
        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 1f;
            _canvasGroup.blocksRaycasts = true;
        }

        if (_dragLabelInstance != null)
        {
            _dragLabelInstance.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Restore the block's layout saved when the drag started
    /// </summary>
    void RestoreLayout()
    {
        var rt = (RectTransform)transform;
        rt.anchorMin = _origAnchorMin;
        rt.anchorMax = _origAnchorMax;
        rt.anchoredPosition = _origAnchoredPos;
        rt.sizeDelta = _origSizeDelta;
    }

    void EnsureDragLabel()
    {
        if (_dragLabelInstance != null) return;
        if (_dragLabelPrefab == null) return;
        _dragLabelInstance = Instantiate(_dragLabelPrefab, transform);
        _dragLabelInstance.gameObject.SetActive(false);
    }

    int DragDurationMinutes()
    {
        var dur = (_calendarItem.endDateWithOverride - _calendarItem.startDateWithOverride).TotalMinutes;
        // Rounded, and at least one minute, so a zero-length or inverted event still gets a
        // positive span in the clamps.
        return Mathf.Max(1, (int)System.Math.Round(dur));
    }

    /// <summary>
    /// Returns the minute to use for drag snap : Block drag is include between first and last 15 minutes
    /// </summary>
    int SnappedDragStart()
    {
        const float SNAP_MINUTES = 15f;
        var durMin = DragDurationMinutes();

        var rawMinutePerQuarter = SNAP_MINUTES;
        var durationMinutes = Mathf.Min(durMin, CalendarManager.MINUTES_PER_DAY);

        // Calculate what's the maximal amoubt of minuyes wh can use whithout escaping from calendar borders
        var maxMinutesAvailable = (CalendarManager.MINUTES_PER_DAY - (int)durationMinutes) / (int)rawMinutePerQuarter * (int)rawMinutePerQuarter;
        // Rounds to the nearest quarter: a drag minute of 487 becomes 32*15 = 480.
        return Mathf.Clamp( Mathf.RoundToInt(_dragMinute / SNAP_MINUTES) * (int)rawMinutePerQuarter, 0, maxMinutesAvailable);
    }

    void UpdateDragLabel()
    {
        if (_dragLabelInstance == null) return;

        var minutes = SnappedDragStart();

        var newStart = _gridBaseDate.Date;
        newStart = newStart.AddDays(_dragDayIndex);
        newStart = newStart.AddMinutes(minutes);

        _dragLabelInstance.SetText(newStart.ToString("HH:mm ddd dd MMM"));
    }

    void Awake()
    {
        _slideableBtn.SetCallback(OnSlideableEvent);
        Unity.Samples.ScreenReader.AccessibleElement.Ensure<Unity.Samples.ScreenReader.AccessibleButton>(_slideableBtn).selected += OnAccessibleSelected;
        CaptureRowSizes();
        // Skins set in the prefab are captured once, before any dark-background switch, so SetInfo
        // can restore them.
        _defaultLabelSkins = new UISkinDefinition.SkinColorDefinitions[] { (UISkinDefinition.SkinColorDefinitions)((_labelHours as SkinnedTMProUGUI)?.skin ?? 0), (UISkinDefinition.SkinColorDefinitions)((_labelLocation as SkinnedTMProUGUI)?.skin ?? 0), (UISkinDefinition.SkinColorDefinitions)((_labelSummary as SkinnedTMProUGUI)?.skin ?? 0) };
    }

    void OnDestroy()
    {
        _slideableBtn.SetCallback(OnSlideableEvent);
        _calendarItem = null;
        _saveDelegate = null;
        _onDragSwipePrev = null;
        _onDragSwipeNext = null;
    }

    void OnDisable()
    {
        // Cancel a drag in progress when the block gets disabled.
        if (_isDragging)
        {
            _isDragging = false;

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 1f;
                _canvasGroup.blocksRaycasts = true;
            }

            if (_dragLabelInstance != null)
                _dragLabelInstance.gameObject.SetActive(false);
        }
    }

    void OnRectTransformDimensionsChange()
    {
        var rtSize = GetComponent<RectTransform>().rect.size;
        // Thresholds scale with the text, so at scale 1.5 the hours shorten below 150 px.
        DisplayHours(rtSize.x < _hoursLimitWidth * _textScale);
        ApplyDensity(rtSize);
    }

    void ApplyDensity(Vector2 size)
    {
        if (_bottomPart != null)
            SetRowActive(_bottomPart, _hasTags && size.y >= MIN_TAGGED_HEIGHT * _textScale);
        if (_locationPart != null)
            SetRowActive(_locationPart, size.x >= _hoursLimitWidth * _textScale && !string.IsNullOrEmpty(_labelLocation.text));
    }

    void SetRowActive(GameObject row, bool active)
    {
        if (row.activeSelf != active)
            row.SetActive(active);
    }

    #region Block Drag

    // Grid geometry and the drag-save callback, provided by SetGridContext.
    float _gridAllDayHeight = 0f;
    RectTransform _gridBlocRoot;                          // calendarBlocRoot (same as AgendaEvent)
    System.Action<CalendarItem, System.DateTime, System.DateTime> _saveDelegate;
    System.Action _onDragSwipePrev;
    System.Action _onDragSwipeNext;
    CalendarManager.Period _gridPeriod;
    System.DateTime _gridBaseDate;

    // Current drag state 
    bool _isDragging = false;
    Vector2 _origAnchorMin;
    Vector2 _origAnchorMax;
    Vector2 _origAnchoredPos;
    Vector2 _origSizeDelta;
    CanvasGroup _canvasGroup;

    // Drag time label
    [SerializeField] AgendaBlocDragLabel _dragLabelPrefab;
    AgendaBlocDragLabel _dragLabelInstance;


    float _dragMinute = 0f;
    int _dragDayIndex = 0;

    // Item start minute when the drag started
    float _dragInitialStartMinute = 0f;

    // pointerMinute at the first OnDragMove, to use its movment delta
    float _dragInitialPointerMinute = -1f;

    // Day edge swipe while draggind
    float _edgeHoldStartTime = 0f;
    const float SNAP_MINUTES = 15f;      // quarter-hour snap
    const float EDGE_FRACTION = 0.08f;   // 8% of the width from each edge
    const float EDGE_HOLD_TO_SWIPE = 1f; // seconds required before triggering a day swipe
    #endregion Block Drag
}
