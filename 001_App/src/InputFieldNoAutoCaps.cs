/*
 * Forces a TMP input field to lowercase: each typed character is lowered as it is validated, and
 * any text already present is lowered once in Awake without raising change events.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TMP_InputField))]
public class InputFieldNoAutoCaps : MonoBehaviour
{
    private TMP_InputField _input;

    private void Awake()
    {
        _input = GetComponent<TMP_InputField>();
        _input.onValidateInput += OnValidateInput;

        if (!string.IsNullOrEmpty(_input.text))
            _input.SetTextWithoutNotify(_input.text.ToLowerInvariant());
    }

    private void OnDestroy()
    {
        if (_input != null)
            _input.onValidateInput -= OnValidateInput;
    }

    private char OnValidateInput(string text, int charIndex, char addedChar)
    {
        return char.ToLowerInvariant(addedChar);
    }
}
