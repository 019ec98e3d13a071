using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExternalTools.Common.UI;

/// <summary>
/// Celda del día en la mini-vista <see cref="AgendaYearMonthMini"/>: el número del día con
/// un punto debajo si tiene eventos. El día de hoy lleva fondo de color.
/// </summary>
public class AgendaYearCell : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _dayLabel;
    [SerializeField]
    private SkinnedImage _bkg;
    [SerializeField]
    private GameObject _dot;

    // Keeps the dot round when it is small.
    private const float DOT_ROUND_PPU = 270f;

    // Set once the font size has been applied for the first time.
    private bool _fontApplied;
    private RectTransform _dotRT;
    private Image _dotImage;
    private float _dotSize;
    private float _dotOffsetY;

    /// <summary>
    /// The first call always applies, even when the label's current size already equals px, so the
    /// style reset and TMP settings always run once.
    /// </summary>
    public void SetDayFontSize(float px)
    {
        if (_dayLabel == null || (_fontApplied && Mathf.Approximately(_dayLabel.fontSize, px)))
        {
            return;
        }
        _fontApplied = true;
        // Clear the text style so the grid's size becomes the only font size source.
        if (_dayLabel is SkinnedTMProUGUI skinned)
        {
            skinned.uiTextStyle = UITextStyleDefinition.TextStyleDefinitions.None;
        }
        _dayLabel.enableAutoSizing = false;
        _dayLabel.fontSize = px;
        _dayLabel.textWrappingMode = TextWrappingModes.NoWrap;
        // Day numbers overflow instead of showing an ellipsis.
        _dayLabel.overflowMode = TextOverflowModes.Overflow;
    }

    public void SetDotSize(float px, float offsetY)
    {
        if (_dot == null)
        {
            return;
        }
        if (_dotRT == null)
        {
            _dotRT = _dot.transform as RectTransform;
        }
        // Repeated calls with the same size and offset do nothing.
        if (_dotRT == null || (Mathf.Approximately(_dotSize, px) && Mathf.Approximately(_dotOffsetY, offsetY)))
        {
            return;
        }
        _dotSize = px;
        _dotOffsetY = offsetY;
        _dotRT.sizeDelta = new Vector2(px, px);
        _dotRT.anchoredPosition = new Vector2(_dotRT.anchoredPosition.x, offsetY);
        if (_dotImage == null)
        {
            _dotImage = _dot.GetComponent<Image>();
        }
        if (_dotImage != null && px > 0f)
        {
            // The multiplier scales inversely with size: a 10 px dot gets 27 and a 27 px dot gets
            // 10.
            _dotImage.pixelsPerUnitMultiplier = DOT_ROUND_PPU / px;
        }
    }

    public void Init(DateTime date, bool isOutsideMonth, bool hasEvents)
    {
        if (_dayLabel != null)
        {
            _dayLabel.text = date.Day.ToString();
            Color c = _dayLabel.color;
            c.a = isOutsideMonth ? 0.25f : 1f;
            _dayLabel.color = c;
        }
        if (_dot != null)
        {
            // Days outside the month never show a dot, even when they have events.
            _dot.SetActive(hasEvents && !isOutsideMonth);
        }
        if (_bkg != null)
        {
            // Today is only highlighted inside its own month, so it is not marked twice in
            // neighbouring minis.
            bool isToday = !isOutsideMonth && date.Date == DateTime.Today;
            _bkg.skin = isToday ? UISkinDefinition.SkinColorDefinitions.Secondary : UISkinDefinition.SkinColorDefinitions.None;
        }
    }
}
