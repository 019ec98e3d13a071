/*
 * Shows a version message whose title and body are set by the caller, with an OK button and a
 * button that opens the Android store URL from the mobile config. OK, the close button and the
 * background click all go through OnOkClicked, which raises onCloseEvent and then closes the
 * popup.
 */
using System;
using App.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Popup VERSION
    /// </summary>
    public class PopupVersion : Popup
    {
        [Header("PopupVersion")]
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private TextMeshProUGUI _body;
        [SerializeField] private Button _okButton;
        [SerializeField] private Button _openUrlButton;

        /// <summary>
        /// Raised by OnOkClicked before the popup closes, and so also by the close-button and
        /// background handlers below.
        /// </summary>
        public Action onCloseEvent;

        private string url { get { return AppManager.instance.configManager.mobile.StoreAndroidUrl; } }

        /// <summary>
        /// Set popup title
        /// </summary>
        public void SetTitle(string title)
        {

            _title.text = title;

        }

        /// <summary>
        /// Set popup body
        /// </summary>
        public void SetBody(string body)
        {

            _body.text = body;

        }

        /// <summary>
        /// Ties the OK button's visibility to SetClosable, so hiding the button also passes false
        /// to SetClosable.
        /// </summary>
        public void SetOkButton(bool show)
        {

            _okButton.gameObject.SetActive(show);

            SetClosable(show);
        }


        protected override void Awake()
        {
            base.Awake();

            _okButton.onClick.AddListener(OnOkClicked);
            _openUrlButton.onClick.AddListener(OnOpenUrlClicked);
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);
            _openUrlButton.onClick.RemoveListener(OnOpenUrlClicked);

            base.OnDestroy();
        }


        private void OnOpenUrlClicked()
        {

            // Does nothing when the configured URL is null or empty; the popup stays open in
            // either case.
            if (!string.IsNullOrEmpty(url))
                Application.OpenURL(url);

        }
        
        private void OnOkClicked()
        {
            onCloseEvent?.Invoke();

            ClosePopup();
        }

        protected override void OnCloseClicked()
        {
            OnOkClicked();
        }

        protected override void OnBackgroundClicked()
        {
            OnOkClicked();
        }
    }
}
