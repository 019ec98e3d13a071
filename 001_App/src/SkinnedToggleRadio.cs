/*
 * Exposes an Inspector-assigned Toggle and label, together with a settable id string.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SkinnedToggleRadio : MonoBehaviour
{
    [SerializeField] private Toggle _toggle;
    [SerializeField] private TextMeshProUGUI _label;

    // Properties.

    public string id { set; get; }
    public Toggle toggle => _toggle;
    public TextMeshProUGUI label => _label;
}
