/*
 * Drives a two-state switch: a click flips the state, the background skin follows it, and the knob
 * moves to the on or off marker, either instantly or with a 0.2 s DOTween animation.
 */
using System;
using DG.Tweening;
using ExternalTools.Common.UI;
using UnityEngine;
using UnityEngine.UI;

public class ToggleButton : MonoBehaviour
{
    [SerializeField] private Button _btn;
    [SerializeField] private SkinnedImage _bkg;
    [SerializeField] private RectTransform _knob;
    [SerializeField] private RectTransform _offPos;
    [SerializeField] private RectTransform _onPos;
    [SerializeField] private UISkinDefinition.SkinColorDefinitions _skinToggleOn = UISkinDefinition.SkinColorDefinitions.Accent;
    [SerializeField] private UISkinDefinition.SkinColorDefinitions _skinToggleOff = UISkinDefinition.SkinColorDefinitions.MessageBubbleSomeoneElseButton;

    private bool _toggleOn = false;
    private Action<ToggleButton, bool> _onToggleChanged = null;

    /// <summary>
    /// The skin changes only on a real state change, but the knob move and the callback happen on
    /// every call, even when the value is the same.
    /// </summary>
    public void SetToggleOn(bool toggleOn, bool animate = true)
    {
        if (_toggleOn != toggleOn)
        {
            _toggleOn = toggleOn;
            _bkg.skin = (toggleOn == true) ? _skinToggleOn : _skinToggleOff;
        }

        if (animate)
        {
            _knob.DOAnchorPos((toggleOn == true) ? _onPos.anchoredPosition : _offPos.anchoredPosition, 0.2f).SetEase(Ease.InOutCirc);
        }
        else
        {
            _knob.anchoredPosition = (toggleOn == true) ? _onPos.anchoredPosition : _offPos.anchoredPosition;
        }

        _onToggleChanged?.Invoke(this, toggleOn);
    }

    public void InitToggle(bool toggleOn, Action<ToggleButton, bool> onToggleChanged)
    {
        // Starting from the opposite state makes SetToggleOn see a change and apply the matching
        // skin; the callback is stored only afterwards, so initialisation notifies no one.
        _toggleOn = !toggleOn;
        SetToggleOn(toggleOn, false);
        _onToggleChanged = onToggleChanged;
    }

    private void Awake()
    {
        // Paired with the removal in OnDestroy.
        _btn.onClick.AddListener(OnBtnClicked);
    }

    private void OnDestroy()
    {
        _btn.onClick.RemoveListener(OnBtnClicked);
    }

    private void OnBtnClicked()
    {
        if (_btn != null)
        {
            SetToggleOn(!_toggleOn);
        }
    }
}
