/*
 * Exposes an Inspector-assigned Toggle and SkinnedImage, without a label, together with a settable
 * id string.
 */
using UnityEngine;
using UnityEngine.UI;
using ExternalTools.Common.UI;

public class SkinnedToggleRaw : MonoBehaviour
{
    [SerializeField] private Toggle _toggle;
    [SerializeField] private SkinnedImage _image;

    // Properties.

    public string id { set; get; }
    public Toggle toggle => _toggle;
    public SkinnedImage image => _image;
}
