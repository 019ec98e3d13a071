using System;
using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Generic confirmation popup with a title, a body and two buttons (Valid / Cancel).
    /// The valid button can be switched to a danger style with <see cref="SetDestructive"/>.
    /// </summary>
    public class PopupConfirm : Popup
    {
        [Header("PopupConfirm")]
        [SerializeField] Button _validButton;
        [SerializeField] Button _cancelButton;
        [SerializeField] TextMeshProUGUI _title;
        [SerializeField] TextMeshProUGUI _body;

        public event Action onValidPopup;
        public event Action onCancelPopup;

        // ---------- Public setters ----------

        public void SetTitle(string title)  { _title.text = title; }
        public void SetBody(string body)    { _body.text  = body;  }

        public void SetButtonLabels(string valid, string cancel)
        {
            SetButtonLabel(_validButton, valid);
            SetButtonLabel(_cancelButton, cancel);
        }

        /// <summary>
        /// Styles the valid button with the danger style.
        /// The SkinnedImage child gets the danger color; the SkinnedTMProUGUI child
        /// is given a contrasting color depending on how dark the danger color is.
        /// </summary>
        public void SetDestructive()
        {
            if (_validButton == null) return;

            // Danger color on the button image
            var border = _validButton.GetComponentInChildren<SkinnedImage>(true);
            if (border != null) border.skin = UISkinDefinition.SkinColorDefinitions.DANGEROUS_COLOR;

            // Label: inverted color on a dark danger color, regular color otherwise
            var txt = _validButton.GetComponentInChildren<SkinnedTMProUGUI>(true);
            if (txt == null) return;
            // IsDark(0.4f) is checked on the danger color as the current skin model resolves it,
            // so the label contrast follows whichever skin is active when this runs.
            bool labelIsDark = UISkinManager.currentModel.GetColor(
                UISkinDefinition.SkinColorDefinitions.DANGEROUS_COLOR).IsDark(0.4f);
            txt.skin = labelIsDark
                ? UISkinDefinition.SkinColorDefinitions.INVERT_COLOR
                : UISkinDefinition.SkinColorDefinitions.COLOR;
            // UpdateSkin is called only on the label after its skin changes; the border image gets
            // no such call here.
            txt.UpdateSkin();
        }

        // ---------- Lifecycle ----------

        protected override void Awake()
        {
            base.Awake();
            _validButton.onClick.AddListener(OnValidClicked);
            _cancelButton.onClick.AddListener(OnCancelClicked);
        }

        protected override void OnDestroy()
        {
            // Clearing both events drops every subscriber at once, so the popup holds no caller
            // references after it is destroyed.
            onValidPopup  = null;
            onCancelPopup = null;
            _validButton.onClick.RemoveListener(OnValidClicked);
            _cancelButton.onClick.RemoveListener(OnCancelClicked);
            base.OnDestroy();
        }

        // ---------- Helpers ----------

        static void SetButtonLabel(Button button, string text)
        {
            // A null or empty label leaves the button's current text as it is, so passing an empty
            // string for one button keeps its default label.
            if (button == null || string.IsNullOrEmpty(text)) return;
            // The search includes inactive children and takes the first TMP_Text found, so the
            // button should hold only one label.
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = text;
        }

        // ---------- Button handlers ----------

        void OnValidClicked()  { onValidPopup?.Invoke();  ClosePopup(); }
        /// <summary>
        /// Listeners run before ClosePopup, so they can still read the popup's state; an exception
        /// thrown by a listener stops the close.
        /// </summary>
        void OnCancelClicked() { onCancelPopup?.Invoke(); ClosePopup(); }
    }
}
