/*
 * Holds an Inspector-assigned label and SkinnedInputField; SetLabel writes the label text, and
 * SetInputText passes text to the field's SetTextWithoutNotify.
 */
using TMPro;
using UnityEngine;

public class SkinnedInputFieldLabel : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _label;
    [SerializeField] private SkinnedInputField _inputField;

    // Properties.

    public TextMeshProUGUI label => _label;
    public SkinnedInputField inputField => _inputField;

    // Public methods.

    public void SetLabel(string label)
    {
        _label.text = label;
    }
    
    public void SetInputText(string inputText)
    {
        _inputField.SetTextWithoutNotify(inputText);
    }
}
