/*
 * Row in a friend picker holding a user id, a name and a selection toggle that owners read or
 * subscribe to through Toggle.
 */
using App.Managers;
using App.Social;
using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    public class SelectableFriendRow : MonoBehaviour
    {
        [Header("SelectableFriendRow")]
        [SerializeField] private RawImage _avatarImage;
        [SerializeField] private TextMeshProUGUI _nameLabel;
        [SerializeField] private Toggle _toggle;

        private int _userId;

        public int UserId => _userId;
        public bool IsSelected => _toggle != null && _toggle.isOn;
        public Toggle Toggle => _toggle;

        public void SetData(int userId, string name, bool selected = false)
        {
            _userId = userId;
            if (_avatarImage != null) _avatarImage.gameObject.SetActive(false);
            if (_nameLabel != null) _nameLabel.text = name;
            // Assigning isOn fires the toggle's onValueChanged whenever the value actually
            // changes, so owners' listeners run during binding.
            if (_toggle != null) _toggle.isOn = selected;
        }
    }
}
