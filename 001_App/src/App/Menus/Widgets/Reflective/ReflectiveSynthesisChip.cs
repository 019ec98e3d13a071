using TMPro;
using UnityEngine;

namespace App.Menus.Widgets.Reflective
{
    /// <summary>
    /// A single thematic chip used by ReflectiveSynthesisCard to display a topic label.
    /// </summary>
    public class ReflectiveSynthesisChip : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _label;

        /// <summary>
        /// Null text shows as an empty label instead of leaving the previous text.
        /// </summary>
        public void SetText(string text)
        {
            if (_label != null)
                _label.text = text ?? string.Empty;
        }
    }
}
