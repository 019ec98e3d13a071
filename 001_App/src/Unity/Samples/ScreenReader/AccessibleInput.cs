using TMPro;
using UnityEngine;
using UnityEngine.Accessibility;
using UnityEngine.UI;

namespace Unity.Samples.ScreenReader
{
    /// <summary>
    /// This component adds accessibility data to a TMP input field; its text is the value unless
    /// another component sets valueGetter.
    /// </summary>
    [AddComponentMenu("Accessibility/Accessible Input")]
    [DisallowMultipleComponent]
    public sealed class AccessibleInput : AccessibleElement
    {
        TMP_InputField m_Input;

        public override Selectable control
        {
            get
            {
                if (m_Input == null)
                    m_Input = GetComponent<TMP_InputField>();
                return m_Input;
            }
        }

        public override void UpdateValues()
        {
            if (control != null)
                SetState(AccessibilityState.Disabled, !m_Input.IsInteractable());
        }

        void Awake()
        {
            if (valueGetter == null)
                valueGetter = () => control != null ? m_Input.text : null;
        }
    }
}
