/*
 * Once play starts, Unity calls Initialize, which creates a GameObject holding an
 * AccessibilityManager component.
 */
using UnityEngine;

namespace Unity.Samples.ScreenReader
{
    static class AccessibilitySystem
    {
        [RuntimeInitializeOnLoadMethod]
        static void Initialize()
        {
            var go = new GameObject("Accessibility Manager");
            go.AddComponent<AccessibilityManager>();
        }
    }
}
