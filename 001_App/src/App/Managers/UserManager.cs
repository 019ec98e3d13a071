/*
 * Holds the signed-in user's server data in memory and keeps it in step with the backend. Each
 * Fetch…Enum coroutine calls one or two web services with the current access token and, if a call
 * succeeds, hands its parsed result to the matching Update… method. That method builds the cached
 * object on first use and refreshes it in place afterwards. Profile, avatar, energy settings,
 * establishment and wellness consent also raise an event when updated. Logout disables push for
 * the device, cancels local notifications, starts the auth logout and wipes every cached field
 * through ClearCachedData. DeleteAccount calls Logout only after the server confirms the deletion.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ExternalTools.Common.Tools;
using App.Auth;

namespace App.Managers
{
    /// <summary>
    /// Must live on a GameObject, because the fire-and-forget calls (DeleteAccount,
    /// RegisterPushDevice, DisablePush, Logout) run their work through StartCoroutine.
    /// </summary>
    public class UserManager : MonoBehaviour
    {
        // ---------- Fields ----------
        public const string KEY_ID                = "id";
        public const string KEY_AVATAR            = "avatar";
        public const string KEY_EMAIL             = "email";
        public const string KEY_PROFILE           = "profile";
        public const string KEY_ENERGY_SETTINGS   = "energy_settings";
        public const string KEY_ESTABLISHMENT     = "establishment";
        public const string KEY_GLOBAL_ROLES      = "global_roles";
        public const string KEY_IS_ADMIN          = "is_admin";
        public const string KEY_IS_DEVELOPER      = "is_developer";
        public const string KEY_PHONE             = "phone";
        public const string KEY_PHONE_VERIFIED    = "phone_verified";
        public const string KEY_SMS_CONSENT       = "sms_consent";

        // Valeurs reconnues pour les rôles globaux.
        public const string GLOBAL_ROLE_STUDENT   = "student";
        public const string GLOBAL_ROLE_TEACHER   = "teacher";
        public const string GLOBAL_ROLE_STAFF     = "staff";
        public const string GLOBAL_ROLE_DEVELOPER = "developer";

        /// <summary>
        /// Raised by UpdateProfile after every call, including when the source dictionary was null
        /// and nothing changed.
        /// </summary>
        public event System.Action onProfileUpdated;

        public event System.Action onAvatarUpdated;

        public event System.Action onEnergySettingsUpdated;

        public event System.Action onEstablishmentUpdated;

        /// <summary>
        /// Receives the consent object itself, which can be null after logout clears it.
        /// </summary>
        public event System.Action<Wellness.WellnessConsent> onWellnessConsentChanged;

        /// <summary>
        /// FCM token most recently accepted by the backend; RegisterPushDeviceEnum skips the
        /// request when the current token equals it, and Logout resets it so the next session
        /// registers again.
        /// </summary>
        private string _pushRegisteredToken;

        // ---------- Properties ----------
        public string token
        {
            // Read live from the auth manager on every access rather than cached here, so each web
            // service built afterwards sees the latest token, or null when AppManager or its
            // authManager is missing.
            get
            {
                if (AppManager.instance == null || AppManager.instance.authManager == null)
                {
                    return null;
                }
                return AppManager.instance.authManager.accessToken;
            }
        }

        private int _userId;
        public int userId
        {
            get
            {
                return _userId;
            }
        }

        private string _email;
        public string email
        {
            get
            {
                return _email;
            }
        }

        private UserProfile _profile;
        public UserProfile profile
        {
            get
            {
                return _profile;
            }
        }

        private UserAvatar _avatar;
        public UserAvatar avatar
        {
            get
            {
                return _avatar;
            }
        }

        private UserEstablishment _establishment;
        public UserEstablishment establishment
        {
            get
            {
                return _establishment;
            }
        }

        private UserDocuments _docs = null;
        public UserDocuments docs
        {
            get
            {
                return _docs;
            }
        }

        private EstablishmentDocuments _establishmentDocs = null;
        public EstablishmentDocuments establishmentDocs
        {
            get
            {
                return _establishmentDocs;
            }
        }

        private UserEnergySettings _energySettings;
        public UserEnergySettings energySettings
        {
            get
            {
                return _energySettings;
            }
        }

        private UserTags _tags = null;
        public UserTags tags
        {
            get
            {
                return _tags;
            }
        }

        private UserTodoLists _todoLists = null;
        public UserTodoLists todoLists
        {
            get
            {
                return _todoLists;
            }
        }

        private UserTodoTemplates _todoTemplates = null;
        public UserTodoTemplates todoTemplates
        {
            get
            {
                return _todoTemplates;
            }
        }

        private AmbianceAssets _ambianceAssets = null;
        public AmbianceAssets ambianceAssets
        {
            get
            {
                return _ambianceAssets;
            }
        }

        private Ambiances _ambiances = null;
        public Ambiances ambiances
        {
            get
            {
                return _ambiances;
            }
        }

        /// <summary>
        /// Never null: UpdateGlobalRoles and ClearCachedData empty this list instead of replacing
        /// it, so the read-only view handed out stays the same object.
        /// </summary>
        private List<string> _globalRoles = new List<string>();
        public IReadOnlyList<string> globalRoles
        {
            get
            {
                return _globalRoles;
            }
        }

        /// <summary>
        /// Set only from the user dictionary in UpdateData; false by default and again after
        /// ClearCachedData.
        /// </summary>
        private bool _isAdmin = false;
        private bool _isDeveloper = false;

        private Wellness.WellnessConsent _wellnessConsent = null;
        public Wellness.WellnessConsent wellnessConsent
        {
            get
            {
                return _wellnessConsent;
            }
        }

        /// <summary>
        /// Stores the consent and notifies listeners even when it is null or unchanged.
        /// </summary>
        public void UpdateWellnessConsent(Wellness.WellnessConsent consent)
        {
            _wellnessConsent = consent;
            onWellnessConsentChanged?.Invoke(consent);
        }

        /// <summary>
        /// A failed request leaves the cached consent untouched, while a response that cannot be
        /// read as a dictionary still produces an update.
        /// </summary>
        public System.Collections.IEnumerator FetchWellnessConsentEnum()
        {
            App.WebServices.WebServiceApiWellnessConsentGet ws
                = new App.WebServices.WebServiceApiWellnessConsentGet(token);
            yield return ws.Run();
            if (ws.hasFailed)
                yield break;

            Dictionary<string, object> dic = null;
            // Any parsing exception is swallowed here, and the WellnessConsent constructor then
            // receives null.
            try   { dic = ws.GetResultAsDic(); }
            catch { dic = null; }

            UpdateWellnessConsent(new Wellness.WellnessConsent(dic));
        }

        // ---------- Methods ----------
        public void UpdateData(Dictionary<string, object> dic)
        {
            // Missing keys fall back to whatever defaults DicTools returns, so every field except
            // the three phone values is overwritten on each call. A null profile dictionary still
            // creates an empty UserProfile on first use, but leaves an existing one unchanged,
            // because UserProfile.UpdateData returns early on null.
            _userId = DicTools.GetValueInt32(dic, KEY_ID);
            _email = DicTools.GetValueString(dic, KEY_EMAIL);
            UpdateProfile(DicTools.GetValueDictionary(dic, KEY_PROFILE));
            UpdateAvatar(DicTools.GetValueDictionary(dic, KEY_AVATAR));
            UpdateEnergySettings(DicTools.GetValueDictionary(dic, KEY_ENERGY_SETTINGS));
            UpdateEstablishment(DicTools.GetValueDictionary(dic, KEY_ESTABLISHMENT));
            UpdateGlobalRoles(DicTools.GetValueListAsStringArray(dic, KEY_GLOBAL_ROLES));
            _isAdmin     = DicTools.GetValueBool(dic, KEY_IS_ADMIN);
            _isDeveloper = DicTools.GetValueBool(dic, KEY_IS_DEVELOPER);

            // The phone values are copied only when their key is present, so a partial response
            // keeps the previously known phone state instead of resetting it.
            if (dic != null && dic.ContainsKey(KEY_PHONE))
                _phone = DicTools.GetValueString(dic, KEY_PHONE);
            if (dic != null && dic.ContainsKey(KEY_PHONE_VERIFIED))
                _phoneVerified = DicTools.GetValueBool(dic, KEY_PHONE_VERIFIED);
            if (dic != null && dic.ContainsKey(KEY_SMS_CONSENT))
                _smsConsent = DicTools.GetValueBool(dic, KEY_SMS_CONSENT);
        }

        private string _phone;
        public string phone { get { return _phone; } }

        private bool _phoneVerified;
        public bool phoneVerified { get { return _phoneVerified; } }

        private bool _smsConsent;
        public bool smsConsent { get { return _smsConsent; } }

        // Met à jour l'état téléphone depuis une réponse d'API qui le renvoie (envoi / consentement).
        public void UpdatePhoneState(string phoneMasked, bool? verified, bool? consent)
        {
            // Each argument left null keeps its current value. For example, UpdatePhoneState(null,
            // true, null) marks the phone as verified without touching the number or the SMS
            // consent.
            if (phoneMasked != null) _phone = phoneMasked;
            if (verified.HasValue)   _phoneVerified = verified.Value;
            if (consent.HasValue)    _smsConsent = consent.Value;
        }

        // ---------- Helpers rôles globaux ----------
        public bool IsStudent   { get { return _globalRoles.Contains(GLOBAL_ROLE_STUDENT);   } }
        public bool IsTeacher   { get { return _globalRoles.Contains(GLOBAL_ROLE_TEACHER);   } }
        public bool IsStaff     { get { return _globalRoles.Contains(GLOBAL_ROLE_STAFF);     } }
        public bool IsAdmin     { get { return _isAdmin; } }
        /// <summary>
        /// True if either the is_admin-style developer flag or the "developer" global role is
        /// present, so a user with only the role still counts as a developer.
        /// </summary>
        public bool IsDeveloper { get { return _isDeveloper || _globalRoles.Contains(GLOBAL_ROLE_DEVELOPER); } }

        // Outils de test : admin ou dev, mais pas sur le build LiriS.
        public bool CanUseTestTools { get { return !AppManager.IS_LIRIS_BUILD && (IsAdmin || IsDeveloper); } }

        // Met à jour le contexte établissement de l'utilisateur courant. Si dic est null
        // (l'utilisateur est dé-rattaché), on repasse à null.
        public void UpdateEstablishment(Dictionary<string, object> dic)
        {
            // A null dictionary drops the establishment. A first dictionary creates it, and later
            // ones update the same instance in place, so holders of the old reference see the new
            // values. The event fires in all three cases.
            if (dic == null)
            {
                _establishment = null;
            }
            else if (_establishment == null)
            {
                _establishment = new UserEstablishment(dic);
            }
            else
            {
                _establishment.UpdateData(dic);
            }
            onEstablishmentUpdated?.Invoke();
        }

        /// <summary>
        /// Replaces the whole role list. A null array leaves it empty, and null or empty entries
        /// are skipped. For example, ["teacher", "", "developer"] gives two roles, so IsTeacher and
        /// IsDeveloper become true. Duplicates are kept as given.
        /// </summary>
        public void UpdateGlobalRoles(string[] roles)
        {
            _globalRoles.Clear();
            if (roles == null)
                return;
            foreach (string r in roles)
            {
                if (!string.IsNullOrEmpty(r))
                    _globalRoles.Add(r);
            }
        }

        public void UpdateProfile(Dictionary<string, object> dic)
        {
            // Created on first call and then updated in place, so components holding this profile
            // instance keep seeing current data.
            if (_profile == null)
            {
                _profile = new UserProfile(dic);
            }
            else
            {
                _profile.UpdateData(dic);
            }

            onProfileUpdated?.Invoke();
        }

        public void UpdateAvatar(Dictionary<string, object> dic)
        {
            if (_avatar == null)
            {
                _avatar = new UserAvatar(dic);
            }
            else
            {
                _avatar.UpdateData(dic);
            }

            onAvatarUpdated?.Invoke();
        }

        public void UpdateEnergySettings(Dictionary<string, object> dic)
        {
            if (_energySettings == null)
            {
                _energySettings = new UserEnergySettings(dic);
            }
            else
            {
                _energySettings.UpdateData(dic);
            }

            onEnergySettingsUpdated?.Invoke();
        }

        /// <summary>
        /// Same create-or-refresh pattern as the lists below; unlike the profile-style updates,
        /// none of these raises an event.
        /// </summary>
        public void UpdateDocuments(List<object> list)
        {
            if (_docs == null)
            {
                _docs = new UserDocuments(list);
            }
            else
            {
                _docs.Refresh(list);
            }
        }

        public void UpdateEstablishmentDocuments(List<object> list)
        {
            if (_establishmentDocs == null)
            {
                _establishmentDocs = new EstablishmentDocuments(list);
            }
            else
            {
                _establishmentDocs.Refresh(list);
            }
        }

        public void UpdateTags(List<object> tagList, List<object> categoryList)
        {
            if (_tags == null)
            {
                _tags = new UserTags(tagList, categoryList);
            }
            else
            {
                _tags.Refresh(tagList, categoryList);
            }
        }

        public void UpdateTodoLists(List<object> list)
        {
            if (_todoLists == null)
            {
                _todoLists = new UserTodoLists(list);
            }
            else
            {
                _todoLists.Refresh(list);
            }
        }

        public void UpdateTodoTemplates(List<object> list)
        {
            if (_todoTemplates == null)
            {
                _todoTemplates = new UserTodoTemplates(list);
            }
            else
            {
                _todoTemplates.Refresh(list);
            }
        }

        public void UpdateAmbianceAssets(List<object> list)
        {
            if (_ambianceAssets == null)
            {
                _ambianceAssets = new AmbianceAssets(list);
            }
            else
            {
                _ambianceAssets.Refresh(list);
            }
        }

        public void UpdateAmbiances(List<object> list)
        {
            if (_ambiances == null)
            {
                _ambiances = new Ambiances(list);
            }
            else
            {
                _ambiances.Refresh(list);
            }
        }
        
        /// <summary>
        /// The network failure path and a null result both leave all cached user data as it was.
        /// </summary>
        public IEnumerator FetchUserDataEnum()
        {
            WebServices.WebServiceApiGetMe ws = new WebServices.WebServiceApiGetMe(token);
            yield return ws.Run();
            if (ws.hasFailed)
                yield break;

            Dictionary<string, object> dic = ws.GetResultAsDic();
            if (dic != null)
            {
                UpdateData(dic);
            }
        }

        /// <summary>
        /// The two requests run one after the other. A failed one passes null, and UserTags.Refresh
        /// then treats every cached item of that kind as deleted, raising onTagDeleted for each
        /// dropped tag.
        /// </summary>
        public IEnumerator FetchTagsEnum()
        {
            List<object> tagList = null;
            List<object> catList = null;

            WebServices.WebServiceApiTagsGet wsTag = new WebServices.WebServiceApiTagsGet(token);
            yield return wsTag.Run();
            if (!wsTag.hasFailed)
            {
                tagList = wsTag.GetResultAsList();
            }

            WebServices.WebServiceApiTagsCategoriesGet wsCat = new WebServices.WebServiceApiTagsCategoriesGet(token);
            yield return wsCat.Run();
            if (!wsCat.hasFailed)
            {
                catList = wsCat.GetResultAsList();
            }

            UpdateTags(tagList, catList);
        }
        
        /// <summary>
        /// The lists and templates requests are independent: a failure in the first does not stop
        /// the second, and each cache is updated only from its own successful result.
        /// </summary>
        public IEnumerator FetchTodoListsEnum()
        {
            WebServices.WebServiceApiTodoGetLists wsLists = new WebServices.WebServiceApiTodoGetLists(token, true);
            yield return wsLists.Run();
            if (!wsLists.hasFailed)
            {
                UpdateTodoLists(wsLists.GetResultAsList());
            }

            WebServices.WebServiceApiTodoGetTemplates wsTemplates = new WebServices.WebServiceApiTodoGetTemplates(token, true);
            yield return wsTemplates.Run();
            if (!wsTemplates.hasFailed)
            {
                UpdateTodoTemplates(wsTemplates.GetResultAsList());
            }
        }

        public IEnumerator FetchDocumentsEnum()
        {
            WebServices.WebServiceApiDocumentGetList ws = new WebServices.WebServiceApiDocumentGetList(token);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                UpdateDocuments(ws.GetResultAsList());
            }
        }

        public IEnumerator FetchEstablishmentDocumentsEnum()
        {
            WebServices.WebServiceApiEstablishmentsGetMyDocuments ws = new WebServices.WebServiceApiEstablishmentsGetMyDocuments(token);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                UpdateEstablishmentDocuments(ws.GetResultAsList());
            }
        }

        public IEnumerator FetchAmbianceAssetsEnum()
        {
            // The second argument is passed as null here.
            WebServices.WebServiceApiAmbianceAssetGetList ws = new WebServices.WebServiceApiAmbianceAssetGetList(token, null);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                UpdateAmbianceAssets(ws.GetAssets());
            }
        }

        public IEnumerator FetchAmbiancesEnum()
        {
            WebServices.WebServiceApiAmbianceGetList ws = new WebServices.WebServiceApiAmbianceGetList(token);
            yield return ws.Run();
            if (!ws.hasFailed)
            {
                UpdateAmbiances(ws.GetAmbiances());
            }
        }

        /// <summary>
        /// Must run while the session is still valid, because the push-disable request and the auth
        /// logout both need the current token.
        /// </summary>
        public void Logout()
        {
            // Désactiver le device côté serveur AVANT de couper la session.
            DisablePush();
            // Forgetting the registered token lets RegisterPushDeviceEnum send a fresh
            // registration after the next login.
            _pushRegisteredToken = null;
            NotificationsManager.CancelAllLocal();

            // Réinitialiser le calendrier favori du compte.
            AppManager.instance?.calendarManager?.SetAccount(0);

            // StartCoroutine runs DisablePushEnum up to its first yield immediately, so the
            // disable request is already built with the current token before LogoutEnum starts.
            if (AppManager.instance != null && AppManager.instance.authManager != null)
            {
                StartCoroutine(AppManager.instance.authManager.LogoutEnum());
            }

            // Cached data is wiped synchronously, while the auth logout coroutine may still be in
            // progress.
            ClearCachedData();

            // Only these three events lose their subscribers; the other two events keep theirs.
            onProfileUpdated = null;
            onAvatarUpdated = null;
            onEnergySettingsUpdated = null;

            // Makes the home menu behave as on a first opening the next time it is shown.
            Menus.MenuHome.s_firstOpening = true;
        }

        /// <summary>
        /// Resets every user field to its default value without touching events, the auth session
        /// or push state. Afterwards the object getters return null, not empty objects.
        /// </summary>
        public void ClearCachedData()
        {
            _userId = 0;
            _email = null;
            _profile = null;
            _avatar = null;
            _docs = null;
            _establishmentDocs = null;
            _energySettings = null;
            _tags = null;
            _todoLists = null;
            _todoTemplates = null;
            _ambianceAssets = null;
            _ambiances = null;
            _establishment = null;
            _wellnessConsent = null;
            _globalRoles.Clear();
            _isAdmin = false;
            _isDeveloper = false;
            _phone = null;
            _phoneVerified = false;
            _smsConsent = false;
        }

        public void DeleteAccount()
        {
            StartCoroutine(DeleteAccountEnum());
        }

        private IEnumerator DeleteAccountEnum()
        {
            // The app stays locked for the whole request and is unlocked before the result is
            // examined, so neither branch leaves it locked.
            AppManager.instance.Lock(true);
            WebServices.WebServiceApiDeleteAccount ws = new WebServices.WebServiceApiDeleteAccount(token);
            yield return ws.Run();
            AppManager.instance.Unlock();
            if (!ws.hasFailed)
            {
                // Logout is called before the login menu opens, so the menu starts with cleared
                // user data.
                Logout();
                AppManager.instance.menuManager.GetMenu<Menus.MenuLogin>(Menus.MenuId.MenuLogin).Open();
            }
            else
            {
                // En cas d'échec, on reste connecté et on affiche un popup
                // d'erreur (code + apiError journalisés pour le support).
                Debug.LogWarning($"[UserManager] DeleteAccount failed: code={ws.errorCode} apiError={ws.apiError}");
                // OpenPopup can return null, in which case the failure is only logged.
                var popup = AppManager.instance.popupManager.OpenPopup<Popups.PopupInfo>(Popups.PopupManager.PopupId.Info);
                if (popup != null)
                {
                    popup.SetTitle(ExternalTools.LangManager.L.Get("PopupConfirm_DeleteAccount_Title"));
                    popup.SetBody(LocText.GetOr("PopupConfirm_DeleteAccount_Error",
                                                "La suppression du compte n'a pas abouti. Vérifie ta connexion et réessaie."));
                }
            }
        }

        // ---------- Push notifications ----------
        // Enregistre le token FCM auprès du backend pour que le serveur
        // puisse router les alarmes pour cet utilisateur. No-op dans l'éditeur,
        // sans session, en démo ou sans token FCM (ou s'il est déjà enregistré).
        public void RegisterPushDevice()
        {
            StartCoroutine(RegisterPushDeviceEnum());
        }

        /// <summary>
        /// Returns early, without a request, in the editor, without an access token or auth
        /// manager, in a demo session, without an FCM token, or when this same FCM token was
        /// already registered.
        /// </summary>
        public IEnumerator RegisterPushDeviceEnum()
        {
            if (Application.isEditor) yield break;
            var auth = AppManager.instance != null ? AppManager.instance.authManager : null;
            if (string.IsNullOrEmpty(token) || auth == null || auth.isDemoSession) yield break;

            string fcm = AppManager.instance.firebaseManager.fcmToken;
            if (string.IsNullOrEmpty(fcm)) yield break;
            if (fcm == _pushRegisteredToken) yield break;

            // For example, an iOS build sends "ios", an Android build "android", and any other
            // platform "unknown".
            string platform = AppManager.IS_IOS ? "ios" : (AppManager.IS_ANDROID ? "android" : "unknown");
            string deviceId = AppManager.instance.firebaseManager.deviceId;
            // Culture name of the device, for example "fr-FR"; the timezone below is a fixed value
            // rather than read from the device.
            string locale = CultureInfo.CurrentCulture.Name;

            WebServices.WebServiceApiPushRegister ws = new WebServices.WebServiceApiPushRegister(
                token: token,
                appVersion: Application.version,
                deviceId: deviceId,
                fcmToken: fcm,
                locale: locale,
                platform: platform,
                timezone: "Europe/Paris"
            );
            yield return ws.Run();
            // The token is remembered only after success, so a failed registration is retried on
            // the next call.
            if (!ws.hasFailed)
                _pushRegisteredToken = fcm;
        }

        public void DisablePush()
        {
            StartCoroutine(DisablePushEnum());
        }

        /// <summary>
        /// The backend request result is ignored. Without a device id nothing is sent.
        /// </summary>
        private IEnumerator DisablePushEnum()
        {
            string deviceId = AppManager.instance.firebaseManager.deviceId;
            if (string.IsNullOrEmpty(deviceId)) yield break;
            WebServices.WebServiceApiPushDisable ws = new WebServices.WebServiceApiPushDisable(token, null, deviceId);
            // Échec silencieux.
            yield return ws.Run();
        }
    }
} // namespace App.Managers
