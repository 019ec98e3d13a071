using App.Menus;
using UnityEngine;
using UnityEngine.InputSystem;

namespace App.Managers
{
    /// <summary>
    /// Bridges the Escape/back key to the in-app navigation: it closes the top popup, steps back a screen,
    /// or returns to the home menu
    /// </summary>
    public class NativeBackService : MonoBehaviour
    {
        private static NativeBackService _instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() {
            // Guards against a second instance if bootstrap runs again, since the object survives
            // scene loads.
            if (_instance != null)
                return;

            var gameObject = new GameObject("[NativeBackService]");
            DontDestroyOnLoad(gameObject);
            _instance = gameObject.AddComponent<NativeBackService>();
        }

        /// <summary>
        /// Last resort when back has nowhere to go; currently does nothing
        /// </summary>
        private static void MoveAppToBackground() {
        }
        
        private void OnDestroy() {
            // Only the live instance clears the static, so a duplicate being destroyed leaves the
            // reference intact.
            if (_instance == this)
                _instance = null;
        }

        private void Update() {
            var keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard is present, so back is ignored then.
            if (keyboard == null || !keyboard.escapeKey.wasPressedThisFrame) return;

            HandleBack();
        }

        private void HandleBack()
        {
            var app = AppManager.instance;

            if (app == null)
            {
                return;
            }

            // 1) Popup
            var popup = app.popupManager != null ? app.popupManager.topPopup : null;
            // The top popup takes back first, so screens never navigate from under an open popup.
            if (popup != null)
            {
                popup.OnNativeBack();
                return;
            }

            // 2) Screen 
            var menus = app.menuManager;
            // Ignoring back during transitions or openings prevents a second navigation starting
            // mid-animation.
            if (menus == null || menus.isInTransition || menus.IsMenuOpening())
                return;

            var current = menus.CurrentMenu;
            if (current == null)
            {
                return;
            }

            // If it is not a root menu, try to go back 1 screen or 1 fragment
            if (!current.IsRoot) {
                var widgetTop = current.GetComponentInChildren<MenuWidget_Top>(false);
                // A top widget gets first chance to step back within the screen; only when it
                // declines does the whole menu go back.
                if (widgetTop == null || !widgetTop.TryBack())
                    current.Back();

                return;
            }

            // On a root menu other than home, go to the home menu
            var navBar = menus.visibleNavBar;
            // Without a visible nav bar a root menu falls through to the background step.
            if (navBar != null && current.MenuId != MenuId.MenuHome) {
                navBar.SelectNavBarElem(NavBar.NavBarElemType.Home);
                return;
            }

            // 3) Fallback
            MoveAppToBackground();
        }
    }
}
