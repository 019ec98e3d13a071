using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Apply the proper Dark/Light skin to a TMP.
/// </summary>
public class SkinnedLabelConstrast : MonoBehaviour
{
    [SerializeField] private Image _backgroundImage;
    [SerializeField] private SkinnedTMProUGUI _foregroundLabel;

    [SerializeField][Range(0,1)] private float _contrastOffset = .5f;


    /// <param name="offset">
    /// The threshold at which the behaviour switches: a background darker than this gets a light label, a lighter one a dark label.
    /// </param>
    public void ApplyContrast(float offset)
    {
        // The label's skin is only assigned here and no UpdateSkin is called.
        _foregroundLabel.skin = _backgroundImage.color.IsDark(offset)
            ? UISkinDefinition.SkinColorDefinitions.Common_Light
            : UISkinDefinition.SkinColorDefinitions.Common_Dark;
    }

    /// <inheritdoc cref = "ApplyContrast(float)"/>
    public void ApplyContrast() => ApplyContrast(_contrastOffset);
}
