/*
 * Shows a section title with an optional notice, and on click collapses or expands a content
 * object and turns a chevron to match. Init fills the texts, stores the toggle callback and
 * applies the start state through SetExpanded. A click flips the state and then reports the new
 * value to the callback. SetExpanded called from code changes state and visuals but never calls
 * the callback, so only user clicks notify the owner.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ExternalTools.LangManager;

namespace App.Menus.Widgets
{
    /// <summary>
    /// Collapsible section header for <see cref="MenuWidgetCampusInfos"/>. Clicking the title
    /// toggles the content container under the header and rotates the chevron between the
    /// expanded and collapsed angles.
    /// </summary>
    public class CampusInfoSectionHeader : MonoBehaviour
    {
        [Header("Wiring")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _noticeLabel;
        [SerializeField] private Image           _chevronIcon;
        [SerializeField] private Button          _clickButton;
        [SerializeField] private GameObject      _contentContainer;

        [Header("Chevron rotation")]
        [Tooltip("Z angle of the chevron when expanded (content visible).")]
        [SerializeField] private float _expandedAngle = 0f;
        [Tooltip("Z angle of the chevron when collapsed (content hidden).")]
        [SerializeField] private float _collapsedAngle = -90f;

        /// <summary>
        /// True until Init applies startExpanded, so a header never initialised shows its content.
        /// </summary>
        private bool          _expanded = true;
        private Action<bool>  _onToggle;

        /// <summary>True when this header currently shows its section content.</summary>
        public bool IsExpanded => _expanded;

        public void Init(
            string titleLocKey,
            string noticeLocKey,
            bool startExpanded,
            Action<bool> onToggle)
        {
            // An empty key clears the title instead of passing the empty key to L.Get.
            if (_titleLabel != null)
                _titleLabel.text = string.IsNullOrEmpty(titleLocKey)
                    ? string.Empty
                    : L.Get(titleLocKey);

            // Notice is optional: hidden when no key is given.
            if (_noticeLabel != null)
            {
                bool hasNotice = !string.IsNullOrEmpty(noticeLocKey);
                _noticeLabel.gameObject.SetActive(hasNotice);
                // When the key is empty the label is hidden and its old text is left as is.
                if (hasNotice)
                    _noticeLabel.text = L.Get(noticeLocKey);
            }

            _onToggle = onToggle;
            // Applying through SetExpanded syncs container and chevron with the stored flag; the
            // callback is not fired here.
            SetExpanded(startExpanded);
        }

        /// <summary>
        /// Programmatic expand/collapse.
        /// </summary>
        public void SetExpanded(bool expanded)
        {
            _expanded = expanded;
            if (_contentContainer != null)
                _contentContainer.SetActive(expanded);
            if (_chevronIcon != null)
                _chevronIcon.transform.localEulerAngles = new Vector3(0f, 0f, expanded ? _expandedAngle : _collapsedAngle);
        }

        // ── Lifecycle ──────────────────────────────────────────────────────────────

        private void Awake()
        {
            if (_clickButton != null) _clickButton.onClick.AddListener(OnHeaderClicked);
        }

        private void OnDestroy()
        {
            if (_clickButton != null) _clickButton.onClick.RemoveListener(OnHeaderClicked);
            // Releases the owner's callback with the header.
            _onToggle = null;
        }

        private void OnHeaderClicked()
        {
            // Flips before invoking so the callback receives the new state, e.g. true after
            // reopening.
            SetExpanded(!_expanded);
            _onToggle?.Invoke(_expanded);
        }
    }
}
