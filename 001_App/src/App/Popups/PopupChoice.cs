/*
 * Single-choice popup that turns a list of strings into radio toggles, pre-selects the numChoice
 * index, and reports the chosen index and text to a callback before closing. With validOnChoice,
 * turning a toggle on confirms at once and the valid button is hidden. Otherwise the valid button
 * confirms the current index. _ready keeps toggle events raised while Init is building the list
 * from changing the choice.
 */
using System.Collections.Generic;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupChoice : Popup
    {
        public const string EMOTION_NONE = "None";

        [Header("PopupChoice")]
        [SerializeField] private Button _validButton;
        [SerializeField] private SkinnedToggleRadio _togglePrefab;
        [SerializeField] private ToggleGroup _toggleGroup;
        [SerializeField] private Transform _toggleParentTr;
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _bodyLabel;

        private System.Action<int, string> _onValidChoice;
        private List<SkinnedToggleRadio> _toggleRadioIcons;
        private bool _validOnChoice = true;
        private int _numChoice;
        private List<string> _choices;
        private bool _ready;

        public void Init(string title, string body, List<string> choices, int numChoice,
                         System.Action<int, string> onValidChoice = null, bool validOnChoice = true)
        {
            // Toggle events during the build are ignored until _ready is set at the end.
            _ready = false;
            _choices = choices;
            _onValidChoice = onValidChoice;
            _numChoice = numChoice;
            _validOnChoice = validOnChoice;

            if (_toggleGroup != null)
            {
                // A negative numChoice means nothing is pre-selected, so the group must allow
                // every toggle to be off. For example, -1 leaves all toggles unchecked.
                _toggleGroup.allowSwitchOff = numChoice < 0;
            }

            // For example, "Mood :" becomes "Mood".
            _titleLabel.text = title?.TrimEnd().TrimEnd(':').TrimEnd();

            if (!string.IsNullOrEmpty(body))
            {
                _bodyLabel.text = body;
                _bodyLabel.gameObject.SetActive(true);
            }
            else
            {
                _bodyLabel.gameObject.SetActive(false);
            }

            _toggleRadioIcons = new List<SkinnedToggleRadio>();

            int i = 0;
            foreach (string choice in choices)
            {
                SkinnedToggleRadio toggleRadioIcon = Instantiate(_togglePrefab, _toggleParentTr);
                // The index as a string, parsed back to an int in OnToggleChanged.
                toggleRadioIcon.id                 = i.ToString();
                toggleRadioIcon.toggle.SetIsOnWithoutNotify(numChoice == i);
                toggleRadioIcon.toggle.group       = _toggleGroup;
                // The lambda captures this iteration's toggle, so each toggle reports its own id.
                toggleRadioIcon.toggle.onValueChanged.AddListener((isOn) => { OnToggleChanged(toggleRadioIcon.id, isOn); });
                toggleRadioIcon.label.text = choice;
                _toggleRadioIcons.Add(toggleRadioIcon);

                i++;
            }

            // The button is needed only when choosing should not confirm immediately.
            _validButton.gameObject.SetActive(!_validOnChoice);
            _ready = true;
        }

        protected override void Awake()
        {
			base.Awake();

            _validButton.onClick.AddListener(OnValidClicked);
        }

        protected override void OnDestroy()
        {
            _onValidChoice = null;

            if (_toggleRadioIcons != null)
            {
                foreach (var toggleRadioIcon in _toggleRadioIcons)
                {
                    // Drops the lambdas added in Init.
                    toggleRadioIcon.toggle.onValueChanged.RemoveAllListeners();
                }
            }

            _toggleRadioIcons = null;

            _validButton.onClick.RemoveListener(OnValidClicked);
            
			base.OnDestroy();
        }

        private void OnToggleChanged(string id, bool isOn)
        {
            if(!_ready) return;
            
            // Only turning a toggle on changes the choice, and the off event from the previously
            // selected toggle is ignored.
            if (isOn && int.TryParse(id, out int n))
            {
                _numChoice = n;
                if (_validOnChoice) OnValidClicked();
            }
        }

        private void OnValidClicked()
        {
            // An out-of-range index, such as -1 when nothing was picked, gives no callback and
            // leaves the popup open.
            if (_numChoice < 0 || _choices == null || _numChoice >= _choices.Count) return;
            
            _onValidChoice?.Invoke(_numChoice, _choices[_numChoice]);
            
            ClosePopup();
        }
    }
}
