/*
 * Forwards noise alerts to NotificationsManager under the NoiseAlert type, popup flag included.
 */
using App.Managers;

public static class NoiseAlertNotifier
{
    public static void Fire(string title, string body, bool forcePopup = false)
    {
        NotificationsManager.Fire(NotificationsManager.Type.NoiseAlert, title, body, forcePopup);
    }
}
