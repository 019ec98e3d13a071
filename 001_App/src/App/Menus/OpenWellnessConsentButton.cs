/*
 * Opens the wellness consent menu, fetched from the menu manager by its id, when the Button on the
 * same object is clicked. The listener is added in Awake and removed in OnDestroy.
 */
namespace App.Menus
{
    using App.Managers;
    using UnityEngine;
    using UnityEngine.UI;

    // Attached to a Button: clicking it opens MenuWellnessConsent.
    [RequireComponent(typeof(Button))]
    public class OpenWellnessConsentButton : MonoBehaviour
    {
        private Button _button;

        private void Awake()
        {
            _button = GetComponent<Button>();
            if (_button != null) _button.onClick.AddListener(OnClicked);
        }

        private void OnDestroy()
        {
            if (_button != null) _button.onClick.RemoveListener(OnClicked);
        }

        private void OnClicked()
        {
            // Clicks do nothing while the app or menu manager is unavailable.
            if (AppManager.instance == null || AppManager.instance.menuManager == null) return;
            var menu = AppManager.instance.menuManager.GetMenu<MenuWellnessConsent>(MenuId.MenuWellnessConsent);
            menu.Open();
        }
    }
}
