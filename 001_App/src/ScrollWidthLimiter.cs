/*
 * Sets the target's width to the content's preferred width plus padding, limited to the range from
 * minWidth to maxWidth.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScrollWidthLimiter : MonoBehaviour
{
    [SerializeField] private RectTransform content;
    [SerializeField] private RectTransform target;

    [SerializeField] private float minWidth;
    [SerializeField] private float maxWidth = 500f;
    [SerializeField] private float extraPadding;

    public void RefreshWidth()
    {
        // Forcing the canvas and layout updates first makes the preferred width match the current
        // content. For example, 620 plus 20 padding is clamped to 500.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        float width = Mathf.Clamp(LayoutUtility.GetPreferredWidth(content) + extraPadding, minWidth, maxWidth);
        target.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
    }
}
