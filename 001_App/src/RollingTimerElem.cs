/*
 * Shows one numbered entry of a rolling timer wheel, with its number in two digits and fixed-width
 * spacing, and exposes scale, vertical offset, alpha and a selected or unselected color skin for
 * the wheel layout to drive.
 */
using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;
using static ExternalTools.Common.UI.UISkinDefinition;

public class RollingTimerElem : MonoBehaviour
{
    [SerializeField]
    SkinnedTMProUGUI _label;

    [SerializeField]
    RectTransform _rectT;

    [SerializeField]
    SkinColorDefinitions skinSelected = SkinColorDefinitions.Sys_MainThemeM;

    [SerializeField]
    SkinColorDefinitions skinNotSelected = SkinColorDefinitions.Sys_SurfaceOnPrimaryM;

    int _num;
    public int num { get { return _num; } }

    /// <summary>
    /// A negative number clears the label, and the mspace tag gives every digit the same width so
    /// the entries line up.
    /// </summary>
    public void SetNum(int num, string format = "00")
    {
        _num = num;
        if (_num >= 0)
            _label.text = $"<mspace=0.7em>" + num.ToString(format) + "</mspace>";
        else
            _label.text = "";
    }

    public void SetSelected(bool selected)
    {
        var skin = selected ? skinSelected : skinNotSelected;
        // The skin is left alone when it is already applied, because the wheel layout calls this
        // for every entry on each scroll event.
        if (_label.skin == skin)
            return;

        _label.skin = skin;
        _label.UpdateSkin();
    }

    public void SetScale(float scale)
    {
        _rectT.localScale = new Vector3(scale, scale, 1f);
    }

    public void SetAlpha(float alpha)
    {
        _label.alpha = alpha;
    }

    public void SetOffsetY(float offsetY)
    {
        // Only the vertical offset is kept, and the horizontal anchored position is always reset
        // to 0.
        _rectT.anchoredPosition = new Vector3(0, offsetY);
    }
}
