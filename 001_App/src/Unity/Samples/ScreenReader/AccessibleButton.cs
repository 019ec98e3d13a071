using UnityEngine;
using UnityEngine.Accessibility;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using App.UI;

namespace Unity.Samples.ScreenReader
{
    /// <summary>
    /// This component adds accessibility data to a UI button.
    /// </summary>
    [AddComponentMenu("Accessibility/Accessible Button")]
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class AccessibleButton : AccessibleElement
    {
        Button m_Button;
        bool m_Initialised;

        /// <inheritdoc />
        public override Selectable control
        {
            get
            {
                EnsureInit();
                return m_Button;
            }
        }

        /// <inheritdoc />
        public override void UpdateValues()
        {
            EnsureInit();
            if (m_Button != null)
                SetState(AccessibilityState.Disabled, !m_Button.IsInteractable());
        }

        /// <inheritdoc />
        protected override void BindToControl()
        {
            EnsureInit();
            // Buttons with their own pointer handler are left unbound, so selection never invokes
            // their onClick from here.
            if (m_Button != null && !HasOwnPointerHandler())
                selected += OnSelected;
        }

        /// <inheritdoc />
        protected override void UnbindFromControl()
        {
            // Removing a handler that was never added leaves the event unchanged, so no extra
            // check is needed.
            if (m_Button != null)
                selected -= OnSelected;
        }

        void Start()
        {
            EnsureInit();
        }

        void EnsureInit()
        {
            // Skipped outside play mode, so with ExecuteAlways the editor never assigns the role
            // or caches a button.
            if (m_Initialised || !Application.isPlaying)
                return;

            // Set before the lookup, so a failed lookup is not retried and m_Button stays null;
            // callers check for that.
            m_Initialised = true;
            role = AccessibilityRole.Button;

            m_Button = GetComponent<Button>();
            if (m_Button == null)
                m_Button = CoveringChildButton();
        }

        // A sibling MonoBehaviour that handles pointer events itself; such buttons are not activated from here.
        bool HasOwnPointerHandler()
        {
            foreach (var mb in m_Button.GetComponents<MonoBehaviour>())
            {
                // These are expected on any button, so they do not count as its own pointer
                // handling.
                if (mb is Selectable || mb is AccessibleElement || mb is ButtonClickSound)
                    continue;
                if (mb is IPointerDownHandler || mb is IPointerUpHandler || mb is IPointerClickHandler)
                    return true;
            }
            return false;
        }

        // Falls back to a child button that covers most of this element, so activation reaches its onClick.
        Button CoveringChildButton()
        {
            var child = GetComponentInChildren<Button>();
            if (child == null || !(transform is RectTransform parentRt) || !(child.transform is RectTransform childRt))
                return null;
            float parentArea = parentRt.rect.width * parentRt.rect.height;
            // A 100×50 parent has area 5000, so the child needs at least 4000. Zero-size parents
            // are rejected.
            if (parentArea <= 0f || childRt.rect.width * childRt.rect.height < parentArea * 0.8f)
                return null; // the child's hit area is too small to stand in for this element's
            return child;
        }

        bool OnSelected()
        {
            // Hidden or non-interactable buttons are not pressed, and false reports that nothing
            // happened.
            if (m_Button.IsActive() && m_Button.IsInteractable())
            {
                m_Button.onClick.Invoke();
                return true;
            }
            return false;
        }
    }
}
