/*
 * Shows one text message with an OK button that closes the popup. Init sets the text and turns
 * null into an empty string. Awake adds the button listener and OnDestroy removes it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupShowMessage : Popup
    {
        [Header("PopupShowMessage")]
        [SerializeField] Button _okButton;
        [SerializeField] TextMeshProUGUI _label;

        public void Init(string message)
        {
            _label.text = message ?? "";
        }
        
        protected override void Awake()
        {
            base.Awake();

            _okButton.onClick.AddListener(OnOkClicked);
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            
            base.OnDestroy();
        }

        private void OnOkClicked()
        {
            ClosePopup();
        }
    }
}
