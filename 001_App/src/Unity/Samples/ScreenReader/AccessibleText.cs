/*
 * Makes a UI text object readable by a screen reader. In play mode only, it sets the role once,
 * choosing Header if the object name contains "Title" or "Header" and StaticText otherwise, and
 * finds a TextMeshPro or legacy Text child. The spoken label comes from the localized key, then
 * the runtime label, then the visible text, and then has the readWith element's label appended.
 */
using UnityEngine;
using UnityEngine.Accessibility;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Unity.Samples.ScreenReader
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Accessibility/Accessible Text")]
    [ExecuteAlways]
    public sealed class AccessibleText : AccessibleElement
    {
        /// <summary>
        /// Another text element whose resolved label is appended to this one. It is not serialized,
        /// so it has to be assigned from code.
        /// </summary>
        [System.NonSerialized]
        public AccessibleText readWith;

        Graphic m_Text;

        bool m_Initialised;

        public override bool ownsDescendants => false;

        public Graphic text
        {
            get
            {
                EnsureInit();
                return m_Text;
            }
        }

        public bool isHeader
        {
            get
            {
                EnsureInit();
                return role == AccessibilityRole.Header;
            }
        }

        public override void UpdateValues()
        {
            EnsureInit();
        }

        public override string ResolveLabel()
        {
            var t = AccessibilityLabels.Localize(labelKey);
            if (string.IsNullOrEmpty(t))
                t = runtimeLabel;
            if (string.IsNullOrEmpty(t))
                t = m_Text != null && AccessibilityLabels.IsVisible(m_Text) ? AccessibilityLabels.TextOf(m_Text) : string.Empty;
            if (readWith == null)
                return t;

            var applied = readWith.ResolveLabel();
            // When either part is empty, the two are simply joined. "Name:" with "Bob" gives
            // "Name: Bob", while "Name" with "Bob" gives "Name, Bob".
            if (t.Length == 0 || applied.Length == 0)
                return t + applied;
            if (!t.EndsWith(":"))
                return t + ", " + applied;

            return t + " " + applied;
        }

        void Start()
        {
            EnsureInit();
        }

        void EnsureInit()
        {
            // The check returns early in edit mode, even though the class runs there through
            // ExecuteAlways, so role and m_Text stay unset outside play. The flag makes the lookup
            // run only once.
            if (m_Initialised || !Application.isPlaying)
                return;
            m_Initialised = true;

            role = name.Contains("Title") || name.Contains("Header") ? AccessibilityRole.Header : AccessibilityRole.StaticText;
            // A TextMeshPro text is preferred; the legacy Text is searched only when none is
            // found.
            m_Text = GetComponentInChildren<TMPro.TMP_Text>();
            if (m_Text == null)
            {
                m_Text = GetComponentInChildren<Text>();
            }
        }
    }
}
