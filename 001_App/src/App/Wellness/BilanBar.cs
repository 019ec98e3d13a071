/*
 * Draws one stacked bar of a chart: category values become colored segments stacked in the given
 * key order, and the whole stack is scaled against a shared maximum. SetValues rebuilds the
 * segments from scratch and keeps the values and key order, which RefreshAccessibleLabel later
 * combines with the axis and top labels into a screen-reader label. Clicking the bar's button
 * raises onBarClicked with the date set by SetBucket. The label setters each refresh the
 * accessible label, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.Samples.ScreenReader;

namespace App.Wellness
{
    public class BilanBar : MonoBehaviour
    {
        [SerializeField]
        private RectTransform _stackParent;
        [SerializeField]
        private Image _segmentPrefab;
        [SerializeField]
        private LayoutElement _stackLayoutElement;
        /// <summary>
        /// Stack height for a bar whose total reaches maxValue; totals above it are clamped to this
        /// height.
        /// </summary>
        [SerializeField]
        private float _fullHeight = 120f;
        [SerializeField]
        private TextMeshProUGUI _topLabel;
        [SerializeField]
        private TextMeshProUGUI _xAxisLabel;
        [SerializeField]
        private Button _clickButton;

        /// <summary>
        /// Segments created by SetValues; ClearSegments destroys them before each rebuild.
        /// </summary>
        private readonly List<Image> _spawnedSegments = new List<Image>();

        /// <summary>
        /// Last values and key order, kept so the accessible label can be rebuilt when only a text
        /// label changes.
        /// </summary>
        private Dictionary<string, float> _lastValues;
        private List<string>              _lastKeys;

        /// <summary>
        /// Sent with each click; stays at DateTime's default until SetBucket is called.
        /// </summary>
        private DateTime _bucket;
        public event Action<DateTime> onBarClicked;

        /// <summary>
        /// With values {a: 30, b: 10}, maxValue 80 and _fullHeight 120, total is 40 and fraction
        /// 0.5, so the stack is 60 high, a gets 30/40 × 60 = 45 and b gets 15. Negative values add
        /// 0 to the total, and keys missing from orderedKeys count toward the total but get no
        /// segment.
        /// </summary>
        public void SetValues(
            Dictionary<string, float> values,
            Dictionary<string, Color> palette,
            float maxValue,
            IEnumerable<string> orderedKeys)
        {
            ClearSegments();

            // The top label is hidden on every rebuild, so SetTopLabel must follow SetValues for
            // it to show.
            if (_topLabel != null)
            {
                _topLabel.gameObject.SetActive(false);
            }

            _lastValues = values;
            _lastKeys = orderedKeys != null ? new List<string>(orderedKeys) : new List<string>();

            if (values == null || values.Count == 0)
            {
                if (_stackLayoutElement != null)
                {
                    _stackLayoutElement.preferredHeight = 0f;
                }
                RefreshAccessibleLabel();
                return;
            }

            float total = 0f;
            foreach (KeyValuePair<string, float> kv in values)
            {
                total += Mathf.Max(0f, kv.Value);
            }

            // A maxValue of 0 or less gives fraction 0, which collapses the stack to zero height.
            float fraction = maxValue > 0f ? total / maxValue : 0f;

            if (_stackLayoutElement != null)
            {
                _stackLayoutElement.preferredHeight = Mathf.Clamp01(fraction) * _fullHeight;
            }

            if (_segmentPrefab == null || _stackParent == null) return;

            foreach (string key in _lastKeys)
            {
                if (!values.TryGetValue(key, out float value) || value <= 0f) continue;

                Image seg = Instantiate(_segmentPrefab, _stackParent);
                seg.gameObject.SetActive(true);
                // Keys without a palette entry are drawn gray.
                seg.color = (palette != null && palette.TryGetValue(key, out Color color)) ? color : Color.gray;

                LayoutElement le = seg.GetComponent<LayoutElement>();
                if (le == null)
                {
                    le = seg.gameObject.AddComponent<LayoutElement>();
                }
                // Total is positive here because this value counted toward it, so the division
                // cannot be by zero; the segments together add up to the stack height.
                le.preferredHeight = (value / total) * Mathf.Clamp01(fraction) * _fullHeight;
                le.flexibleHeight = 0f;

                _spawnedSegments.Add(seg);
            }
            RefreshAccessibleLabel();
        }

        /// <summary>
        /// An empty or null text hides the top label, and only a shown top label enters the
        /// accessible label.
        /// </summary>
        public void SetTopLabel(string text)
        {
            if (_topLabel == null) return;
            if (string.IsNullOrEmpty(text))
            {
                _topLabel.gameObject.SetActive(false);
                RefreshAccessibleLabel();
                return;
            }
            _topLabel.text = text;
            _topLabel.gameObject.SetActive(true);
            RefreshAccessibleLabel();
        }

        public void SetXAxisLabel(string text)
        {
            if (_xAxisLabel == null) return;
            _xAxisLabel.text = text ?? string.Empty;
            RefreshAccessibleLabel();
        }

        public void SetBucket(DateTime bucket)
        {
            _bucket = bucket;
        }

        public void SetInteractable(bool enabled)
        {
            if (_clickButton != null)
            {
                _clickButton.interactable = enabled;
            }
        }

        /// <summary>
        /// Awake and OnDestroy pair the listener so clicks stop reaching OnClicked once the bar is
        /// destroyed.
        /// </summary>
        private void Awake()
        {
            if (_clickButton != null)
            {
                _clickButton.onClick.AddListener(OnClicked);
            }
        }

        private void OnDestroy()
        {
            if (_clickButton != null)
            {
                _clickButton.onClick.RemoveListener(OnClicked);
            }
        }

        private void OnClicked()
        {
            onBarClicked?.Invoke(_bucket);
        }

        /// <summary>
        /// With axis text "Mon", a shown top label "3h" and value a = 2.5, the label is "Mon 3h : a
        /// 2.5"; values are formatted to at most one decimal and only positive values are listed.
        /// </summary>
        private void RefreshAccessibleLabel()
        {
            if (_clickButton == null) return;
            var parts = new List<string>();
            if (_lastValues != null && _lastKeys != null)
            {
                foreach (string key in _lastKeys)
                {
                    if (_lastValues.TryGetValue(key, out float value) && value > 0f)
                    {
                        parts.Add(key + " " + value.ToString("0.#", AccessibilityLabels.culture));
                    }
                }
            }
            string xAxis = _xAxisLabel != null ? AccessibilityLabels.TextOf(_xAxisLabel) : string.Empty;
            string top = _topLabel != null && _topLabel.gameObject.activeSelf ? AccessibilityLabels.TextOf(_topLabel) : string.Empty;
            string barLabel = string.IsNullOrEmpty(top) ? xAxis : xAxis + " " + top;
            AccessibleButton accessible = AccessibleElement.Ensure<AccessibleButton>(_clickButton);
            accessible.runtimeLabel = parts.Count > 0
                ? barLabel + " : " + string.Join(", ", parts)
                : barLabel;
        }

        private void ClearSegments()
        {
            // Destroyed Unity objects compare equal to null, so segments already removed elsewhere
            // are skipped.
            foreach (Image seg in _spawnedSegments)
            {
                if (seg != null) Destroy(seg.gameObject);
            }
            _spawnedSegments.Clear();
        }
    }
}
