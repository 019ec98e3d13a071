using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.Samples.ScreenReader;
using App.Managers;

/// <summary>
/// Mini-mes del Año: cabecera con el nombre del mes y una cuadrícula
/// (L..D) con los días del mes y los puntos de eventos. Pulsar el mes avisa con
/// el inicio del mes.
/// </summary>
public class AgendaYearMonthMini : MonoBehaviour
{
    [SerializeField]
    private Button _button;
    [SerializeField]
    private TextMeshProUGUI _monthLabel;
    [SerializeField]
    private Transform _gridRoot;
    [SerializeField]
    private AgendaYearCell _cellPrefab;

    private const int GridCols = 7;   // L..D
    private const int GridRows = 6;
    private readonly List<AgendaYearCell> _cells = new List<AgendaYearCell>();
    private DateTime _monthStart;
    private Action<DateTime> _onClick;
    private PrefabPool<AgendaYearCell> _cellPool;
    private GridLayoutGroup _grid;
    private VerticalLayoutGroup _layout;

    private void Awake()
    {
        if (_cellPrefab != null && _cellPool == null)
        {
            // The pool is created only once and is parented to this object.
            _cellPool = new PrefabPool<AgendaYearCell>(_cellPrefab, "YearCell", transform);
        }
        if (_gridRoot != null)
        {
            _grid = _gridRoot.GetComponent<GridLayoutGroup>();
        }
        _layout = GetComponent<VerticalLayoutGroup>();
    }

    // The month label and padding stay fixed; the 6x7 day grid takes the rest of the
    // rect with uniform square cells.
    private void OnRectTransformDimensionsChange()
    {
        FitInnerGrid();
    }

    private void FitInnerGrid()
    {
        if (_grid == null || _gridRoot == null)
        {
            return;
        }
        RectTransform self = (RectTransform)transform;
        float outerW = self.rect.width;
        float outerH = self.rect.height;
        if (_layout != null)
        {
            outerW -= _layout.padding.horizontal;
            // The vertical layout spacing is taken off once, for the single gap between the label
            // and the grid.
            outerH -= _layout.padding.vertical + _layout.spacing + MonthLabelHeight();
        }
        float innerW = outerW - _grid.padding.horizontal - (GridCols - 1) * _grid.spacing.x;
        float innerH = outerH - _grid.padding.vertical - (GridRows - 1) * _grid.spacing.y;
        if (innerW <= 0f || innerH <= 0f)
        {
            return;
        }
        // Floored so the grid fits. Example: inner 140x120 gives min(20, 20) = 20, font 11, dot 4
        // and offset 1.6.
        float cellSize = Mathf.Floor(Mathf.Min(innerW / GridCols, innerH / GridRows));
        if (cellSize < 1f)
        {
            return;
        }
        _grid.cellSize = new Vector2(cellSize, cellSize);
        // Day font and dot follow the cell size, clamped to readable bounds.
        float dayFont = Mathf.Clamp(cellSize * 0.55f, 8f, 30f);
        float dot = Mathf.Clamp(cellSize * 0.19f, 4f, 24f);
        float dotOffset = Mathf.Max(dot * 0.4f, 1f);
        for (int i = 0; i < _cells.Count; i++)
        {
            if (_cells[i] == null)
            {
                continue;
            }
            _cells[i].SetDayFontSize(dayFont);
            _cells[i].SetDotSize(dot, dotOffset);
        }
    }

    private float MonthLabelHeight()
    {
        if (_monthLabel == null)
        {
            return 0f;
        }
        return LayoutUtility.GetPreferredHeight(_monthLabel.rectTransform);
    }

    /// <summary>
    /// Pre-warms the cell pool so Init does not have to instantiate cells.
    /// </summary>
    public IEnumerator WarmCellPoolAsync(int perFrame)
    {
        if (_cellPool != null)
        {
            // Warms exactly one full grid, 42 cells.
            yield return _cellPool.WarmAsync(GridCols * GridRows, perFrame);
        }
    }

    public void Init(DateTime monthStart, Action<DateTime> onClick)
    {
        _monthStart = monthStart;
        _onClick = onClick;

        if (_monthLabel != null)
        {
            _monthLabel.text = monthStart.ToString("MMMM", CultureInfo.CurrentCulture);
        }
        if (_button != null)
        {
            // The visible month name uses the current culture, while the spoken label uses the
            // accessibility culture.
            AccessibleElement.Ensure<AccessibleButton>(_button).runtimeLabel = monthStart.ToString("MMMM yyyy", AccessibilityLabels.culture);
        }

        if (_cellPrefab == null || _gridRoot == null)
        {
            return;
        }

        // Always keep GridCols*GridRows pooled cells so the grid has a fixed size.
        while (_cells.Count < GridCols * GridRows)
        {
            // Assumes Awake has created the pool. A null pool makes this throw.
            _cells.Add(_cellPool.Acquire(_gridRoot));
        }
        while (_cells.Count > GridCols * GridRows)
        {
            _cellPool.Release(_cells[_cells.Count - 1]);
            _cells.RemoveAt(_cells.Count - 1);
        }

        // Grid starts on Monday: back up to the Monday of this month's first week.
        int weekday = ((int)monthStart.DayOfWeek + 6) % 7;  // Mon = 0
        DateTime gridStart = monthStart.AddDays(-weekday);
        for (int i = 0; i < GridCols * GridRows; i++)
        {
            DateTime day = gridStart.AddDays(i);
            bool outsideMonth = day.Month != monthStart.Month;
            // Asks the calendar manager once for each of the 42 cells, days outside the month
            // included.
            var items = AppManager.instance.calendarManager.GetItemsForDay(day);
            bool hasEvents = !outsideMonth && items != null && items.Count > 0;
            _cells[i].Init(day, outsideMonth, hasEvents);
        }

        if (_button != null)
        {
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(OnClicked);
        }
        // Refits so new cells pick up the current font and dot sizes.
        FitInnerGrid();
    }

    private void OnClicked()
    {
        _onClick?.Invoke(_monthStart);
    }

    private void OnDestroy()
    {
        _onClick = null;
        if (_button != null)
        {
            _button.onClick.RemoveAllListeners();
        }
    }
}
