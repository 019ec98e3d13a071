/*
 * Fills one day cell of the month view. Init sorts the day's items with all-day events first and
 * then by start minute. It shows up to maxLines of them as pooled lines and summarises the rest as
 * "+N". The cell keeps its lines between Init calls and only acquires or releases the difference.
 * The button reports the cell's date through the onClick passed to Init. Its screen-reader label
 * is the spoken day followed by every item title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ExternalTools.Common.UI;
using Unity.Samples.ScreenReader;
using App.Managers;

/// <summary>
/// Una celda del mes: fondo skineado, nº del día y los eventos del día como líneas.
/// Se muestran como mucho <c>maxLines</c>; si hay más, aparece "+N".
/// Las líneas se obtienen de un <see cref="PrefabPool{T}"/> y se devuelven a él.
/// </summary>
public class AgendaMonthCell : MonoBehaviour
{
    [SerializeField]
    private Button _button;
    [SerializeField]
    private TextMeshProUGUI _dayLabel;
    [SerializeField]
    private Transform _linesRoot;
    [SerializeField]
    private TextMeshProUGUI _overflowLabel;
    [SerializeField]
    private SkinnedImage _bkg;
    [SerializeField]
    private AgendaMonthEventLine _linePrefab;

    public AgendaMonthEventLine linePrefab { get { return _linePrefab; } }

    private DateTime _date;
    private Action<DateTime> _onClick;

    private PrefabPool<AgendaMonthEventLine> _linePool;
    /// <summary>
    /// The lines currently taken from _linePool, in display order; the list persists across Init
    /// calls so lines can be reused.
    /// </summary>
    private List<AgendaMonthEventLine> _lines = new List<AgendaMonthEventLine>();

    public void Init(DateTime date, List<CalendarItem> items, bool isOutsideMonth, int maxLines,
        PrefabPool<AgendaMonthEventLine> linePool, Action<DateTime> onClick)
    {
        _date = date;
        _onClick = onClick;
        _linePool = linePool;

        if (_dayLabel != null)
        {
            _dayLabel.text = date.Day.ToString();
            Color c = _dayLabel.color;
            // Days that fall outside the displayed month are drawn at 35% opacity.
            c.a = isOutsideMonth ? 0.35f : 1f;
            _dayLabel.color = c;
        }

        // A null list counts as no items. For example, items at 10:00, all-day, and 08:30 end up
        // ordered as all-day, 08:30, 10:00.
        List<CalendarItem> dayItems = items == null ? new List<CalendarItem>() :
            items.OrderByDescending(i => i.allDayWithOverride).ThenBy(i => i.startMinuteWithOverride).ToList();
        // The count is clamped to 0..Count, so a negative maxLines shows no lines. With 5 items
        // and maxLines 3, shown is 3 and overflow is 2, which displays as "+2".
        int shown = Math.Max(0, Math.Min(maxLines, dayItems.Count));
        int overflow = dayItems.Count - shown;

        // Without a pool or a root, no lines are touched, but the overflow label and the button
        // are still updated.
        if (_linePool != null && _linesRoot != null)
        {
            while (_lines.Count < shown)
            {
                _lines.Add(_linePool.Acquire(_linesRoot));
            }
            while (_lines.Count > shown)
            {
                // Surplus lines left over from a busier day are released from the end, so the
                // remaining lines keep their positions.
                _linePool.Release(_lines[_lines.Count - 1]);
                _lines.RemoveAt(_lines.Count - 1);
            }
            for (int i = 0; i < shown; i++)
            {
                _lines[i].SetInfo(dayItems[i]);
            }
        }

        if (_overflowLabel != null)
        {
            bool hasOverflow = overflow > 0;
            _overflowLabel.gameObject.SetActive(hasOverflow);
            if (hasOverflow)
            {
                _overflowLabel.text = $"+{overflow}";
            }
        }

        if (_button != null)
        {
            // Init may run many times on one cell; clearing listeners first stops OnClicked from
            // being added again on each call.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(OnClicked);

            string label = AccessibilityLabels.SpokenDay(date);
            if (dayItems.Count > 0)
            {
                // The spoken label includes titles that are hidden behind the "+N" count.
                label += ", " + string.Join(", ", dayItems.Select(i => i.titleWithOverride));
            }
            AccessibleElement.Ensure<AccessibleButton>(_button).runtimeLabel = label;
        }
    }

    /// <summary>
    /// Shows the weekday before the day number.
    /// </summary>
    public void SetWeekdayPrefix(string weekday)
    {
        if (_dayLabel != null)
        {
            // This uses the date stored by Init, so call it after Init; a later Init resets the
            // label to the bare day number.
            _dayLabel.text = $"{weekday} {_date.Day}";
        }
    }

    /// <summary>
    /// Switches the background skin between highlighted and normal.
    /// </summary>
    public void SetHighlighted(bool highlighted)
    {
        if (_bkg == null)
        {
            return;
        }
        _bkg.skin = highlighted ? UISkinDefinition.SkinColorDefinitions.Secondary : UISkinDefinition.SkinColorDefinitions.None;
    }

    private void OnClicked()
    {
        _onClick?.Invoke(_date);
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
