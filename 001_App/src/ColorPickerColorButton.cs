/*
 * Swatch button that shows a color and an optional caption and hands its color data back through a
 * callback on click. The click listener is wired in Awake, apart from Init, so Init may run before
 * or after it.
 */
using System;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ColorPickerColorButton : MonoBehaviour
{
    [SerializeField] private Button _button;
    [SerializeField] private Image _image;
    [SerializeField] private TextMeshProUGUI _label;

    private Action<PopupColorPicker.ColorData> _onClicked;
    private PopupColorPicker.ColorData _colorData;

    public void Init(PopupColorPicker.ColorData colorData, Action<PopupColorPicker.ColorData> onClicked, string label = null)
    {
        _colorData = colorData;
        _onClicked = onClicked;
        _image.color = colorData.color;
        if (_label != null)
        {
            // A null or empty label hides the caption object rather than showing empty text.
            bool hasLabel = !string.IsNullOrEmpty(label);
            _label.gameObject.SetActive(hasLabel);
            if (hasLabel) _label.text = label;
        }
    }
    
    private void OnClicked()
    {
        _onClicked?.Invoke(_colorData);
    }

    private void Awake()
    {
        _button.onClick.AddListener(OnClicked);
    }

    private void OnDestroy()
    {
        _button.onClick.RemoveListener(OnClicked);
        _colorData = null;
        _onClicked = null;
    }
}
