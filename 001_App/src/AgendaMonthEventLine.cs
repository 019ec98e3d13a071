using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ExternalTools.Common.UI;
using Unity.Samples.ScreenReader;

/// <summary>
/// Una línea de evento dentro de la celda del Mes: la barra de color del
/// calendario del evento con su título escalado para caber en la altura de la línea.
/// </summary>
public class AgendaMonthEventLine : MonoBehaviour
{
    [SerializeField]
    private Image _bkg;
    [SerializeField]
    private TextMeshProUGUI _label;

    private const float MAX_FONT_SIZE = 30f;
    private const float MIN_FONT_SIZE = 8f;
    private const float FONT_TO_BAR_RATIO = 0.62f;

    public void SetInfo(CalendarItem item)
    {
        if (item == null)
        {
            return;
        }

        if (item.annotation == null)
        {
            item.CreateAnnotation();
        }

        if (_bkg != null)
        {
            _bkg.color = item.annotation.color;
        }
        if (_label != null)
        {
            _label.text = item.titleWithOverride;
        }
        // The ink follows the bar colour that was just set, so this must run after the colour
        // assignment.
        ApplyLabelInk();

        FitLabel();
    }

    /// <summary>
    /// Runs again on resize because the font size depends on the line's height.
    /// </summary>
    private void OnRectTransformDimensionsChange()
    {
        FitLabel();
    }

    // Sets the label ink from the bar background: black for light bars, white for dark ones.
    private void ApplyLabelInk()
    {
        if (_bkg == null || !(_label is SkinnedTMProUGUI skinned))
        {
            return;
        }
        skinned.skin = _bkg.color.IsDark(0.4f)
            ? UISkinDefinition.SkinColorDefinitions.White
            : UISkinDefinition.SkinColorDefinitions.Black;
        skinned.UpdateSkin();
    }

    private void FitLabel()
    {
        if (_label == null)
        {
            return;
        }
        // A zero-height rect, as seen before layout runs, is skipped; the resize callback applies
        // the size later.
        float height = ((RectTransform)transform).rect.height;
        if (height <= 0f)
        {
            return;
        }
        // Example: a 20 px bar gives 12.4 pt. Bars above about 48 px stay at 30 and bars below
        // about 13 px stay at 8.
        float size = Mathf.Clamp(height * FONT_TO_BAR_RATIO, MIN_FONT_SIZE, MAX_FONT_SIZE);
        // Returning early when the size is unchanged avoids redoing style and TMP setup on every
        // resize.
        if (Mathf.Approximately(_label.fontSize, size))
        {
            return;
        }

        // Clear the text style so this script stays the only font size source.
        if (_label is SkinnedTMProUGUI skinned)
        {
            skinned.uiTextStyle = UITextStyleDefinition.TextStyleDefinitions.None;
        }

        _label.enableAutoSizing = false;
        _label.fontSize = size;
        _label.textWrappingMode = TextWrappingModes.NoWrap;
        _label.overflowMode = TextOverflowModes.Ellipsis;
    }
}
