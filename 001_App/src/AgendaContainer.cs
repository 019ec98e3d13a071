using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Managers;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;

public class AgendaContainer : MonoBehaviour
{
    private const int MONTH_COLS = 7;
    private const int MONTH_ROWS = 6;
    private const int HOUR_LINE_COUNT = 24;
    private const int MONTH_CELL_MAX_LINES = 8;

    [SerializeField] private RectTransform _gridRT;
    public RectTransform gridRT => _gridRT;

    public RectTransform linesRT => _lineRoot as RectTransform;

    [SerializeField] private AgendaLine _linePrefab;
    [SerializeField] private AgendaLine _lineVPrefab;
    [SerializeField] private AgendaBloc _blocPrefab;
    [SerializeField] private AgendaBloc _blocAllDayPrefab;
    [SerializeField] private AgendaBloc _blocSmallPrefab;
    [SerializeField] private Transform _lineRoot;
    [SerializeField] private Transform _lineVRoot;
    [SerializeField] private Transform _blocRoot;
    // One root per time-grid column (entry 0 = day view).
    [SerializeField] private List<Transform> _allDayRootList;

    [SerializeField] private ComplexLayout _complexLayout;
    private bool _renderPending;
    private bool _replayingRender; // spreads the year build across frames when replaying a deferred render

    [SerializeField] private RectTransform _allDayRT;

    [Header("Month view")]
    [SerializeField] private GameObject _hourlyRoot;
    [SerializeField] private GameObject _monthRoot;
    [SerializeField] private Transform _monthGridRoot;             // pooled cells parent (MonthGrid)
    [SerializeField] private AgendaMonthCell _monthCellPrefab;
    [SerializeField] private int _monthCellMaxLines = 3; // event lines per cell
    private List<AgendaBloc> _blocsRegular = new List<AgendaBloc>();
    private List<AgendaBloc> _blocsAllDay = new List<AgendaBloc>();
    private List<AgendaBloc> _blocsSmall = new List<AgendaBloc>();

    [Header("Year view")]
    [SerializeField] private GameObject _yearRoot;
    [SerializeField] private Transform _yearGridRoot;              // pooled minis parent (YearGrid)
    [SerializeField] private AgendaYearMonthMini _yearMonthMiniPrefab;
    // Portrait screens use 3 columns, landscape screens 4; the rows follow from the 12 months.
    private int _yearRows = 4;
    private int _yearCols = 3;
    private List<AgendaMonthCell> _monthCells = new List<AgendaMonthCell>();     // active pooled cells
    private List<AgendaYearMonthMini> _yearMinis = new List<AgendaYearMonthMini>(); // active pooled minis
    private List<AgendaLine> _lines;

    // Swipe callbacks handed to the blocs' drag handling: prev = backward, next = forward in time.
    public Action onDragSwipePrev;
    public Action onDragSwipeNext;
    private PrefabPool<AgendaMonthCell> _monthCellPool;
    private PrefabPool<AgendaMonthEventLine> _monthEventLinePool; // owned by the cells
    private PrefabPool<AgendaYearMonthMini> _yearMiniPool;
    private PrefabPool<AgendaBloc> _blocPool; // regular (non-allDay) blocs
    private PrefabPool<AgendaBloc> _blocAllDayPool; // all-day blocs
    private PrefabPool<AgendaBloc> _blocSmallPool; // small blocs
    private Coroutine _renderCoroutine;
    private DateTime _currentRenderDate;
    private CalendarManager.Period _currentRenderPeriod;

    // Hour zoom multiplies the line height of the hourly grid and its blocs.
    private float _hourZoom = 1f;
    private float _gridZoom = 1f; // year/month grid zoom (1 = default)
    private float _baseLineHeight; // cached preferredHeight of an hour line (the prefab)

    // Raised when a month cell (day) or a year mini (month) is clicked.
    public Action<DateTime> onDayClicked;
    public Action<DateTime> onMonthClicked;

    public float hourLineHeight => LineHeight();
    public float GetTimeInSecondOf(float posY, RectTransform rt)
    {
        float ls = LineHeight();
        // The all-day band sits above the hour grid, so its height is taken off first and clamped
        // at 0. Hours are then converted to seconds: with a line height of 100, a band of 50 and
        // posY 250, the result is 2 h = 7200 s.
        float val = (Mathf.Max(posY - _allDayRT.sizeDelta.y, 0) / ls) * 60 * 60;
        return val;
    }       
       
    
    
    public void ShowDate(DateTime date, CalendarManager.Period period)
    {
        // A pending async render would repaint with the old range once it resumes;
        // cancel it and render fresh.
        if (_renderCoroutine != null)
        {
            StopCoroutine(_renderCoroutine);
            _renderCoroutine = null;
        }

        _currentRenderDate = date;
        _currentRenderPeriod = period;

        // Inactive: draw nothing and remember the date so OnEnable can replay it.
        if (!gameObject.activeInHierarchy)
        {
            // Nothing is released or drawn here. The previous blocs stay in their lists until the
            // next render that is actually shown.
            _renderPending = true;
            return;
        }

        // Release last render's blocs into their pools before this one acquires
        _blocPool?.ReleaseAll(_blocsRegular);
        _blocAllDayPool?.ReleaseAll(_blocsAllDay);
        _blocSmallPool?.ReleaseAll(_blocsSmall);

        bool monthMode = period == CalendarManager.Period.Month;
        bool yearMode = period == CalendarManager.Period.Year;
        bool hourly = !monthMode && !yearMode;
        if (_hourlyRoot != null)
        {
            _hourlyRoot.SetActive(hourly);
        }
        if (_monthRoot != null)
        {
            _monthRoot.SetActive(monthMode);
        }
        if (_yearRoot != null)
        {
            _yearRoot.SetActive(yearMode);
        }

        if (monthMode)
        {
            _renderCoroutine = StartCoroutine(RenderMonthAsync(date));
            return;
        }
        if (yearMode)
        {
            _renderCoroutine = StartCoroutine(RenderYearAsync(date));
            return;
        }

        float lineHeight = LineHeight();
        var list = AppManager.instance.calendarManager.GetItems(date, period);
        if (list != null)
        {
            if (period == CalendarManager.Period.Day)
            {
                for (int i = 0; i < _allDayRootList.Count; i++)
                {
                    // The day view uses only the first all-day root; the other roots are hidden.
                    _allDayRootList[i].gameObject.SetActive(i == 0);
                }
                // The layout is rebuilt before RenderDay so the all-day band height read for the
                // timed offsets is current.
                LayoutRebuilder.ForceRebuildLayoutImmediate(gameObject.GetRT());
                LayoutRebuilder.ForceRebuildLayoutImmediate(_allDayRT);
                RenderDay(list[0], lineHeight, 0f, 1f);
            }
            else if (period == CalendarManager.Period.Week)
            {
                // Week view makes two passes. The all-day blocs are placed first and the layout is
                // rebuilt so _allDayRT has its final height. Only then are the timed blocs placed,
                // because their offsets read that height.
                for (int i = 0; i < 7; i++)
                {
                    _allDayRootList[i].gameObject.SetActive(true);
                    RenderDay(list[i], lineHeight, i / 7f, (i + 1) / 7f, allDayIdx: i, justAllDays: true);
                }
                LayoutRebuilder.ForceRebuildLayoutImmediate(gameObject.GetRT());
                LayoutRebuilder.ForceRebuildLayoutImmediate(_allDayRT);

                for (int i = 0; i < 7; i++)
                {
                    RenderDay(list[i], lineHeight, i / 7f, (i + 1) / 7f, allDayIdx: i, justNotAllDays: true);
                }
            }
        }
        _lineVRoot.gameObject.SetActive(period == CalendarManager.Period.Week);
        _complexLayout.Rebuild();
    }

    /// <summary>Zoom multiplies the hour-line height of the hourly grid and all its blocs.</summary>
    public void SetHourZoom(float zoom)
    {
        if (_lines == null)
            Init();
        // An unchanged zoom returns early, which avoids a full rebuild and re-render.
        if (Mathf.Approximately(_hourZoom, zoom))
            return;
        _hourZoom = zoom;
        ApplyHourZoom();
        LayoutRebuilder.ForceRebuildLayoutImmediate(gameObject.GetRT());
        // Only a date that has been shown and an hourly period are redrawn. The month and year
        // grids do not use the hour height.
        if (_currentRenderDate != default && IsHourly(_currentRenderPeriod))
            ShowDate(_currentRenderDate, _currentRenderPeriod);
    }

    /// <summary>
    /// Year/month grid zoom: scales the cell size so the year and month (7×6)
    /// grids can be seen more closely or from further away, without changing their
    /// contents.
    /// </summary>
    public void SetGridZoom(float zoom)
    {
        if (Mathf.Approximately(_gridZoom, zoom))
            return;
        _gridZoom = zoom;
        ApplyYearGridLayoutForOrientation(); // fewer columns = larger minis when zoomed in
        // Only the month and year views depend on the grid zoom, so only they are redrawn.
        if (_currentRenderDate != default && !IsHourly(_currentRenderPeriod))
            ShowDate(_currentRenderDate, _currentRenderPeriod);
    }

    /// <summary>
    /// Sizes the GridLayoutGroup's cells so that the whole grid fills the visible area
    /// (the grid sits in a ScrollRect viewport).
    /// </summary>
    private void FitGridCellSize(Transform gridRoot, int cols, int rows, bool square)
    {
        if (gridRoot == null)
            return;

        var gl = gridRoot.GetComponent<GridLayoutGroup>();
        var rt = gridRoot as RectTransform;
        if (gl == null || rt == null)
            return;

        // Work from the viewport (what the grid should fill), not the grid's own rect.
        float vh = GetVisibleHeightForGrid(rt);

        float availableWidth = rt.rect.width - gl.padding.horizontal - (cols - 1) * gl.spacing.x;
        float availableHeight = vh - gl.padding.vertical - (rows - 1) * gl.spacing.y;

        // With no room yet (for example, before the first layout pass), the previous cell size is
        // kept.
        if (availableWidth <= 0f || availableHeight <= 0f)
            return;

        float cellWidth = availableWidth / cols;
        float cellHeight = availableHeight / rows;

        if (square)
        {
            // Unzoomed, the minis stay square to fit the viewport;
            // zoomed in, they grow and the grid overflows and scrolls instead.
            float side = _gridZoom > 1f ? cellWidth : Mathf.Min(cellWidth, cellHeight);
            cellHeight = side;
            cellWidth = side;
        }
        else
        {
            // Month cells: height capped at 1.4x the width, then scaled by the zoom.
            cellHeight = Mathf.Min(cellHeight, cellWidth * 1.4f) * _gridZoom;
        }

        gl.cellSize = new Vector2(cellWidth, cellHeight);
    }

    private static bool IsHourly(CalendarManager.Period period)
        => period != CalendarManager.Period.Month && period != CalendarManager.Period.Year;

    private float GetVisibleHeightForGrid(RectTransform gridRT)
    {
        var scrollRect = gridRT.GetComponentInParent<ScrollRect>();
        if (scrollRect != null)
        {
            // A ScrollRect without a viewport uses its own rect. Without any ScrollRect, this
            // container's height is used.
            var viewport = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
            return viewport.rect.height;
        }
        return ((RectTransform)transform).rect.height;
    }

    // Refit whenever the rect changes, but only for the grid that's actually shown.
    private void OnRectTransformDimensionsChange()
    {
        // Orientation change (portrait <-> landscape): update the year grid's column count first.
        ApplyYearGridLayoutForOrientation();

        if (_monthRoot != null && _monthRoot.activeInHierarchy)
        {
            FitGridCellSize(_monthGridRoot, MONTH_COLS, MONTH_ROWS, false);
        }
        if (_yearRoot != null && _yearRoot.activeInHierarchy)
        {
            FitGridCellSize(_yearGridRoot, _yearCols, _yearRows, true);
        }
    }

    // Landscape (wider than tall) screens get 4 year columns instead of 3;
    // _gridZoom divides the column count and the rows follow from the 12 months.
    private void ApplyYearGridLayoutForOrientation()
    {
        int fittingCols = Screen.width > Screen.height ? 4 : 3;
        // Zoom divides the column count, clamped to 1..fittingCols. For example, landscape (4
        // columns) at zoom 2 gives 2 columns and 6 rows, and zoom 0.5 still gives 4.
        int cols = Mathf.Clamp(Mathf.RoundToInt(fittingCols / Mathf.Max(_gridZoom, 0.01f)), 1, fittingCols);
        // The rows cover all 12 months: 3 columns give 4 rows, 4 columns give 3, and 5 columns
        // would give 3.
        int rows = Mathf.CeilToInt(12 / (float)cols);
        if (cols == _yearCols && rows == _yearRows)
            return;

        _yearCols = cols;
        _yearRows = rows;

        GridLayoutGroup gl = _yearGridRoot != null ? _yearGridRoot.GetComponent<GridLayoutGroup>() : null;
        if (gl != null)
            gl.constraintCount = _yearCols;
    }

    private IEnumerator RenderMonthAsync(DateTime date)
    {
        if (_monthCellPrefab == null || _monthGridRoot == null)
            yield break;

        FitGridCellSize(_monthGridRoot, MONTH_COLS, MONTH_ROWS, false);

        // Expand the pool to 42 cells, spread across frames (14 cells/frame).
        while (_monthCells.Count < MONTH_COLS * MONTH_ROWS)
        {
            _monthCells.Add(_monthCellPool.Acquire(_monthGridRoot));
            // A new frame starts after every 14 cells, but not after the last one. Filling all 42
            // cells takes 3 frames.
            if (_monthCells.Count % 14 == 0 && _monthCells.Count < MONTH_COLS * MONTH_ROWS)
                yield return null;
        }
        while (_monthCells.Count > MONTH_COLS * MONTH_ROWS)
        {
            _monthCellPool.Release(_monthCells[^1]);
            _monthCells.RemoveAt(_monthCells.Count - 1);
        }

        var firstDay = new DateTime(date.Year, date.Month, 1);
        // This is the Monday-first offset. DayOfWeek puts Sunday at 0, which gives 6, and Monday
        // at 1, which gives 0.
        int offsetToMonday = ((int)firstDay.DayOfWeek + 6) % 7;
        DateTime gridStart = firstDay.AddDays(-offsetToMonday);
        DateTime today = DateTime.Today;
        var culture = new CultureInfo(
            Singleton<LanguageManager>.instance.currentLanguage.m_eLang == SystemLanguage.English
                ? "en-US" : "fr-FR");

        // Event lines per cell, scaled with the grid zoom.
        int maxLines = Mathf.Clamp(Mathf.RoundToInt(_monthCellMaxLines * _gridZoom), _monthCellMaxLines, 8);
        for (int i = 0; i < MONTH_COLS * MONTH_ROWS; i++)
        {
            DateTime cellDate = gridStart.AddDays(i);
            var items = AppManager.instance.calendarManager.GetItemsForDay(cellDate);
            bool outside = cellDate.Month != date.Month;
            AgendaMonthCell cell = _monthCells[i];
            cell.Init(cellDate, items, outside, maxLines, _monthEventLinePool, OnMonthCellClicked);
            cell.SetHighlighted(cellDate.Date == today);
            if (i < 7)
            {
                // Only the first row gets weekday names. Since the grid starts on a Monday, these
                // seven cells cover each weekday once.
                cell.SetWeekdayPrefix(cellDate.ToString("ddd", culture));
            }
        }

        // Clearing the handle marks the render as done, so ShowDate does not stop a finished
        // coroutine.
        _renderCoroutine = null;
    }

    private void OnMonthCellClicked(DateTime cellDate)
    {
        onDayClicked?.Invoke(cellDate);
    }

    private IEnumerator RenderYearAsync(DateTime date)
    {
        if (_yearMonthMiniPrefab == null || _yearGridRoot == null)
            yield break;

        FitGridCellSize(_yearGridRoot, _yearCols, _yearRows, true);

        int yearMinis = 12;
        // Spread the build across frames when the pool had to grow or a deferred render is replayed.
        bool expandingPool = _yearMinis.Count < yearMinis;
        // This is read before the first yield, so it sees _replayingRender while OnEnable's
        // ShowDate call is still running.
        bool spread = expandingPool || _replayingRender;
        while (_yearMinis.Count < yearMinis)
        {
            _yearMinis.Add(_yearMiniPool.Acquire(_yearGridRoot));
            // One mini is added per frame while the pool grows, with no wait after the last one.
            if (_yearMinis.Count < yearMinis)
                yield return null;
        }
        while (_yearMinis.Count > yearMinis)
        {
            _yearMiniPool.Release(_yearMinis[^1]);
            _yearMinis.RemoveAt(_yearMinis.Count - 1);
        }

        for (int m = 1; m <= yearMinis; m++)
        {
            var monthStart = new DateTime(date.Year, m, 1);
            _yearMinis[m - 1].Init(monthStart, OnYearMonthClicked);
            if (spread && m < yearMinis)
                yield return null;
        }

        _renderCoroutine = null;
    }

    private void OnYearMonthClicked(DateTime monthStart)
    {
        onMonthClicked?.Invoke(monthStart);
    }

    private float LineHeight()
    {
        if (_lines != null && _lines.Count > 0)
        {
            var rt = _lines[0].gameObject.GetRT();
            // Before the first layout pass the line's rect height is 0. In that case the prefab's
            // sizeDelta is used instead.
            if (rt.rect.height > 0f) // autolayout may not have run yet when just enabled
                return rt.rect.height;
        }
        return _linePrefab.GetComponent<RectTransform>().sizeDelta.y;
    }

    // The un-zoomed line height, read from the prefab's LayoutElement.preferredHeight,
    // falling back to its sizeDelta.y.
    private float BaseLineHeight()
    {
        // This is cached after the first read and is never reset by a zoom. A result of 0 (no
        // prefab) makes ApplyHourZoom do nothing.
        if (_baseLineHeight > 0f)
            return _baseLineHeight;
        if (_linePrefab == null)
            return 0f;
        var le = _linePrefab.GetComponent<LayoutElement>();
        _baseLineHeight = le != null && le.preferredHeight > 0f
            ? le.preferredHeight
            : _linePrefab.GetComponent<RectTransform>().sizeDelta.y;
        return _baseLineHeight;
    }

    private void ApplyHourZoom()
    {
        float bh = BaseLineHeight();
        if (bh <= 0f || _lines == null)
            return;
        float h = bh * _hourZoom;
        // Only the first 24 entries are hour lines. The vertical day separators are appended after
        // them in _lines and keep their height.
        int n = Mathf.Min(HOUR_LINE_COUNT, _lines.Count);
        for (int i = 0; i < n; i++)
        {
            var le = _lines[i] != null ? _lines[i].GetComponent<LayoutElement>() : null;
            if (le != null)
                le.preferredHeight = h;
        }
    }

    void RenderDay(List<CalendarItem> items, float lineHeight, float anchorMinX, float anchorMaxX, int allDayIdx = 0, bool justAllDays = false, bool justNotAllDays = false)
    {
        if (items == null)
        {
            return;
        }

        if (_lines == null)
        {
            Init();
        }
        
        DateTime renderedDate = ResolveRenderedDate(allDayIdx);

        if (justNotAllDays == false)
        {
            var tab = items.Where(i => i.allDayWithOverride).ToList();
            foreach (var ca in tab)
            {
                var bloc = _blocAllDayPool.Acquire(_allDayRootList[allDayIdx]);
                bloc.SetInfo(ca);
                bloc.SetGridContext(_currentRenderPeriod, renderedDate.Date, _currentRenderPeriod == CalendarManager.Period.Week ? allDayIdx : 0, lineHeight, _allDayRT.sizeDelta.y, _blocRoot as RectTransform, StartBlocDragSave, onDragSwipePrev, onDragSwipeNext);
                _blocsAllDay.Add(bloc);
                var rt = bloc.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(anchorMinX, rt.anchorMin.y);
                rt.anchorMax = new Vector2(anchorMaxX, rt.anchorMax.y);
            }
        }

        if (justAllDays == false)
        {
            var tb = items.Where(i => !i.allDayWithOverride).OrderBy(i => i.startMinuteWithOverride).ThenBy(i => i.endMinuteWithOverride).ToList();

            // ---- 2D collision-cluster packing ----------------------------------
            // Overlapping events split the column horizontally instead of stacking;
            // an event ending when another starts does not count as an overlap.
            var layouts = new List<EventLayout>();
            var active = new List<EventLayout>();
            int clusterCount = -1;
            foreach (var it in tb)
            {
                // Drop events that ended at or before this start. Since the list is sorted by
                // start, an event ending exactly when the next begins frees its column.
                active.RemoveAll(a => a.item.endMinuteWithOverride <= it.startMinuteWithOverride);
                if (active.Count == 0)
                    clusterCount++; // previous chain fully closed: new collision cluster
                var taken = new HashSet<int>(active.Select(a => a.col));
                int col = 0;
                while (taken.Contains(col)) col++; // lowest free column among events live at this start
                var layout = new EventLayout { item = it, col = col, cluster = clusterCount };
                layouts.Add(layout);
                active.Add(layout);
            }
            // The column count of each cluster is its highest column + 1. For example, events at
            // columns 0, 1 and 0 give 2 columns, so every event in that cluster gets half the day
            // width.
            var colsPerCluster = layouts
                .GroupBy(l => l.cluster)
                .ToDictionary(g => g.Key, g => g.Max(l => l.col) + 1);
            // --------------------------------------------------------------------

            var allGrid = _blocRoot;
            float allDayOffset = _allDayRT.sizeDelta.y;

            foreach (var ev in layouts)
            {
                int cols = colsPerCluster[ev.cluster];
                int minDurationMinutes = 30;
                // Minutes become pixels through the line height per hour, shifted down by the
                // all-day band plus a 3 px gap. For example, 9:30 (570 min) at 60 px per hour
                // gives 570 + 3 + band.
                float posY = ev.item.startMinuteWithOverride * lineHeight / 60f + 3f + allDayOffset;
                // Anything shorter than 30 minutes is drawn as 30 minutes so it stays clickable.
                // The 6 px taken off pairs with the 3 px top offset to leave a gap between stacked
                // blocs.
                float height = Mathf.Max(ev.item.endMinuteWithOverride - ev.item.startMinuteWithOverride, minDurationMinutes) * lineHeight / 60f - 6f;
                // Timed titles grow with the hour zoom, weighted by the event's share of the width.
                float colFraction = (anchorMaxX - anchorMinX) / cols;
                // Only the zoom's extra text scale is kept, weighted by the event's width share.
                // For example, a zoom text scale of 1.5 in a week column (1/7) with one column
                // gives 1 + 0.5/7 ≈ 1.07.
                float animScale = 1f + (AgendaBloc.TextScaleForZoom(_hourZoom) - 1f) * colFraction;
                // The narrow threshold grows with the text scale, so larger titles switch to the
                // small bloc sooner.
                bool narrow = height < 84f * animScale;

                // Short events use the small bloc type.
                var blocPool = narrow ? _blocSmallPool : _blocPool;
                var bloc = blocPool.Acquire(allGrid);
                bloc.SetTextScale(animScale);
                bloc.SetInfo(ev.item);
                DateTime blocDay = _currentRenderPeriod == CalendarManager.Period.Week
                    ? AppManager.instance.calendarManager.GetFirstDayOfWeek(_currentRenderDate).Date
                    : _currentRenderDate.Date;
                bloc.SetGridContext(_currentRenderPeriod, blocDay, _currentRenderPeriod == CalendarManager.Period.Week ? allDayIdx : 0, lineHeight, _allDayRT.sizeDelta.y, allGrid as RectTransform, StartBlocDragSave, onDragSwipePrev, onDragSwipeNext);
                var rt = bloc.GetComponent<RectTransform>();
                // Column share: the day column (anchor space 0..1) split into this event's
                // share of the overlap cluster, with 6 px taken off the width.
                float left = Mathf.Lerp(anchorMinX, anchorMaxX, ev.col / (float)cols);
                float right = Mathf.Lerp(anchorMinX, anchorMaxX, (ev.col + 1) / (float)cols);
                rt.anchorMin = new Vector2(left, rt.anchorMin.y);
                rt.anchorMax = new Vector2(right, rt.anchorMax.y);
                rt.sizeDelta = new Vector2(-6f, height);
                rt.anchoredPosition = new Vector2(0f, -posY);
                (narrow ? _blocsSmall : _blocsRegular).Add(bloc);
            }
        }
    }

    /// <summary>The real date a grid bloc represents: the week column's day,
    /// or the day itself everywhere else.</summary>
    private DateTime ResolveRenderedDate(int dayIndex)
    {
        if (_currentRenderPeriod == CalendarManager.Period.Week)
        {
            // The column index is added to the first day of the current week.
            var sunday = AppManager.instance.calendarManager.GetFirstDayOfWeek(_currentRenderDate).Date;
            return sunday.AddDays(dayIndex);
        }
        return _currentRenderDate.Date;
    }

    sealed class EventLayout
    {
        public CalendarItem item;
        public int col;
        public int cluster;
    }

    /// <summary>Bloc drag-save entry point: recurring events first ask which scope to edit,
    /// single events save directly.</summary>
    private void StartBlocDragSave(CalendarItem item, DateTime newStart, DateTime newEnd)
    {
        if (item != null && item.recurrence != null)
        {
            ShowRecurrenceScopePopup((scope) => StartCoroutine(OnBlocDragSave(item, newStart, newEnd, scope)));
            return;
        }
        StartCoroutine(OnBlocDragSave(item, newStart, newEnd, null));
    }

    /// <summary>3-choice popup (single / this &amp; following / all); the chosen index
    /// maps to a CalendarRecurrence.Scope.</summary>
    private void ShowRecurrenceScopePopup(System.Action<string> onScopeChosen)
    {
        var popup = AppManager.instance.popupManager.OpenPopup<App.Popups.PopupChoice>(
            App.Popups.PopupManager.PopupId.Choice);
        var choices = new List<string>
        {
            L.Get("PopupCalendarEvent_RepeatChoice_Single"),
            L.Get("PopupCalendarEvent_RepeatChoice_ThisAndFollowing"),
            L.Get("PopupCalendarEvent_RepeatChoice_All"),
        };
        popup.Init(
            L.Get("PopupCalendarEvent_RepeatChoice_Title"),
            L.Get("PopupCalendarEvent_RepeatChoice_Body"),
            choices,
            0,
            (num, name) => onScopeChosen?.Invoke(((CalendarRecurrence.Scope)num).ToString()),
            false);
    }

    IEnumerator OnBlocDragSave(CalendarItem item, DateTime newStart, DateTime newEnd, string scope)
    {
        // This snapshot is taken before any change so the error callback can restore the item.
        var origDic = item.GetDataAsDic();
        string startStr = newStart.ToUniversalTime().ToString("o");
        string endStr = newEnd.ToUniversalTime().ToString("o");

        // Only single (or non-recurring) edits set the annotation override to the new times.
        bool scopeIsSingleOrNonRecurring = string.IsNullOrEmpty(scope)
            || scope == CalendarRecurrence.Scope.single.ToString();
        // A missing annotation or extra starts from an empty dictionary.
        var curExtra = item.annotation?.extra?.GetDataAsDic() ?? new Dictionary<string, object>();
        if (scopeIsSingleOrNonRecurring)
        {
            // The existing override is copied rather than edited, and only start and end are
            // replaced.
            var ov = (curExtra.TryGetValue("override", out var curOv) && curOv is Dictionary<string, object> curOvDic)
                ? new Dictionary<string, object>(curOvDic)
                : new Dictionary<string, object>();
            ov["start"] = startStr;
            ov["end"] = endStr;
            curExtra["override"] = ov;
        }

        // Optimistic local update with the new times before the patch.
        var curAnn = item.annotation?.GetDataAsDic() ?? new Dictionary<string, object>();
        curAnn["extra"] = curExtra;
        curAnn["start_utc"] = item.startDateUtc.ToString("o");

        var row = item.GetDataAsDic();
        row["start"] = startStr;
        row["end"] = endStr;
        row["annotation"] = curAnn;
        AppManager.instance.calendarManager.UpdateItem(item, row);

        var evDict = new Dictionary<string, object>();
        evDict["all_day"] = item.allDay;
        evDict["title"] = item.title ?? "";
        evDict["description"] = item.description ?? "";
        evDict["location"] = item.location ?? "";
        evDict["start"] = startStr;
        evDict["end"] = endStr;
        if (item.annotation != null)
            evDict["annotation"] = item.annotation.GetDataAsDic();
        evDict["recurrence"] = item.recurrence?.GetDataAsDic();
        evDict["clear_recurrence"] = false;
        evDict["tzid"] = "Europe/Paris";

        yield return AppManager.instance.calendarManager.PatchEventEnum(item, evDict,
            curAnn, scope, null, (err) =>
            {
                Debug.LogWarning($"[AgendaBloc] Drag-save failed — reverting. err={err}");
                // Revert to the pre-edit snapshot.
                AppManager.instance.calendarManager.UpdateItem(item, origDic);
            });
    }

    /// <summary>Creates the 24 hour lines and the 7 vertical day separators.</summary>
    private void Init()
    {
        //init line
        int lineCount = HOUR_LINE_COUNT;
        _lines = new List<AgendaLine>();

        for (int i = 0; i < lineCount; i++)
        {
            var line = Instantiate(_linePrefab, _lineRoot);
            // Line i is labelled with the hour it ends on, so the last line reads 00:00. For
            // example, line 0 reads 01:00.
            line.SetLabel("<mspace=0.6em>" + ((i + 1) % lineCount).ToString("00") + ":00</mspace>");
            // The last hour line and the last vertical line have no separator.
            line.ShowSeparator(i < lineCount - 1);
            _lines.Add(line);
        }
        ApplyHourZoom(); // adopt the current hour-zoom on the (re)created lines

        //init lineV
        for (int i = 0; i < 7; i++)
        {
            var lineV = Instantiate(_lineVPrefab, _lineVRoot);
            lineV.ShowSeparator(i < 6);
            _lines.Add(lineV);
        }
    }

    private void Awake()
    {
        // Init may already have run through SetHourZoom or RenderDay before Awake. The null check
        // stops the lines from being created twice.
        if (_lines == null)
            Init();

        // Pools are only built for prefab slots that are set.
        if (_monthCellPrefab != null && _monthCellPool == null)
        {
            _monthCellPool = new PrefabPool<AgendaMonthCell>(_monthCellPrefab, "MonthCell", transform);
            var eventLinePrefab = _monthCellPrefab.linePrefab;
            if (eventLinePrefab != null)
                _monthEventLinePool = new PrefabPool<AgendaMonthEventLine>(eventLinePrefab, "MonthEventLine", transform);
        }
        if (_yearMonthMiniPrefab != null && _yearMiniPool == null)
            _yearMiniPool = new PrefabPool<AgendaYearMonthMini>(_yearMonthMiniPrefab, "YearMini", transform);
        if (_blocPrefab != null && _blocPool == null)
            _blocPool = new PrefabPool<AgendaBloc>(_blocPrefab, "Bloc", transform);
        if (_blocAllDayPrefab != null && _blocAllDayPool == null)
            _blocAllDayPool = new PrefabPool<AgendaBloc>(_blocAllDayPrefab, "BlocAllDay", transform);
        if (_blocSmallPrefab != null && _blocSmallPool == null)
            _blocSmallPool = new PrefabPool<AgendaBloc>(_blocSmallPrefab, "BlocSmall", transform);
    }

    // Replays the render deferred while the view was inactive.
    private void OnEnable()
    {
        if (!_renderPending)
            return;

        _renderPending = false;
        // The flag is only true during this call. StartCoroutine runs the render up to its first
        // yield right away, and that is where RenderYearAsync reads it.
        _replayingRender = true;
        ShowDate(_currentRenderDate, _currentRenderPeriod);
        _replayingRender = false;
    }

    // Pre-builds the pools across frames so the first showing of each view doesn't pay
    // for the prefab instantiations.
    public IEnumerator WarmPoolsAsync(int perFrame)
    {
        if (_blocPool != null)
            yield return _blocPool.WarmAsync(16, perFrame);
        if (_blocAllDayPool != null)
            yield return _blocAllDayPool.WarmAsync(8, perFrame);
        if (_blocSmallPool != null)
            yield return _blocSmallPool.WarmAsync(8, perFrame);
        if (_monthCellPool != null)
            yield return _monthCellPool.WarmAsync(MONTH_COLS * MONTH_ROWS, perFrame);
        if (_monthEventLinePool != null)
            yield return _monthEventLinePool.WarmAsync(32, perFrame);
        if (_yearMiniPool != null)
        {
            yield return _yearMiniPool.WarmAsync(12, perFrame);
            // Warm each free mini's own cell pool as well.
            var minis = new List<AgendaYearMonthMini>(_yearMiniPool.Free);
            // The free list is copied before iterating, because this loop yields between minis.
            foreach (var mini in minis)
                yield return mini.WarmCellPoolAsync(perFrame);
        }
    }

    private void OnDestroy()
    {
        // Clearing the list makes a later call rebuild the lines instead of reading destroyed
        // objects.
        _lines = null;
    }
}
