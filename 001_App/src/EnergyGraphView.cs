/*
 * Draws an energy curve over a day (24 h) or a week (168 h), with a "now" marker, labelled axes,
 * grid lines and a spoken summary for the screen reader. Point x is hours since the first date and
 * y is the value. InitValues stores the data and rebuilds at once. LateUpdate rebuilds again
 * whenever the plot area's size differs from the size last built for, which covers the first
 * layout pass and later resizes. Labels and grid lines come from pools that grow on demand, and
 * unused entries are hidden rather than destroyed.
 */
using System;
using System.Collections.Generic;
using App.Energy;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExternalTools;
using Unity.Samples.ScreenReader;

public class EnergyGraphView : MonoBehaviour
{
    /// <summary>
    /// Receives the same first date, values and period that were passed to InitValues.
    /// </summary>
    public Action<DateTime, List<Vector2>, CalendarManager.Period> onGraphClicked;

    [SerializeField] private EnergyCurveGraphic _curve;
    [SerializeField] private RectTransform _plotArea;
    [SerializeField] private RectTransform _lineNow;

    [SerializeField] private Button _button;

    [Header("Templates (inactive, cloned at runtime)")]
    [SerializeField] private TextMeshProUGUI _labelTemplate;
    [SerializeField] private Image _gridLineTemplate;
    
    
    private readonly List<TextMeshProUGUI> _hLabels = new List<TextMeshProUGUI>();
    private readonly List<TextMeshProUGUI> _vLabels = new List<TextMeshProUGUI>();
    private readonly List<Image> _gridLines = new List<Image>();
    
    /// <summary>
    /// Font sizes of the vertical and horizontal axis labels; they also set how many labels fit on
    /// each axis.
    /// </summary>
    private int _sizeV = 24;
    private int _sizeH = 22;
    
    /// <summary>
    /// Resetting this to zero makes the next LateUpdate rebuild, unless the plot area itself is
    /// zero-sized.
    /// </summary>
    private Vector2 _builtForSize = Vector2.zero;
    /// <summary>
    /// A Y label needs 2.2 times its font size in height, and an X label needs 4.5 times its font
    /// size in width.
    /// </summary>
    private const float LABEL_HEIGHT_RATIO = 2.2f;
    private const float LABEL_WIDTH_RATIO = 4.5f;
    
    /// <summary>
    /// Tried from smallest to largest; the first step whose tick count fits the available rows is
    /// used.
    /// </summary>
    private static readonly int[] Y_STEPS = { 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000 };

    private DateTime _firstDate;
    private List<Vector2> _values;
    private CalendarManager.Period _period;

    private AccessibleButton _accessible;

    public void InitValues(DateTime firstDate, List<Vector2> values, CalendarManager.Period period)
    {
        _firstDate = firstDate;
        _values = values;
        _period = period;
        _builtForSize = Vector2.zero;
        Rebuild();
    }

    public void SetTextSizes(int sizeV, int sizeH, int sizeI, int separation)
    {
        // Only stores the sizes and marks the graph for a rebuild, which happens at the next
        // LateUpdate once there is data.
        if (_sizeV == sizeV && _sizeH == sizeH)
        {
            return;
        }

        _sizeV = sizeV;
        _sizeH = sizeH;
        _builtForSize = Vector2.zero;
    }

    private void Awake()
    {
        _button.onClick.AddListener(OnClicked);

        // The templates are hidden so that only their clones show.
        if (_labelTemplate != null)
        {
            _labelTemplate.gameObject.SetActive(false);
        }

        if (_gridLineTemplate != null)
        {
            _gridLineTemplate.gameObject.SetActive(false);
        }

        SetupAccessibility();
    }

    private void OnDestroy()
    {
        _button.onClick.RemoveListener(OnClicked);
        _values = null;
        onGraphClicked = null;
    }

    // Rebuild only once the plot area has been laid out or has changed size.
    private void LateUpdate()
    {
        if (_values == null || _values.Count == 0)
        {
            return;
        }

        if (_plotArea.rect.size == _builtForSize)
        {
            return;
        }

        Rebuild();
    }

    private void OnClicked()
    {
        onGraphClicked?.Invoke(_firstDate, _values, _period);
    }

    private void Rebuild()
    {
        if (_values == null || _values.Count == 0)
        {
            // With no data, the curve is cleared and all labels and grid lines are hidden; the
            // empty check in LateUpdate keeps it from rebuilding.
            _curve.SetCurve(null, new Rect(0f, 0f, 1f, 1f), float.PositiveInfinity);
            if (_lineNow != null)
            {
                _lineNow.gameObject.SetActive(false);
            }

            Trim(_vLabels, 0);
            Trim(_hLabels, 0);
            TrimGrid(0);
            if (_accessible != null)
            {
                _accessible.runtimeLabel = AccessibilityLabels.Localize("Accessibility_EnergyCurve") ?? string.Empty;
            }

            return;
        }

        // Stored before building so that LateUpdate doesn't rebuild for the same size again.
        _builtForSize = _plotArea.rect.size;

        float maxHours = _period == CalendarManager.Period.Week ? 168f : 24f;
        ComputeYAxis(out float yMin, out float yMax, out int yStep);

        var reference = new Rect(0f, yMin, maxHours, yMax - yMin);
        float nowHours = (float)(DateTime.Now - _firstDate).TotalHours;
        bool nowInRange = nowHours >= 0f && nowHours <= maxHours;
        // Outside the period, the phase is pushed to negative or positive infinity depending on
        // whether now is before or after it.
        float phase = nowInRange ? nowHours : (nowHours < 0f ? float.NegativeInfinity : float.PositiveInfinity);
        _curve.SetCurve(_values, reference, phase);
        _lineNow.gameObject.SetActive(nowInRange);
        if (nowInRange)
        {
            // For example, on a day graph starting at midnight, 18:00 gives nowHours 18 and nowX
            // 18/24 = 0.75.
            float nowX = nowHours / maxHours;
            _lineNow.anchorMin = new Vector2(nowX, 0f);
            _lineNow.anchorMax = new Vector2(nowX, 1f);
        }

        BuildVerticalAxis(yMin, yMax, yStep);
        BuildHorizontalAxis(maxHours);

        if (_accessible != null)
        {
            // -1 tells SpokenSummary to leave out the "now" sentence.
            _accessible.runtimeLabel = SpokenSummary(maxHours, nowInRange ? nowHours : -1f);
        }
    }

    private void SetupAccessibility()
    {
        _accessible = AccessibleElement.Ensure<AccessibleButton>(this);
    }

    /// <summary>
    /// Finds the first lowest point and the highest value. A flat curve gives only the "flat" line.
    /// Otherwise the lowest value is spoken with its time, plus the day on week graphs. When now is
    /// in range, the current interpolated value comes first.
    /// </summary>
    private string SpokenSummary(float maxHours, float nowHours)
    {
        var min = _values[0];
        var max = _values[0].y;
        foreach (var point in _values)
        {
            if (point.y < min.y)
            {
                min = point;
            }

            max = Mathf.Max(max, point.y);
        }

        var header = AccessibilityLabels.Localize("Accessibility_EnergyCurve") ?? string.Empty;
        if (Mathf.Approximately(min.y, max))
        {
            return $"{header} {(AccessibilityLabels.Localize("Accessibility_EnergyCurveFlat") ?? string.Empty).Replace("%VALUE%", Mathf.RoundToInt(max).ToString())}";
        }

        var minWhen = _period == CalendarManager.Period.Week
            ? $"{AccessibilityLabels.SpokenDay(_firstDate.AddHours(min.x))} {AccessibilityLabels.SpokenTime(_firstDate.AddHours(min.x))}"
            : AccessibilityLabels.SpokenTime(_firstDate.AddHours(min.x));
        var lowLine = (AccessibilityLabels.Localize("Accessibility_EnergyCurveLow") ?? string.Empty)
            .Replace("%MIN%", Mathf.RoundToInt(min.y).ToString()).Replace("%TIME%", minWhen);
        if (nowHours < 0f)
        {
            return $"{header} {lowLine}";
        }

        var nowLine = (AccessibilityLabels.Localize("Accessibility_EnergyCurveNow") ?? string.Empty)
            .Replace("%NOW%", Mathf.RoundToInt(ValueAt(nowHours)).ToString());
        return $"{header} {nowLine} {lowLine}";
    }

    private float ValueAt(float hours)
    {
        // Interpolates linearly in the first segment that ends at or after the given hour. For
        // example, with points (0,10) and (4,30), hour 1 gives 10 + 0.25 × 20 = 15. Earlier hours
        // clamp to the first value through Lerp, later hours use the last value, and a single
        // point is returned as is.
        for (int i = 1; i < _values.Count; i++)
        {
            var a = _values[i - 1];
            var b = _values[i];
            if (hours <= b.x)
            {
                return b.x <= a.x ? b.y : Mathf.Lerp(a.y, b.y, (hours - a.x) / (b.x - a.x));
            }
        }

        return _values[_values.Count - 1].y;
    }

    private void ComputeYAxis(out float yMin, out float yMax, out int step)
    {
        // Both bounds start at 0, so the axis always includes zero.
        float rawMin = 0f;
        float rawMax = 0f;
        foreach (var p in _values)
        {
            rawMin = Mathf.Min(rawMin, p.y);
            rawMax = Mathf.Max(rawMax, p.y);
        }

        // For example, a plot 264 high with _sizeV 24 gives 264 / 52.8 = 5, so 6 labels fit; there
        // are never fewer than 2.
        int segments = Mathf.Max(2, Mathf.FloorToInt(_plotArea.rect.height / (_sizeV * LABEL_HEIGHT_RATIO)) + 1);

        // If no step fits, the largest one, 2000, is kept.
        step = Y_STEPS[Y_STEPS.Length - 1];
        foreach (var candidate in Y_STEPS)
        {
            // This is the number of tick labels for this step. With data from 0 to 73 and room for
            // 6: a step of 10 needs 8 - 0 + 1 = 9, too many, while 20 needs 4 + 1 = 5, so 20 is
            // chosen and the axis runs from 0 to 80.
            int count = Mathf.CeilToInt(rawMax / candidate) - Mathf.FloorToInt(rawMin / candidate) + 1;
            if (count <= segments)
            {
                step = candidate;
                break;
            }
        }

        yMin = Mathf.FloorToInt(rawMin / step) * step;
        yMax = Mathf.CeilToInt(rawMax / step) * step;
        // When all values are zero, both bounds are 0, and yMax becomes one step so the range
        // never has zero height.
        if (Mathf.Approximately(yMin, yMax))
        {
            yMax = yMin + step;
        }
    }

    private void BuildVerticalAxis(float yMin, float yMax, int step)
    {
        // For 0 to 80 with step 20 this gives 4 segments, so 5 labels at t = 0, 0.25 … 1, each
        // with a grid line of the same index.
        int segments = Mathf.Max(1, Mathf.RoundToInt((yMax - yMin) / step));

        int usedLabels = 0;
        for (int i = 0; i <= segments; i++)
        {
            float t = i / (float)segments;

            var label = GetLabel(_vLabels, usedLabels);
            label.fontSize = _sizeV;
            label.alignment = TextAlignmentOptions.MidlineRight;
            label.text = Mathf.RoundToInt(Mathf.Lerp(yMin, yMax, t)).ToString();
            // The label's right edge sits 8 units left of the plot, centred on its tick.
            Place(label.rectTransform, new Vector2(0f, t), new Vector2(0f, t), new Vector2(-8f, 0f));
            label.rectTransform.pivot = new Vector2(1f, 0.5f);

            var line = GetGridLine(usedLabels);
            Place(line.rectTransform, new Vector2(0f, t), new Vector2(1f, t), Vector2.zero);
            line.rectTransform.pivot = new Vector2(0.5f, 0.5f);

            usedLabels++;
        }

        Trim(_vLabels, usedLabels);
        TrimGrid(usedLabels);
    }

    private void BuildHorizontalAxis(float maxHours)
    {
        bool week = _period == CalendarManager.Period.Week;
        // A week has 7 day labels; a day has 25 hour marks, from 0h to 24h.
        int slots = week ? 7 : 25;
        float plotWidth = _plotArea.rect.width;
        // For example, a day graph with _sizeH 22 needs 99 units per label; on a plot 600 wide,
        // ceil(25 × 99 / 600) = 5 labels every 5th hour. Max(…, 1) avoids dividing by zero before
        // layout.
        int stride = Mathf.Max(1, Mathf.CeilToInt(slots * (_sizeH * LABEL_WIDTH_RATIO) / Mathf.Max(plotWidth, 1f)));

        int usedLabels = 0;
        for (int i = 0; i < slots; i++)
        {
            // The last slot is always labelled, so the axis ends on "24h" or the seventh day.
            if (i % stride != 0 && i != slots - 1)
            {
                continue;
            }

            // Week labels sit at the middle of each day, so day 0 is at 12/168 ≈ 0.071; day labels
            // sit on hour boundaries at i/24.
            float t = week ? (i + 0.5f) * 24f / maxHours : i / (slots - 1f);

            var label = GetLabel(_hLabels, usedLabels);
            label.fontSize = (float)_sizeH;
            // The last day slot is written as "24h" because formatting the time 24 hours later
            // would give 00.
            label.text = week
                ? _firstDate.AddDays(i).ToString("ddd d")
                : (i == slots - 1 ? "24h" : _firstDate.AddHours(i).ToString("HH") + "h");

            // The first and last hour labels are aligned inward so their text doesn't hang past
            // the plot edges.
            bool atLeft = !week && t < 0.01f;
            bool atRight = !week && t > 0.99f;
            label.alignment = atLeft ? TextAlignmentOptions.TopLeft
                            : atRight ? TextAlignmentOptions.TopRight
                            : TextAlignmentOptions.Top;
            Place(label.rectTransform, new Vector2(t, 0f), new Vector2(t, 0f), new Vector2(0f, -8f));
            label.rectTransform.pivot = new Vector2(atLeft ? 0f : atRight ? 1f : 0.5f, 1f);

            usedLabels++;
        }

        Trim(_hLabels, usedLabels);
    }

    private TextMeshProUGUI GetLabel(List<TextMeshProUGUI> pool, int index)
    {
        // Clones are parented to the plot area and stay in the pool for reuse.
        while (pool.Count <= index)
        {
            var label = Instantiate(_labelTemplate, _plotArea);
            label.gameObject.SetActive(true);
            pool.Add(label);
        }

        pool[index].gameObject.SetActive(true);
        return pool[index];
    }

    private Image GetGridLine(int index)
    {
        while (_gridLines.Count <= index)
        {
            var line = Instantiate(_gridLineTemplate, _plotArea);
            line.gameObject.SetActive(true);
            // Moving the line to the front of the sibling order draws it behind the plot area's
            // other children.
            line.transform.SetAsFirstSibling();
            _gridLines.Add(line);
        }

        _gridLines[index].gameObject.SetActive(true);
        return _gridLines[index];
    }

    private void Place(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 offset)
    {
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.anchoredPosition = offset;
    }

    /// <summary>
    /// Hides the pool entries from index used onward.
    /// </summary>
    private void Trim(List<TextMeshProUGUI> pool, int used)
    {
        for (int i = used; i < pool.Count; i++)
        {
            pool[i].gameObject.SetActive(false);
        }
    }

    private void TrimGrid(int used)
    {
        for (int i = used; i < _gridLines.Count; i++)
        {
            _gridLines[i].gameObject.SetActive(false);
        }
    }
}
