/*
 * Lets the user choose French or English, plus a familiar French variant, applying each choice
 * live through L.SetLanguage as a preview. Awake reads the active language once into
 * _currentLanguage; closing through the background or close button restores it, while OK keeps the
 * previewed language and saves the choice to PlayerPrefs.
 */
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupLangs : Popup
    {
        [Header("PopupLangs")]
        [SerializeField] private Button _okButton;
        [SerializeField] private Button _frenchButton;
        [SerializeField] private Button _englishButton;
        [SerializeField] private GameObject _frenchSelection;
        [SerializeField] private GameObject _englishSelection;
        [SerializeField] private Toggle _toggleFamiliarity;
        [SerializeField] private GameObject _maskFamiliarity;

        // The Russian slot stands for familiar French.
        private const SystemLanguage FrenchFamiliar = SystemLanguage.Russian;

        private SystemLanguage _currentLanguage = SystemLanguage.French;
        private bool _isFrench;
        private bool _isFamiliar;

        // --------------------------------------------
        // PRIVATE
        // --------------------------------------------
        protected override void Awake()
        {
            base.Awake();
            _okButton.onClick.AddListener(OnOkClicked);
            _frenchButton.onClick.AddListener(OnFrenchClicked);
            _englishButton.onClick.AddListener(OnEnglishClicked);
            _toggleFamiliarity.onValueChanged.AddListener(OnToggleChanged);
            _currentLanguage = L.CurrentLanguage.m_eLang;
            // Either French slot counts as French; only the familiar slot sets _isFamiliar.
            _isFrench = _currentLanguage == SystemLanguage.French || _currentLanguage == FrenchFamiliar;
            _isFamiliar = _currentLanguage == FrenchFamiliar;
            UpdateSelection();
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            _frenchButton.onClick.RemoveListener(OnFrenchClicked);
            _englishButton.onClick.RemoveListener(OnEnglishClicked);
            _toggleFamiliarity.onValueChanged.RemoveListener(OnToggleChanged);
            base.OnDestroy();
        }

        private void UpdateSelection()
        {
            _frenchSelection.SetActive(_isFrench);
            _englishSelection.SetActive(!_isFrench);
            _toggleFamiliarity.SetValue(_isFamiliar);
            // The mask is shown over the familiarity toggle while English is selected.
            _maskFamiliarity.SetActive(!_isFrench);
        }

        private void OnOkClicked()
        {
            // Stored as "1"/"0" strings; no L.SetLanguage call is needed because each click
            // already applied the language.
            PlayerPrefs.SetString("language", _isFrench ? "1" : "0");
            PlayerPrefs.SetString("familiar", _isFamiliar ? "1" : "0");
            PlayerPrefsExt.SetDirty();
            ClosePopup();
        }

        protected override void OnBackgroundClicked()
        {
            L.SetLanguage(_currentLanguage);
            base.OnBackgroundClicked();
        }

        protected override void OnCloseClicked()
        {
            L.SetLanguage(_currentLanguage);
            base.OnCloseClicked();
        }

        private void OnFrenchClicked()
        {
            // Returning to French keeps the familiarity flag from the toggle.
            L.SetLanguage(_isFamiliar ? FrenchFamiliar : SystemLanguage.French);
            _isFrench = true;
            UpdateSelection();
        }

        private void OnEnglishClicked()
        {
            L.SetLanguage(SystemLanguage.English);
            _isFrench = false;
            UpdateSelection();
        }

        private void OnToggleChanged(bool isOn)
        {
            _isFamiliar = isOn;
            // While English is selected the flag is only remembered and takes effect on the next
            // French click.
            if (_isFrench)
                L.SetLanguage(_isFamiliar ? FrenchFamiliar : SystemLanguage.French);
        }
    }
}
