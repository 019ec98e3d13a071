using App.Auth;
using App.Menus;
using App.Popups;
using App.Realtime;
using App.Tools;
using App.UI;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.Common.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Audio;

namespace App.Managers
{
    public class AppManager : MonoBehaviour
    {
        /// <summary>
        /// Hard-coded build mode, fixed at compile time.
        /// </summary>
        public const bool IS_DEV_BUILD = false;

        /// <summary>
        /// Case-insensitive match on the product name, evaluated once when the class is first
        /// touched; a build whose product name contains the token anywhere counts.
        /// </summary>
        public static readonly bool IS_SYDAREN_BUILD = Application.productName.ToLower().IndexOf("sydaren") >= 0;
        /// <summary>Same match as IS_SYDAREN_BUILD, on the token "liris".</summary>
        public static readonly bool IS_LIRIS_BUILD = Application.productName.ToLower().IndexOf("liris") >= 0;
        public static readonly bool IS_IOS = Application.platform == RuntimePlatform.IPhonePlayer;
        public static readonly bool IS_ANDROID = Application.platform == RuntimePlatform.Android;

        public static AppManager instance => _instance;
        private static AppManager _instance;

        #region Prefabs to instantiate
        [Header("AppManager")]
        [Header(" - Prefabs to instantiate")]
        [SerializeField] private PopupManager _popupManagerPrefab;
        [SerializeField] private MenuManager _menuManagerPrefab;
        [SerializeField] private ReorderDoneButton _reorderDoneButtonPrefab;
        #endregion

        #region Others managers
        [Header(" - Others managers")]
        [SerializeField] private UserManager _userManager;
        [SerializeField] private SpriteManager _spriteManager;
        [SerializeField] private FavoritesManager _favoritesManager;
        [SerializeField] private CalendarManager _calendarManager;
        [SerializeField] private EventsManager _eventsManager;
        [SerializeField] private OrientationManager _orientationManager;
        [SerializeField] private ConfigManager _configManager;
        [SerializeField] private FirebaseManager _firebaseManager;
        [SerializeField] private MicrophoneVolumeDetector _noiseDetector;
        [SerializeField] private AmbientLightDetector _brightLightDetector;
        [SerializeField] private BrarezaTTSService _ttsService;
        #endregion

        [Header(" - Audio")]
        [SerializeField] private AudioMixerGroup _masterMixerGroup;

        [Header(" - Default Skin")]
        [SerializeField] private UISkinModel _defaultSkin;
        [SerializeField] private SkinListAssets _skinList;

        [Header(" - Localization")]
        [SerializeField] private TextAsset _localizationFile;

        public UserManager userManager => _userManager;
        public AuthManager authManager => _authManager;
        public RealtimeManager realtimeManager => _realtimeManager;
        public Guides.GuideRunner guideRunner => _guideRunner;
        public MenuManager menuManager => _menuManager;
        public PopupManager popupManager => _popupManager;
        public SpriteManager spriteManager => _spriteManager;
        public FavoritesManager favoritesManager => _favoritesManager;
        public CalendarManager calendarManager => _calendarManager;
        public EventsManager eventsManager => _eventsManager;
        public OrientationManager orientationManager => _orientationManager;
        public ConfigManager configManager => _configManager;
        public FirebaseManager firebaseManager => _firebaseManager;
        public MicrophoneVolumeDetector noiseDetector => _noiseDetector;
        public AmbientLightDetector brightLightDetector => _brightLightDetector;
        public AudioMixerGroup masterMixerGroup => _masterMixerGroup;
        public BrarezaTTSService ttsService => _ttsService;
        private AuthManager _authManager;
        private RealtimeManager _realtimeManager;
        private Guides.GuideRunner _guideRunner;
        private MenuManager _menuManager;
        private PopupManager _popupManager;
        private PopupLock _popupLock;

        /// <summary>
        /// Safety net: forcibly releases the lock popup after this many seconds.
        /// Prevents a stuck "loading" state if a caller forgets Unlock().
        /// </summary>
        private const float LOCK_WATCHDOG_SECONDS = 60f;

        /// <summary>
        /// Watchdog coroutine. Stops if the lock is manually released.
        /// </summary>
        private Coroutine _lockWatchdog;
        private Coroutine _lockOwnersWatch;
        private readonly List<MonoBehaviour> _lockOwners = new List<MonoBehaviour>();

        /// <summary>
        /// Number of active Lock() calls not yet matched by Unlock(). The loading popup is
        /// shown only when this count is &gt; 0, so nested/overlapping callers cannot
        /// force-dismiss it while another critical step is still loading.
        /// </summary>
        private int _lockCount;

        /// <summary>
        /// Blur preference captured when the lock cycle went from idle to active (the first
        /// Lock() with no lock in flight). Held for the whole cycle: the first caller's
        /// preference wins.
        /// </summary>
        private bool _lockUseBlurPending;

        /// <summary>
        /// Deferred-show coroutine used by the <see cref="Lock(bool,float)"/> overload that
        /// takes a delaySec. Null when no delayed lock is pending.
        /// </summary>
        private Coroutine _pendingShowLock;

        private void Awake()
        {
            // Set first so that anything created below which reads AppManager.instance during its
            // own Awake sees this object.
            _instance = this;

            // In player builds only warnings and errors reach the log; the editor keeps every
            // level.
            if (!Application.isEditor) Debug.unityLogger.filterLogType = LogType.Warning; // Log only warnings and errors in build

            Tools.IOSAudioSession.StartPlayback();
            _authManager = gameObject.AddComponent<AuthManager>();
            _realtimeManager = gameObject.AddComponent<RealtimeManager>();
            _guideRunner = gameObject.AddComponent<Guides.GuideRunner>();
            // Applied before the feature flags can be known; the onFeaturesUpdated subscription
            // re-runs it once the config arrives, so the skin can change after startup.
            ApplyUserSkin();
            if (_configManager != null) _configManager.onFeaturesUpdated += ApplyUserSkin;

            // The menu manager must exist before the intro menu is created, and the popup manager
            // before any Lock() call, since OpenLockNow opens the popup through it.
            _menuManager = Instantiate(_menuManagerPrefab, transform);

            _menuManager.CreateMenu(MenuId.MenuIntro);

            _popupManager = Instantiate(_popupManagerPrefab, this.transform);

            if (_reorderDoneButtonPrefab != null)
                Instantiate(_reorderDoneButtonPrefab, transform);

            // The localisation file is loaded before the cached text bundle is applied, and both
            // happen before SetLanguage, so the first language switch already sees every string.
            LangManager.L.LoadLocalisationFile(_localizationFile);

            TextsSync.ApplyCachedBundle();

            // Missing keys default to "1", so a fresh install gets the first-language branch in
            // the familiar variant.
            bool langFR = PlayerPrefs.GetString("language", "1") == "1";
            bool familiar = PlayerPrefs.GetString("familiar", "1") == "1";

            // With language "1", the familiar flag picks between the two languages; any other
            // stored value falls back to English whatever the familiar flag holds.
            if (langFR)
                LangManager.L.SetLanguage(familiar ? SystemLanguage.Russian : SystemLanguage.French);
            else
                LangManager.L.SetLanguage(SystemLanguage.English);


            _orientationManager.DisableLandscapeOrientation();

            // Register notification rules once the app language has been set just above.
            NotificationsManager.RegisterAllRules();
            NotificationsManager.InitializeTapReception();
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Only regaining focus matters: a change of dark mode or time of day while away is
            // picked up on return.
            if (!hasFocus) return;
            RefreshAutoSkin();
            NotificationsManager.CheckPauseSuggestion();
        }

        private void RefreshAutoSkin()
        {
            bool hasVisualSettings = _configManager != null && _configManager.features != null
                && _configManager.features.HasVisualSettings;
            // Unlike ApplyUserSkin, this never forces the default skin: without visual settings,
            // or with auto mode off, the current skin is left alone.
            if (!hasVisualSettings) return;
            if (SkinAutoManager.GetAutoMode() == SkinAutoManager.AutoMode.None) return;

            string interfaceSkin = PlayerPrefs.GetString("ui_skin", string.Empty);
            bool useDarkMode = SkinAutoManager.ShouldUseDarkMode();
            var resolved = SkinAutoManager.ResolveSkin(_skinList, interfaceSkin, useDarkMode) ?? _defaultSkin;
            // Reassigning only on change avoids re-skinning every UI element on each focus event.
            if (resolved != null && resolved != UISkinManager.currentModel)
                UISkinManager.currentModel = resolved;
        }

        private void ApplyUserSkin()
        {
            bool hasVisualSettings = _configManager != null && _configManager.features != null
                && _configManager.features.HasVisualSettings;
            UISkinModel skinToUse;
            if (!hasVisualSettings)
            {
                skinToUse = _defaultSkin;
            }
            else
            {
                string interfaceSkin = PlayerPrefs.GetString("ui_skin", string.Empty);
                bool useDarkMode = SkinAutoManager.ShouldUseDarkMode();
                skinToUse = SkinAutoManager.ResolveSkin(_skinList, interfaceSkin, useDarkMode) ?? _defaultSkin;
            }

            if (skinToUse != null && skinToUse != UISkinManager.currentModel)
                UISkinManager.currentModel = skinToUse;
        }

        private void OnDestroy()
        {
            // Unsubscribed here because the config manager can outlive this object and would
            // otherwise call into a destroyed one.
            if (_configManager != null) _configManager.onFeaturesUpdated -= ApplyUserSkin;
            _userManager = null;
            _authManager = null;
            _realtimeManager = null;
            _menuManager = null;
            _popupManager = null;
            _instance = null;
        }

        /// <summary>
        /// Post-login bootstrap going to MenuHome: every fetch the app needs once a user is
        /// authenticated (translations, favorites, tags, todolists, documents,
        /// calendar sources + initial events sync, notification settings).
        /// </summary>
        public IEnumerator PostLoginBootstrapEnum()
        {
            // Without a token the text sync and the notification-settings fetch are skipped; the
            // other fetches run regardless.
            string token = _authManager != null ? _authManager.accessToken : null;
            if (!string.IsNullOrEmpty(token))
                StartCoroutine(TextsSync.SyncEnum(token));
            yield return _favoritesManager.FetchFavoritesEnum();
            // Also fire-and-forget; resending pending answers never delays the bootstrap.
            StartCoroutine(MenuQuestions.ResendPendingAnswersEnum());

            yield return _userManager.FetchTagsEnum();
            yield return _userManager.FetchTodoListsEnum();
            yield return _userManager.FetchDocumentsEnum();
            yield return _userManager.FetchEstablishmentDocumentsEnum();
            yield return _userManager.FetchWellnessConsentEnum();

            // The account must be set before fetching sources so that calendar data is scoped to
            // the current user, which matters after an account swap.
            _calendarManager.SetAccount(_userManager.userId);
            yield return _calendarManager.FetchSourcesEnum();
            DateTime today = DateTime.Now.Date;
            // Events are fetched for one month back and two months ahead of today's date; for
            // example on 15 March the window runs from 15 February to 15 May.
            yield return _calendarManager.FetchEventsEnum(today.AddMonths(-1), today.AddMonths(2));

            if (!string.IsNullOrEmpty(token))
                yield return NotificationsManager.FetchFromBackend(token);

            // No-op if nothing has changed since the last launch
            // Also ensure if user has already accept notifications they will be activated
            NotificationsManager.RefreshRecurring7Days();
            NotificationsManager.OnAppReady();
            App.Notifications.PushDispatcher.OnAppReady();
        }

        #region Demo account

        /// <summary>
        /// Swaps the signed-in user onto the demo account, then reloads the app data.
        /// </summary>
        public void SwitchToDemoAccount() => StartCoroutine(SwitchToDemoAccountEnum());

        /// <summary>
        /// Switches back to the personal account, then reloads the app data. On failure the
        /// user is logged out and sent to the login menu.
        /// </summary>
        public void SwitchBackFromDemoAccount() => StartCoroutine(SwitchBackFromDemoAccountEnum());

        private IEnumerator SwitchToDemoAccountEnum()
        {
            // Block the screen before reloading: the swap reloads the app data from the new
            // account. Unlock() closes the overlay once MenuHome is reopened below.
            Lock(true, 0f);
            AuthResult result = default;
            yield return _authManager.EnterDemoSessionEnum(r => result = r);
            if (!result.ok)
            {
                // Unlock comes before the error popup so the popup is not shown under the lock
                // overlay and stays tappable.
                Unlock();
                ShowAccountSwapError(string.IsNullOrEmpty(result.errorMessage)
                    ? LangManager.L.Get("PopupParameters_DemoSwitchError")
                    : result.errorMessage);
                yield break;
            }
            // The matching Unlock waits until the reload has reopened home, keeping the overlay up
            // across every fetch.
            yield return ReloadAfterAccountSwapEnum();
            Unlock();
        }

        private IEnumerator SwitchBackFromDemoAccountEnum()
        {
            // Same block as switching to demo, so clicks cannot race the app reload.
            Lock(true, 0f);
            bool ok = false;
            yield return _authManager.LeaveDemoSessionEnum(r => ok = r);
            if (!ok)
            {
                // End the account swap cleanly: unlock first, then back to the login menu
                // with an explanation like the demo-switch failure path.
                Unlock();
                // After a failed leave the session state is uncertain, so the user is logged out
                // instead of being left on a half-swapped account.
                _userManager.Logout();
                _menuManager.GetMenu<MenuLogin>(MenuId.MenuLogin).Open();
                ShowAccountSwapError(LangManager.L.Get("PopupParameters_DemoLeaveError"));
                yield break;
            }
            yield return ReloadAfterAccountSwapEnum();
            Unlock();
        }

        /// <summary>
        /// Reloads everything user-scoped after an account swap: user data, the full
        /// bootstrap (PostLoginBootstrapEnum), then closes any open MenuHome and reopens it
        /// as a first opening.
        /// </summary>
        private IEnumerator ReloadAfterAccountSwapEnum()
        {
            // Cached data is cleared first so nothing from the previous account shows while the
            // new data loads.
            _userManager.ClearCachedData();
            yield return _userManager.FetchUserDataEnum();
            yield return PostLoginBootstrapEnum();
            MenuHome openHome = _menuManager.GetInCurrent<MenuHome>(MenuId.MenuHome);
            // Any open home is closed and awaited before reopening, so two home instances never
            // coexist.
            if (openHome != null)
                yield return _menuManager.ManageClose(openHome, true, true);
            // The flag makes the reopened home behave as a first opening after a swap.
            MenuHome.s_firstOpening = true;
            _menuManager.GetMenu<MenuHome>(MenuId.MenuHome).Open();
        }

        /// <summary>
        /// Explains a failed account swap in an info popup.
        /// </summary>
        private void ShowAccountSwapError(string body)
        {
            var p = _popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            p.SetTitle(null);
            p.SetBody(body);
        }

        #endregion

        /// <summary>
        /// Ensures the loading popup is shown while a critical step is running. The user
        /// cannot interact with other screens meanwhile. Refcounted so nested or overlapping
        /// callers keep it visible until the LAST matching Unlock() call: with no delaySec the
        /// popup is showing once the outermost Lock() returns; Unlock() dismisses it only when
        /// the count returns to zero.
        /// </summary>
        /// <param name="useBlur">If true, aura background blur is applied (default behaviour).</param>
        public void Lock(bool useBlur = true, float delaySec = 0f)
        {
            // Every call counts, including delayed ones, so each must be matched by exactly one
            // Unlock() whether or not the popup was ever shown.
            _lockCount++;
            // Only the call that moves the count from 0 to 1 sets the blur and delay; later calls
            // just hold the lock longer.
            if (_lockCount > 1) return; // already locked — keep the first delay/blur config

            _lockUseBlurPending = useBlur;

            if (delaySec > 0f)
            {
                // Start the deferred show unless one is already pending.
                if (_pendingShowLock == null)
                    _pendingShowLock = StartCoroutine(ShowLockAfterDelayEnum(delaySec));
                return;
            }

            OpenLockNow();
        }

        /// <summary>
        /// Releases one Lock() call. The lock popup is closed only when the count returns to
        /// zero; excess Unlock() calls are ignored.
        /// </summary>
        public void Unlock()
        {
            // Extra Unlock() calls are ignored instead of driving the count below zero, which
            // would break the next Lock().
            if (_lockCount <= 0) return;
            _lockCount--;
            if (_lockCount > 0) return;
            CloseLockAndCancelPending();
        }

        /// <summary>
        /// Owner-bound variant for callers whose life cycle can end without Unlock() running
        /// (e.g. a menu destroyed mid-sync). Calling with the same owner twice is idempotent:
        /// only the first call takes a refcount entry; the watch coroutine releases it
        /// automatically if the owner goes inactive or gets destroyed before the matching Unlock.
        /// </summary>
        public void Lock(MonoBehaviour owner, bool useBlur = true, float delaySec = 0f)
        {
            // A null owner becomes a plain refcount entry and is not watched.
            if (owner == null) { Lock(useBlur, delaySec); return; }
            if (_lockOwners.Contains(owner)) return; // already held by this owner
            Lock(useBlur, delaySec);
            // The owner is added after Lock() so that the count and the owner list grow together.
            _lockOwners.Add(owner);
            if (_lockOwnersWatch == null)
                _lockOwnersWatch = StartCoroutine(LockOwnersWatchEnum());
        }

        public void Unlock(MonoBehaviour owner)
        {
            // A null owner releases a plain Lock(); an unknown owner is a no-op.
            if (!ReferenceEquals(owner, null) && !_lockOwners.Remove(owner)) return;
            Unlock();
        }

        private void OpenLockNow()
        {
            // Both guards keep one popup and one watchdog per lock cycle, even if the delayed show
            // and a direct open overlap.
            if (_popupLock == null)
                _popupLock = _popupManager.OpenPopup<PopupLock>(PopupManager.PopupId.Lock, _lockUseBlurPending);

            if (_lockWatchdog == null)
                _lockWatchdog = StartCoroutine(LockWatchdogEnum());
        }

        /// <summary>
        /// Cancels any pending delayed show, stops the watchdog and closes the popup.
        /// </summary>
        private void CloseLockAndCancelPending()
        {
            // Order matters: the pending show is cancelled first so it cannot reopen the popup
            // after the close.
            if (_pendingShowLock != null)
            {
                StopCoroutine(_pendingShowLock);
                _pendingShowLock = null;
            }
            if (_lockWatchdog != null)
            {
                StopCoroutine(_lockWatchdog);
                _lockWatchdog = null;
            }
            if (_popupLock != null)
            {
                _popupLock.ClosePopup();
                _popupLock = null;
            }
        }

        /// <summary>
        /// Watches owner-bound locks and releases them (removing the count entry with
        /// them) as soon as their owner goes inactive or gets destroyed. Runs until the
        /// tracked owners list is empty.
        /// </summary>
        private IEnumerator LockOwnersWatchEnum()
        {
            // Polled every 0.2 s in real time, so the check still runs while timeScale is 0.
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.2f);
            while (_lockOwners.Count > 0)
            {
                yield return wait;
                // The loop walks backwards so that RemoveAt does not skip the next owner.
                for (int i = _lockOwners.Count - 1; i >= 0; i--)
                {
                    MonoBehaviour owner = _lockOwners[i];
                    // Unity's == treats a destroyed owner as null, so a destroyed owner and a
                    // disabled one are both released here.
                    if (owner != null && owner.isActiveAndEnabled) continue;
                    _lockOwners.RemoveAt(i);
                    Unlock();
                }
            }
            _lockOwnersWatch = null;
        }

        private IEnumerator ShowLockAfterDelayEnum(float delaySec)
        {
            yield return new WaitForSecondsRealtime(delaySec);
            // Cleared before checking the count so that a later delayed Lock() can start a new
            // pending show.
            _pendingShowLock = null;
            // Show only if a real lock is still pending after the delay
            if (_lockCount > 0) OpenLockNow();
        }

        private IEnumerator LockWatchdogEnum()
        {
            // The 60 s starts when the popup opens, not at the first Lock(); with a delayed lock
            // the total time can exceed 60 s.
            yield return new WaitForSecondsRealtime(LOCK_WATCHDOG_SECONDS);
            // Still locked after the limit -> something did not Unlock: force a release.
            if (_popupLock != null)
            {
                Debug.LogWarning($"[AppManager] Lock watchdog tripped after {LOCK_WATCHDOG_SECONDS}s — forcing Unlock (resetting refcount).");
                _popupLock.ClosePopup();
                _popupLock = null;
            }
            // The count and owner list are reset even if the popup was already gone, so the next
            // Lock() starts a fresh cycle.
            _lockCount = 0;
            _lockOwners.Clear();
            _lockWatchdog = null;
        }

        /// <summary>
        /// For example 5 March 2024 14:07:09 gives "2024-03-05T14:07:09Z"; the time is formatted as
        /// given and is not converted to UTC.
        /// </summary>
        public static string ConvertDateToString(DateTime date) => date.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        public static string ConvertDateToString(int day, int month, int year)
        {
            // Throws ArgumentOutOfRangeException for an invalid date such as 31 February.
            DateTime date = new DateTime(year, month, day);
            return ConvertDateToString(date);
        }

        public static void TakePhoto(Action<Texture2D> result)
        {
            // Without a camera nothing happens and the callback is never invoked, so callers must
            // not wait on it.
            if (NativeCamera.DeviceHasCamera())
            {
                //If the camera is available, then display the camera view.
                NativeCamera.TakePicture((string path) =>
                {
                    Debug.Log("[CAM] TakePicture path " + path);
                    if (path != null)
                    {
                        // Create a Texture2D from the captured image
                        Texture2D texture = NativeCamera.LoadImageAtPath(path, -1, false, false, false);

                        if (texture != null)
                        {
                            // Scaled in place to 1024×1024 whatever the source aspect ratio,
                            // before both saving and returning.
                            TextureScale.Scale(texture, 1024, 1024);

                            // DateTime.Now.ToString() depends on the current culture; spaces and
                            // slashes are replaced so the result can serve as a file name.
                            string date = "Photo_" + DateTime.Now.ToString().Replace(' ', '_').Replace('/', '-');
                            NativeGallery.SaveImageToGallery(texture, "AMI-ES", date);

                            // The callback runs only when a path and a texture were both obtained;
                            // cancelling or a failed load leaves it uncalled.
                            result?.Invoke(texture);
                        }
                    }
                });
            }
        }

        public static void GetPhotoFromGallery(Action<Texture2D> result)
        {
            // When this check fails, the single-image picker below never opens and the callback is
            // never called.
            if (!NativeGallery.IsMediaPickerBusy())
            {
                NativeGallery.GetImageFromGallery((path) =>
                {
                    Debug.Log("[CAM] GetImageFromGallery path " + path);
                    if (path != null)
                    {
                        Texture2D texture = NativeCamera.LoadImageAtPath(path, -1, false, false, false);

                        if (texture != null)
                        {
                            TextureScale.Scale(texture, 1024, 1024);

                            result?.Invoke(texture);
                        }
                    }
                });
            }
        }
    }
}
