/*
 * Sets up Firebase Cloud Messaging once the dependency check reports Available, and keeps the
 * latest push token. Incoming messages go to the push dispatcher. When the token changes, Update
 * re-registers the device with the backend if a user is logged in. Also supplies a device id that
 * persists per install.
 */
using System;
using App.Managers;
using ExternalTools.Common.Tools;
using Firebase;
using Firebase.Messaging;
using UnityEngine;

public class FirebaseManager : MonoBehaviour
{
    private string _fcmToken;
    private string _deviceId;
    /// <summary>
    /// Set by the Firebase token callback and read in Update, so registration runs on Unity's main
    /// loop. Volatile keeps the write visible across threads.
    /// </summary>
    private volatile bool _tokenChanged;

    public string fcmToken { get { return _fcmToken; } }
    /// <summary>
    /// Created on first read, then cached for this instance.
    /// </summary>
    public string deviceId { get { return _deviceId ?? (_deviceId = GetOrCreateDeviceId()); } }
    /// <summary>
    /// Ready means a token has arrived, not only that the dependencies passed.
    /// </summary>
    public bool isFirebaseReady { get { return !string.IsNullOrEmpty(_fcmToken); } }

    private void Awake()
    {
        // Handlers are hooked only when dependencies are Available. Otherwise no token ever
        // arrives and isFirebaseReady stays false.
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task =>
        {
            var dependencyStatus = task.Result;
            if (dependencyStatus == DependencyStatus.Available)
            {
                Debug.Log("[FCM]Firebase OK");
                FirebaseMessaging.TokenReceived += OnTokenReceived;
                FirebaseMessaging.MessageReceived += OnMessageReceived;
                FirebaseMessaging.RequestPermissionAsync();
                Debug.Log("[FCM] ProjectId: " + FirebaseApp.DefaultInstance.Options.ProjectId);
            }
            else
            {
                Debug.LogError("[FCM] Firebase error: " + dependencyStatus);
            }
        });
    }

    private void OnDestroy()
    {
        FirebaseMessaging.TokenReceived -= OnTokenReceived;
        FirebaseMessaging.MessageReceived -= OnMessageReceived;
    }

    // Si un token arrive après l'ouverture d'une session, ré-envoyer la paire au backend.
    private void Update()
    {
        if (!_tokenChanged)
            return;
        // The flag is cleared before the login check, so a change seen with no user token is not
        // sent later by Update.
        _tokenChanged = false;

        UserManager userManager =
            AppManager.instance != null ? AppManager.instance.userManager : null;
        if (userManager != null && !string.IsNullOrEmpty(userManager.token))
        {
            userManager.RegisterPushDevice();
        }
    }

    private void OnTokenReceived(object sender, TokenReceivedEventArgs token)
    {
        _fcmToken = token.Token;
        _tokenChanged = true;
    }

    private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        FirebaseMessage msg = e.Message;

        App.Notifications.PushDispatcher.Dispatch(msg.Data, msg.NotificationOpened);
    }

    public string GetOrCreateDeviceId()
    {
        const string key = "device_id";
        if (PlayerPrefs.HasKey(key))
            return PlayerPrefs.GetString(key);
        // The "N" format gives 32 hex digits with no hyphens. The id is stored under device_id and
        // reused on later launches.
        string id = System.Guid.NewGuid().ToString("N");
        PlayerPrefs.SetString(key, id);
        PlayerPrefsExt.SetDirty();
        return id;
    }

    [System.Diagnostics.Conditional("BRAREZA_PUSH_LOGS")]
    private static void LogPush(string msg) { Debug.Log(msg); }
}
