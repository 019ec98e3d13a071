using UnityEngine;

/// <summary>
/// Thin bridge that fires a bright-light alert through the notifications manager.
///
/// <para>forcePopup defaults to false (bell-only). Pass forcePopup=true to also show a pop-up.</para>
/// </summary>
public static class BrightLightAlertNotifier
{
    /// <summary>
    /// Bell-only by default; the title and body pass through unchanged.
    /// </summary>
    public static void Fire(string title, string body, bool forcePopup = false)
    {
        App.Managers.NotificationsManager.Fire(
            App.Managers.NotificationsManager.Type.BrightLightAlert,
            title,
            body,
            forcePopup
        );
    }
}
