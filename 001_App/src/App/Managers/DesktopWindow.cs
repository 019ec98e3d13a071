using UnityEngine;

namespace App.Managers
{
    /// <summary>
    /// Sizes the desktop window to a real phone's aspect at launch
    /// </summary>
    public static class DesktopWindow
    {
        /// <summary>
        /// 9:19.5 portrait shape; a 1440-high screen gives a 1080x499 window.
        /// </summary>
        private const float PHONE_RATIO = 9f / 19.5f;
        private const float SCREEN_SHARE = 0.75f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Fit()
        {
            var screen = Screen.currentResolution;
            var height = Mathf.RoundToInt(screen.height * SCREEN_SHARE);

            // A portrait window that fits on the screen is kept; landscape, square or oversized windows are re-fit.
            if (Screen.width < Screen.height && Screen.height <= screen.height * 0.9f)
                return;

            Screen.SetResolution(Mathf.RoundToInt(height * PHONE_RATIO), height, FullScreenMode.Windowed);
        }
    }
}
