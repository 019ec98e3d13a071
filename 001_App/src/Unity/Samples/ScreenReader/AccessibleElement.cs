using System;
using UnityEngine;
using UnityEngine.Accessibility;
using UnityEngine.UI;

namespace Unity.Samples.ScreenReader
{
    /// <summary>
    /// Screen-reader data of a UI element: role, state, spoken label, value and hint, and the
    /// actions a screen reader runs on it (selected, incremented, decremented). Subclasses bind to
    /// the control they describe while enabled; AccessibilityManager lists the active elements.
    /// </summary>
    [AddComponentMenu("Accessibility/Accessible Element")]
    public class AccessibleElement : MonoBehaviour
    {
        /// <summary>
        /// Fixed label from the inspector, read only when nothing better is found.
        /// </summary>
        public string label;

        /// <summary>
        /// Localization key of the label; it wins over any other label.
        /// </summary>
        public string labelKey;

        public string hint;

        public AccessibilityRole role;

        /// <summary>
        /// False hides the element from the screen reader while the component stays enabled.
        /// </summary>
        public bool isActive = true;

        /// <summary>
        /// Label set at run time by another component.
        /// </summary>
        [NonSerialized] public string runtimeLabel;

        /// <summary>
        /// Read when no label is found at all.
        /// </summary>
        [NonSerialized] public string fallbackLabel;

        /// <summary>
        /// Said after a label found from an icon, e.g. the row the icon acts on.
        /// </summary>
        [NonSerialized] public string rowContext;

        /// <summary>
        /// Gives the spoken value each time it is read.
        /// </summary>
        [NonSerialized] public Func<string> valueGetter;

        /// <summary>
        /// Activation; a handler returns true when it did something.
        /// </summary>
        public event Func<bool> selected;
        public event Action incremented;
        public event Action decremented;

        AccessibilityState m_State;

        public string value => valueGetter?.Invoke();

        public AccessibilityState state => m_State;

        /// <summary>
        /// The label as last given to the screen reader by SetNodeProperties.
        /// </summary>
        public string spokenLabel { get; private set; }

        /// <summary>
        /// The control this element speaks for, if any.
        /// </summary>
        public virtual Selectable control => null;

        /// <summary>
        /// Texts and icons under the element belong to it, unless a nearer element owns them.
        /// </summary>
        public virtual bool ownsDescendants => true;

        /// <summary>
        /// Refreshes the state from the control.
        /// </summary>
        public virtual void UpdateValues()
        {
        }

        public virtual string ResolveLabel()
        {
            return AccessibilityLabels.Resolve(this);
        }

        protected virtual void BindToControl()
        {
        }

        protected virtual void UnbindFromControl()
        {
        }

        public void SetState(AccessibilityState flag, bool on)
        {
            m_State = on ? m_State | flag : m_State & ~flag;
        }

        /// <summary>
        /// Resolves the label again, e.g. after its key changed.
        /// </summary>
        public void SetNodeProperties()
        {
            spokenLabel = ResolveLabel();
        }

        protected virtual void OnEnable()
        {
            BindToControl();
            AccessibilityManager.RefreshHierarchy();
        }

        protected virtual void OnDisable()
        {
            UnbindFromControl();
            AccessibilityManager.RefreshHierarchy();
        }

        /// <summary>
        /// The T on the component's object, added when there is none.
        /// </summary>
        public static T Ensure<T>(Component component) where T : AccessibleElement
        {
            return component.TryGetComponent(out T element) ? element : component.gameObject.AddComponent<T>();
        }
    }

    public static class AccessibleElementExtensions
    {
        /// <inheritdoc cref="AccessibleElement.Ensure{T}(Component)"/>
        public static T Ensure<T>(this Component component) where T : AccessibleElement
        {
            return AccessibleElement.Ensure<T>(component);
        }
    }
}
