using UnityEngine;
using UnityEngine.Accessibility;

namespace Unity.Samples.ScreenReader
{
    /// <summary>
    /// This component adds accessibility data to any image.
    /// </summary>
    [AddComponentMenu("Accessibility/Accessible Image")]
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public class AccessibleImage : AccessibleElement
    {
        // An image does not claim its descendants.
        /// <inheritdoc />
        public override bool ownsDescendants => false;

        void Start()
        {
            // Because of ExecuteAlways, this also runs in edit mode, so the role is set when the
            // component first starts.
            role = AccessibilityRole.Image;
        }
    }
}
