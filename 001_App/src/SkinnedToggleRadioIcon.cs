/*
 * Exposes an Inspector-assigned Toggle, SkinnedImage and label, together with a settable id
 * string.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExternalTools.Common.UI;

public class SkinnedToggleRadioIcon : MonoBehaviour
{
    [SerializeField] private Toggle _toggle;
    [SerializeField] private SkinnedImage _image;
    [SerializeField] private TextMeshProUGUI _label;

    // Properties.

    public string id { set; get; }
    public Toggle toggle => _toggle;
    public SkinnedImage image => _image;
    public TextMeshProUGUI label => _label;
}
