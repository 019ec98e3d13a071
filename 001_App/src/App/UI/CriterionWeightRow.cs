/*
 * Shows one settings row for a criterion: an enable toggle, a whole-number 0–100 priority slider,
 * and labels for that priority and for the criterion's current value. SetData fills every control
 * without raising change events. After that, a user edit to the slider or the toggle refreshes the
 * row's visuals and calls the callback given to SetData, naming which control moved. Callers read
 * the result back through Key, IsEnabled and Priority. A disabled row dims and locks its body
 * group.
 */
namespace App.UI
{
    using App.Garden;
    using ExternalTools.LangManager;
    using System;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class CriterionWeightRow : MonoBehaviour
    {
        [Header("CriterionWeightRow")]
        [SerializeField] private Toggle _enabledToggle;
        [SerializeField] private TextMeshProUGUI _toggleLabel;
        [SerializeField] private Slider _slider;
        [SerializeField] private TextMeshProUGUI _sliderLabel;
        [SerializeField] private TextMeshProUGUI _currentValueLabel;
        [SerializeField] private CanvasGroup _bodyGroup;

        private Criterion _criterion;
        /// <summary>
        /// Null until SetData runs; edits made before that update the visuals but reach no
        /// callback.
        /// </summary>
        private System.Action<CriterionWeightRow, ChangeKind> _onStateChanged;


        //================================================================================
        // CriterionWeightRow
        //================================================================================
        public string Key => _criterion == null ? null : _criterion.Key;

        /// <summary>
        /// Reads false when no toggle is bound, so such a row always counts as disabled.
        /// </summary>
        public bool IsEnabled => _enabledToggle != null && _enabledToggle.isOn;

        /// <summary>
        /// Rounds the slider value, e.g. 42.6 gives 43; an unbound slider gives 0.
        /// </summary>
        public int Priority => _slider == null ? 0 : Mathf.RoundToInt(_slider.value);

        // Simple per-row refresh of the wording — used by callers that
        // need to re-translate after a language change.
        public void SetDisplayName(string name)
        {
            if (_toggleLabel != null) _toggleLabel.text = name;
        }

        // Sets the slider to a percentage (clamped to 0–100) without
        // notifying listeners.
        public void SetPercent(int value)
        {
            if (_slider == null) return;
            // For example, 150 becomes 100 and -5 becomes 0.
            int clamped = Mathf.Clamp(value, 0, 100);
            _slider.SetValueWithoutNotify(clamped);
            UpdateSliderLabel(clamped);
        }

        public void SetCurrentValue(float currentValue)
        {
            UpdateCurrentValueLabel(currentValue);
        }

        // Wires a freshly built row to its criterion and binds the listeners.
        //
        // `initiallyEnabled` decides whether the row opens in the
        // toggled-on (body visible, slider interactable) or toggled-off
        // (body greyed out, slider frozen) state. `initialPriority` is
        // the value the slider snaps to.
        public void SetData(
            Criterion criterion,
            string overrideDescription,
            bool initiallyEnabled,
            int initialPriority,
            float currentValue,
            System.Action<CriterionWeightRow, ChangeKind> onStateChanged)
        {
            _criterion = criterion;
            _onStateChanged = onStateChanged;

            // Per-criterion translation override wins over the raw
            // `description` column. Empty / null override → fallback to
            // the criterion's own description.
            string displayName = !string.IsNullOrEmpty(overrideDescription)
                ? overrideDescription
                : criterion.Description;
            if (_toggleLabel != null) _toggleLabel.text = displayName;

            if (_slider != null)
            {
                // The range is set before the value, so a different range left in the prefab
                // cannot clamp the initial priority.
                _slider.minValue = 0f;
                _slider.maxValue = 100f;
                _slider.wholeNumbers = true;
                _slider.SetValueWithoutNotify(Mathf.Clamp(initialPriority, 0, 100));
            }

            // Set without notify so setup does not invoke the callback; the visuals are applied
            // explicitly on the next line.
            if (_enabledToggle != null) _enabledToggle.SetIsOnWithoutNotify(initiallyEnabled);
            ApplyEnabledVisual(initiallyEnabled);

            // Priority reads the slider back, so the label shows the clamped, rounded value.
            UpdateSliderLabel(Priority);
            UpdateCurrentValueLabel(currentValue);
        }


        //================================================================================
        // MONOBEHAVIOR
        //================================================================================
        private void Awake()
        {
            // If the inspector didn't wire the slider, try to find one on
            // ourselves or in our children.
            if (_slider == null)
                _slider = GetComponentInChildren<Slider>(true);

            // The fallback search also matches a Slider on this object itself and inactive
            // children.
            if (_slider != null)
                _slider.onValueChanged.AddListener(OnSliderChanged);
            if (_enabledToggle != null)
                _enabledToggle.onValueChanged.AddListener(OnToggleChanged);
        }

        private void OnDestroy()
        {
            if (_slider != null) _slider.onValueChanged.RemoveListener(OnSliderChanged);
            if (_enabledToggle != null) _enabledToggle.onValueChanged.RemoveListener(OnToggleChanged);
        }

        private void OnSliderChanged(float _)
        {
            // The parameter is the raw slider value, rounded here for the label.
            UpdateSliderLabel(Mathf.RoundToInt(_));
            _onStateChanged?.Invoke(this, ChangeKind.Slider);
        }

        private void OnToggleChanged(bool isOn)
        {
            ApplyEnabledVisual(isOn);
            _onStateChanged?.Invoke(this, ChangeKind.Toggle);
        }

        private void ApplyEnabledVisual(bool isOn)
        {
            if (_bodyGroup == null) return;
            // A disabled body is drawn at 40% opacity and blocks no raycasts, so its slider cannot
            // be dragged.
            _bodyGroup.alpha = isOn ? 1f : 0.4f;
            _bodyGroup.interactable = isOn;
            _bodyGroup.blocksRaycasts = isOn;
        }

        private void UpdateSliderLabel(int value)
        {
            if (_sliderLabel == null) return;
            string fmt = L.Get("MenuGardenSettings_CriterionPercentage");
            // An empty result, or one wrapped in [[ ]], is not used as a format string; 42 then
            // shows as "42 %".
            if (string.IsNullOrEmpty(fmt) || (fmt.StartsWith("[[") && fmt.EndsWith("]]")))
                _sliderLabel.text = value + " %";
            else
                _sliderLabel.text = string.Format(fmt, value);
        }

        private void UpdateCurrentValueLabel(float currentValue)
        {
            if (_currentValueLabel == null) return;
            // NaN shows the pending text instead of a number.
            if (float.IsNaN(currentValue))
            {
                _currentValueLabel.text = L.Get("MenuGardenSettings_CriterionValuePending");
                return;
            }
            // Treats the value as a 0–1 fraction, e.g. 0.456 gives 46 and 1.3 is clamped to give
            // 100.
            int pct = Mathf.RoundToInt(Mathf.Clamp01(currentValue) * 100f);
            string fmt = L.Get("MenuGardenSettings_CriterionCurrentValue");
            if (string.IsNullOrEmpty(fmt) || (fmt.StartsWith("[[") && fmt.EndsWith("]]")))
                _currentValueLabel.text = pct + " %";
            else
                _currentValueLabel.text = string.Format(fmt, pct);
        }

        /// <summary>
        /// Tells the callback whether the slider or the toggle triggered it.
        /// </summary>
        public enum ChangeKind { Slider, Toggle }
    }
}
