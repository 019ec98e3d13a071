/*
 * Exposes an Inspector-assigned Toggle, SkinnedImage, label and an extra GameObject named
 * importantGo, together with a settable id string for callers.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExternalTools.Common.UI;

public class SkinnedToggleIcon : MonoBehaviour
{
    [SerializeField] private Toggle _toggle;
    [SerializeField] private SkinnedImage _image;
    [SerializeField] private TextMeshProUGUI _label;
    [SerializeField] private GameObject _importantGo;

    // Properties.

    public string id { set; get; }
    public Toggle toggle => _toggle;
    public SkinnedImage image => _image;
    public TextMeshProUGUI label => _label;
    public GameObject importantGo => _importantGo;
}
