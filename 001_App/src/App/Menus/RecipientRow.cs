/*
 * Row in a recipient picker pairing a string id with a name and a selection toggle.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    public class RecipientRow : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _nameLabel;
        [SerializeField] private Toggle _toggle;

        public string Id { get; private set; }
        public bool IsSelected => _toggle != null && _toggle.isOn;

        public void SetData(string id, string name, bool selected)
        {
            Id = id;
            if (_nameLabel != null) _nameLabel.text = name;
            // Sets the toggle without firing its change listeners while binding.
            if (_toggle != null) _toggle.SetIsOnWithoutNotify(selected);
        }
    }
}
