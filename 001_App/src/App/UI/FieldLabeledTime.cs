using System;
using App.Managers;
using App.Popups;
using TMPro;
using Unity.Samples.ScreenReader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.UI
{
    public class FieldLabeledTime : Field
    {
        [SerializeField] private Button _openButton;
        [SerializeField] private TMP_InputField _inputField;
        public UnityEvent<float> onTimeChanged;

        private PopupRollingTimer _timer;
        private float _timeInSecond;
        private Transform _rollingParentRoot;
        public Transform rollingParentRoot => _rollingParentRoot;
        /// <summary>
        /// Defaults to 23:59:59, that is 86399 seconds.
        /// </summary>
        private float _maxTimeInSecond = 23 * 3600 + 59 * 60 + 59;
        public float timeInSecond => _timeInSecond;
        private float _minTimeInSecond;
        private bool _showSeconds;
        private bool _showHours = true;
        private AccessibleButton _accessibleOpen;
        private string _pickerTitle;

        /// <summary>
        /// The parent is only stored and exposed; it does not decide where the picker opens.
        /// </summary>
        public void InitTime(float timeInSecond, Transform parent, bool showSeconds = false, bool showHours = true)
        {
            _rollingParentRoot = parent;
            _showSeconds = showSeconds;
            _showHours = showHours;
            SetTime(timeInSecond);
        }

        public void SetTime(float timeInSecond)
        {
            _timeInSecond = timeInSecond;
            UpdateDisplay();
        }

        /// <summary>
        /// Clamps the current time but does not refresh the text, so call SetTime or wait for a
        /// pick to show the clamped value.
        /// </summary>
        public void SetRange(float min, float max)
        {
            _minTimeInSecond = min;
            _maxTimeInSecond = max;
            _timeInSecond = Mathf.Clamp(_timeInSecond, min, max);
        }

        /// <summary>
        /// Requires Awake to have run, since the accessible button is created there.
        /// </summary>
        public void SetAccessibleLabel(string locKey)
        {
            _accessibleOpen.runtimeLabel = AccessibilityLabels.Localize(locKey);
        }

        public void SetPickerTitle(string locKey)
        {
            _pickerTitle = AccessibilityLabels.Localize(locKey);
        }

        public void SetInteractable(bool interactable)
        {
            _inputField.interactable = interactable;
        }

        public void SetColor(Color color)
        {
            _inputField.textComponent.color = color;
        }

        private void UpdateDisplay()
        {
            _inputField.text = CalendarManager.ConvertTimeInSecond(_timeInSecond, _showSeconds);
        }
        
        private void Awake()
        {
            _openButton.onClick.AddListener(OnOpenClicked);
            // Visual display only; selected on the Edit button (an
            // InputField has no selected hook).
            AccessibleElement.Ensure<AccessibleInput>(_inputField).isActive = false;
            _accessibleOpen = AccessibleElement.Ensure<AccessibleButton>(_openButton);
            _accessibleOpen.fallbackLabel = AccessibilityLabels.Localize("Accessibility_Field_Time");
            _accessibleOpen.valueGetter = () => AccessibilityLabels.SpokenDuration(_timeInSecond);
        }

        protected override void OnDestroy()
        {
            // ResetField closes any picker still open, so it cannot call back into a destroyed
            // field.
            _openButton.onClick.RemoveListener(OnOpenClicked);
            ResetField();
            base.OnDestroy();
        }

        public override void ResetField()
        {
            if (_timer != null)
            {
                _timer.ClosePopup();
            }

            _timer = null;
        }

        private void OnOpenClicked()
        {
            // A non-interactable field opens no picker, even though the button itself stays
            // clickable.
            if (!_inputField.interactable)
            {
                return;
            }

            // The range and callbacks go onto the popup after it opens; any value picked is
            // reported through OnTimerChanged.
            _timer = AppManager.instance.popupManager.OpenPopup<PopupRollingTimer>(PopupManager.PopupId.RollingTimer, true);
            _timer.InitTimer(_timeInSecond, true);
            _timer.SetRange(_minTimeInSecond, _maxTimeInSecond);
            _timer.SetOnTimerChanged(OnTimerChanged);
            _timer.ShowSeconds(_showSeconds);
            _timer.ShowHours(_showHours);
            _timer.SetTitle(PickerTitle());
        }

        /// <summary>
        /// With no explicit title, uses the first non-empty visible label outside the input, with a
        /// trailing colon trimmed, so "Start:" gives "Start"; null if none is found.
        /// </summary>
        private string PickerTitle()
        {
            if (!string.IsNullOrEmpty(_pickerTitle))
            {
                return _pickerTitle;
            }
            foreach (var text in GetComponentsInChildren<TMP_Text>(false))
            {
                if (text.transform.IsChildOf(_inputField.transform))
                {
                    continue;
                }

                var trimmed = text.text.Trim().TrimEnd(':').Trim();
                if (trimmed.Length > 0)
                {
                    return trimmed;
                }
            }
            return null;
        }

        private void OnTimerChanged(float seconds)
        {
            _timeInSecond = seconds;
            UpdateDisplay();
            onTimeChanged?.Invoke(seconds);
        }
    }
}
