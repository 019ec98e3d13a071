using App.UI;
using Unity.Samples.ScreenReader;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Base for the modal popups the app shows above the scene. Owns the
    /// dismissal wiring: a background button that closes on any click,
    /// and an optional close button. Shows/hides go through the popup manager.
    /// </summary>
    public class Popup : MonoBehaviour
    {
        [Header("Popup")]
        [SerializeField] private Button _backgroundButton;
        [SerializeField] private Button _closeButton;

        /// <summary>True only while the background / close click that is running
        /// right now is dismissing this popup. Guards the close SFX: a click on
        /// any OTHER widget must not play it, whatever it went on to do.</summary>
        private bool _dismissing;

        /// <summary>The <see cref="RawImage"/> on the background button.</summary>
        public RawImage rawBkg
        {
            get
            {
                return _backgroundButton.GetComponent<RawImage>();
            }
        }

        /// <summary>The GameObject of the background button, or <c>null</c> when no background is wired.</summary>
        public GameObject backgroundObject
        {
            get
            {
                if (_backgroundButton == null)
                {
                    return null;
                }
                return _backgroundButton.gameObject;
            }
        }

        /// <summary>The close button — or <c>null</c> on popups that have none (the background is the only close affordance).</summary>
        public Button closeButton
        {
            get
            {
                return _closeButton;
            }
        }

        protected virtual void Awake()
        {
            // The background button is required here, while the close button may be absent.
            _backgroundButton.onClick.AddListener(HandleBackgroundClicked);
            if (_closeButton != null)
            {
                _closeButton.onClick.AddListener(HandleCloseClicked);
            }
            // Both dismiss buttons are muted for the shared click sound because ClosePopup plays
            // its own close sound.
            SilenceClick(_backgroundButton);
            SilenceClick(_closeButton);
            SetupBackgroundAccessibility();
        }

        protected virtual void OnDestroy()
        {
            _backgroundButton.onClick.RemoveListener(HandleBackgroundClicked);
            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveListener(HandleCloseClicked);
            }
        }

        protected virtual void OnBackgroundClicked()
        {
            ClosePopup();
        }

        protected virtual void OnCloseClicked()
        {
            ClosePopup();
        }

        public void ClosePopup()
        {
            // The close sound plays only inside a background or close click; a ClosePopup from
            // code or another widget stays silent.
            if (_dismissing)
            {
                App.Managers.AppSfxService.instance?.PlayClose();
            }
            App.Managers.AppManager.instance.popupManager.ClosePopup(this);
        }

        /// <summary>
        /// Native Back: close this popup through its close button, or else its
        /// background button, when that one is active and interactable.
        /// </summary>
        public virtual void OnNativeBack()
        {
            if (_closeButton != null && _closeButton.isActiveAndEnabled && _closeButton.IsInteractable())
            {
                // Going through onClick runs the same handler as a tap, so Back also plays the
                // close sound and honours overrides.
                _closeButton.onClick.Invoke();
            }
            else if (_backgroundButton != null && _backgroundButton.isActiveAndEnabled && _backgroundButton.IsInteractable())
            {
                _backgroundButton.onClick.Invoke();
            }
        }

        /// <summary>Standard closable affordances: hiding the close button also disables
        /// background dismissal, so an unclosable popup can only be left by
        /// its own actions — not by tapping the dim behind it.</summary>
        public virtual void SetClosable(bool show)
        {
            if (_closeButton != null)
            {
                _closeButton.gameObject.SetActive(show);
            }
            if (_backgroundButton != null)
            {
                // Turning interactable off also stops OnNativeBack from using the background.
                _backgroundButton.interactable = show;
            }
        }

        /// <summary>Runs <see cref="OnBackgroundClicked"/> with the sound guard up.</summary>
        private void HandleBackgroundClicked()
        {
            _dismissing = true;
            try
            {
                OnBackgroundClicked();
            }
            finally
            {
                // Cleared in finally so an exception in an override cannot leave later closes
                // playing the sound.
                _dismissing = false;
            }
        }

        /// <summary>Runs <see cref="OnCloseClicked"/> with the sound guard up.</summary>
        private void HandleCloseClicked()
        {
            _dismissing = true;
            try
            {
                OnCloseClicked();
            }
            finally
            {
                _dismissing = false;
            }
        }

        /// <summary>Marks the button silent for the shared click sound.</summary>
        private static void SilenceClick(Button button)
        {
            if (button == null)
            {
                return;
            }
            var sound = button.GetComponent<ButtonClickSound>();
            if (sound == null)
            {
                sound = button.gameObject.AddComponent<ButtonClickSound>();
            }
            sound.silent = true;
        }

        /// <summary>Exposes the background to the screen reader as a close-popup button, or deactivates it when the popup has its own close button.</summary>
        private void SetupBackgroundAccessibility()
        {
            AccessibleElement accessibleElement = _backgroundButton.GetComponent<AccessibleElement>();
            if (accessibleElement == null)
            {
                accessibleElement = _backgroundButton.gameObject.AddComponent<AccessibleButton>();
            }
            if (_closeButton != null)
            {
                // With a close button present the screen reader skips the background, so it offers
                // only one way out.
                accessibleElement.isActive = false;
                return;
            }
            accessibleElement.labelKey = "Accessibility_ClosePopup";
        }
    }
}
