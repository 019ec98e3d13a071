/*
 * Shows a given string on a text component, doing nothing when none is assigned.
 */
using TMPro;
using UnityEngine;

public class AgendaBlocDragLabel : MonoBehaviour
{
    [SerializeField] TextMeshProUGUI _text;

    public void SetText(string text)
    {
        if (_text != null)
            _text.text = text;
    }
}
