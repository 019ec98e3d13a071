/*
 * Exposes a UI Toggle to a screen reader with the Toggle role and mirrors its isOn and
 * interactable values as the Selected and Disabled states. Binding subscribes to the toggle's
 * value change, which refreshes those states and the node properties. It also subscribes to the
 * element's selected event, which flips the toggle when the user activates it. If no label
 * resolves, a pagination dot is named by its position among the active toggles under the nearest
 * ancestor whose name contains "Carousel" or "Pagination".
 */
using UnityEngine;
using UnityEngine.Accessibility;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Unity.Samples.ScreenReader
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Accessibility/Accessible Toggle")]
    [ExecuteAlways]
    public sealed class AccessibleToggle : AccessibleElement
    {
        Toggle m_Toggle;

        bool m_Initialised;

        public override Selectable control
        {
            get
            {
                EnsureInit();
                return m_Toggle;
            }
        }

        public override void UpdateValues()
        {
            EnsureInit();
            if (m_Toggle != null)
            {
                SetState(AccessibilityState.Selected, m_Toggle.isOn);
                SetState(AccessibilityState.Disabled, !m_Toggle.IsInteractable());
            }
        }

        public override string ResolveLabel()
        {
            var t = AccessibilityLabels.Resolve(this, true);
            // Add page index for pagination dots
            if (t.Length <= 0)
                return PageDotLabel();
            return t;
        }

        protected override void BindToControl()
        {
            EnsureInit();
            if (m_Toggle != null)
            {
                m_Toggle.onValueChanged.AddListener(OnValueChanged);
                selected += OnSelected;
            }
        }

        /// <summary>
        /// Handlers are removed in reverse order of BindToControl. Nothing is removed if m_Toggle
        /// was never found.
        /// </summary>
        protected override void UnbindFromControl()
        {
            if (m_Toggle != null)
            {
                selected -= OnSelected;
                m_Toggle.onValueChanged.RemoveListener(OnValueChanged);
            }
        }

        void Start()
        {
            EnsureInit();
        }

        void EnsureInit()
        {
            if (m_Initialised || !Application.isPlaying)
                return;
            m_Initialised = true;

            role = AccessibilityRole.Toggle;
            // A Toggle on this same object takes precedence over one in its children.
            m_Toggle = GetComponent<UnityEngine.UI.Toggle>();
            if (m_Toggle == null)
            {
                m_Toggle = GetComponentInChildren<UnityEngine.UI.Toggle>();
            }
        }

        string PageDotLabel()
        {
            Transform pagination = null;
            // The loop walks upward and stops at the first, nearest, matching ancestor.
            for (var p = transform.parent; p != null && pagination == null; p = p.parent)
            {
                if (p.name.Contains("Carousel") || p.name.Contains("Pagination"))
                    pagination = p;
            }
            if (pagination == null)
                return string.Empty;

            // Only active toggles are counted, so hidden dots do not shift the numbering. If
            // m_Toggle is not among them, IndexOf returns -1 and the label is empty.
            var toggles = pagination.GetComponentsInChildren<UnityEngine.UI.Toggle>(false);
            var ordinal = System.Array.IndexOf(toggles, m_Toggle);
            var template = AccessibilityLabels.Localize("Accessibility_Page");
            // For example, the third of five dots becomes ordinal 2, giving %INDEX% 3 and %COUNT%
            // 5.
            if (ordinal >= 0 && template != null)
                return template.Replace("%INDEX%", (ordinal + 1).ToString()).Replace("%COUNT%", toggles.Length.ToString());
            return string.Empty;
        }

        bool OnSelected()
        {
            // Returning false reports that the activation was not handled. Otherwise, flipping
            // isOn fires onValueChanged, which leads to OnValueChanged.
            if (!m_Toggle.IsActive() || !m_Toggle.IsInteractable())
                return false;
            m_Toggle.isOn = !m_Toggle.isOn;
            return true;
        }

        void OnValueChanged(bool value)
        {
            UpdateValues();
            // States are updated first so the node properties pushed here reflect the new isOn
            // value.
            SetNodeProperties();
        }
    }
}
