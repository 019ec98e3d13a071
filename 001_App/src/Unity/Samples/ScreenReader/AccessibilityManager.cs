using System.Collections.Generic;
using UnityEngine;

namespace Unity.Samples.ScreenReader
{
    /// <summary>
    /// Keeps the list of active elements a screen reader walks, rebuilt at the end of a frame in
    /// which it was asked for, and speaks announcements. AccessibilitySystem creates it at start.
    /// </summary>
    public class AccessibilityManager : MonoBehaviour
    {
        static AccessibilityManager s_Instance;
        static bool s_Dirty = true;

        readonly List<AccessibleElement> m_Elements = new List<AccessibleElement>();

        /// <summary>
        /// Asks for the list to be rebuilt at the end of the frame.
        /// </summary>
        public static void RefreshHierarchy()
        {
            s_Dirty = true;
        }

        /// <summary>
        /// Speaks a message at once; the log stands for the platform's screen reader.
        /// </summary>
        public static void Announce(string message)
        {
            if (!string.IsNullOrEmpty(message))
                Debug.Log("[ScreenReader] " + message);
        }

        void Awake()
        {
            s_Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnDestroy()
        {
            if (s_Instance == this)
                s_Instance = null;
        }

        void LateUpdate()
        {
            if (!s_Dirty)
                return;
            s_Dirty = false;
            // Labels are resolved again from scratch, so texts claimed by elements now gone are
            // free again.
            AccessibilityLabels.borrowed.Clear();
            m_Elements.Clear();
            foreach (AccessibleElement element in FindObjectsByType<AccessibleElement>(FindObjectsSortMode.None))
            {
                if (!element.isActive || !element.isActiveAndEnabled)
                    continue;
                element.UpdateValues();
                element.SetNodeProperties();
                m_Elements.Add(element);
            }
        }
    }
}
