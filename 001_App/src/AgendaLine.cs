/*
 * Shows one agenda label with an optional separator; setting the label also deactivates its
 * accessible text, so screen readers skip it.
 */
using UnityEngine;
using TMPro;
using Unity.Samples.ScreenReader;

public class AgendaLine : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _label;
    [SerializeField]
    private GameObject _separator;

    public void SetLabel(string label)
    {
        _label.text = label;
        AccessibleElement.Ensure<AccessibleText>(_label).isActive = false;
    }

    public void ShowSeparator(bool show)
    {
        _separator.SetActive(show);
    }

}
