/*
 * Shows the audio settings panel: Awake sets the localized title and makes OK close the popup, and
 * OnDestroy removes that listener.
 */
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupAudioSettings : Popup
    {
        [Header("PopupAudioSettings")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private Button _okButton;

        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null) _titleLabel.text = L.Get("MenuAudioSettings_Title");

            if (_okButton != null) _okButton.onClick.AddListener(ClosePopup);
        }

        protected override void OnDestroy()
        {
            if (_okButton != null) _okButton.onClick.RemoveListener(ClosePopup);

            base.OnDestroy();
        }
    }
}
