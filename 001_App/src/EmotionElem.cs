/*
 * Fills one emotion chip with an icon sprite, a tint and a label, and can resize it afterwards;
 * SetScale only changes the parts that carry the components it needs.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EmotionElem : MonoBehaviour
{
    [SerializeField] private Image _icon;
    [SerializeField] private TextMeshProUGUI _label;

    public void Init(Sprite sprite, Color color, string name)
    {
        _icon.sprite = sprite;
        _icon.color = color;
        _label.text = name;
    }

    /// <summary>
    /// Scale chip: square icon + font scale. Call after Init if needed.
    /// </summary>
    public void SetScale(float iconSize, float labelScale)
    {
        // The square size goes through a LayoutElement on the icon, so if the icon or that
        // component is missing, the size is not applied.
        var iconLayoutElement = _icon != null ? _icon.GetComponent<LayoutElement>() : null;
        if (iconLayoutElement != null)
        {
            iconLayoutElement.minWidth = iconLayoutElement.preferredWidth = iconSize;
            iconLayoutElement.minHeight = iconLayoutElement.preferredHeight = iconSize;
        }

        // Only a SkinnedTMProUGUI label takes the text scale; a plain TextMeshProUGUI keeps its
        // size.
        if (_label is SkinnedTMProUGUI skinnedLabel)
        {
            skinnedLabel.SetSizeScale(labelScale);
        }
        

        var layoutElement = GetComponent<LayoutElement>();
        if (layoutElement != null)
        {
            // -1 clears the chip's own preferred height, so its height follows the resized
            // children.
            layoutElement.preferredHeight = -1f;
        }
    }
    

}
