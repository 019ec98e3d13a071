/*
 * Drives a profile-editing popup with three tab pages: personal details with photo and pronoun,
 * establishment and campus, and phone reachability. Awake wires listeners and builds the fixed
 * dropdowns. Start builds the tabs and calls LoadUserData, which fills the fields from
 * AppManager.instance.userManager and starts the establishment fetch. Saving runs as one coroutine
 * chain: an optional picture upload, then the profile request, then an establishment PATCH and /me
 * refetch only when the selection changed, and finally the local snapshot update through
 * SaveUserData. The phone section runs on its own: send a code, verify it, then toggle SMS
 * consent, with a shared busy flag that blocks overlapping requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.UI;
using App.WebServices;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.App.Menus;
using ExternalTools.Common.Tools;
using Unity.Samples.Controls;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Awake and OnDestroy override the Popup versions and call the base ones; ClosePopup, called
    /// after a full save, is inherited.
    /// </summary>
    public class PopupProfile : Popup
    {
        /// <summary>
        /// Values 0 to 2 double as indices into _pages and, through ToString, as the tab ids given
        /// to the scroll tab, so reordering them changes which page each tab shows.
        /// </summary>
        public enum ProfileTab { Personal, Etablissement, Joignabilite }

        // Order matches the pronoun dropdown options.
        private static readonly string[] GENDER_KEYS = new string[]
        {
            "she", "he", "they", "other", "prefer_not_to_say"
        };
        
        /// <summary>
        /// The buttons, text inputs, _birthday, _scrollTab, _pages and _info are used without null
        /// checks, so they must be assigned in the inspector; _genreInput and _picture are
        /// null-checked where they are read.
        /// </summary>
        [Header("PopupProfile")]
        [SerializeField] private ScrollBase     _scrollTab;
        /// <summary>
        /// One page per ProfileTab value, in enum order; ShowPage activates the entry whose index
        /// equals the tab's numeric value.
        /// </summary>
        [SerializeField] private GameObject[]   _pages;
        [SerializeField] private Button         _photoButton;
        [SerializeField] private Button         _galleryButton;
        [SerializeField] private Button         _validButton;
        [SerializeField] private TMP_InputField _pseudoInput;
        [SerializeField] private TMP_InputField _firstnameInput;
        [SerializeField] private TMP_InputField _lastnameInput;
        [SerializeField] private TMP_InputField _genreInput;          // custom pronoun text
        [SerializeField] private FieldLabeledDate _birthday;
        [SerializeField] private TMP_InputField _universityInput;
        [SerializeField] private TMP_InputField _formationInput;
        [SerializeField] private TMP_InputField _hobbiesInput;
        [SerializeField] private RawImage       _picture;
        [SerializeField] private TextMeshProUGUI _info;

        /// <summary>
        /// These four references are null-checked at each use, so the popup still runs with any of
        /// them left empty.
        /// </summary>
        [Header("PopupProfile — PR3 dropdowns")]
        [SerializeField] private MultiSelectDropdown _genderDropdown;
        [SerializeField] private GameObject          _pronounCustomRoot;    // visible when gender dropdown == "other"
        [SerializeField] private MultiSelectDropdown _establishmentDropdown;
        [SerializeField] private MultiSelectDropdown _campusDropdown;

        /// <summary>
        /// Each of these is null-checked before use as well.
        /// </summary>
        [Header("PopupProfile — Phone & SMS reachability (Phase 1)")]
        [SerializeField] private TMP_InputField _phoneInput;
        [SerializeField] private Button _sendCodeButton;
        [SerializeField] private GameObject _codeRoot;
        [SerializeField] private TMP_InputField _codeInput;
        [SerializeField] private Button _verifyButton;
        [SerializeField] private Toggle _smsConsentToggle;
        [SerializeField] private TextMeshProUGUI _phoneStatusLabel;

        /// <summary>
        /// Square texture from the camera or gallery that has not been uploaded yet. A non-null
        /// value makes a save upload it first, and it also stops a late avatar download from
        /// replacing the preview. It is cleared after a successful upload.
        /// </summary>
        private Texture2D   _currentTex         = null;
        /// <summary>
        /// Establishments from the last successful fetch; establishment dropdown index i maps to
        /// entry i - 1, because index 0 is the 'none' option.
        /// </summary>
        private List<UserEstablishment> _establishmentsList = new List<UserEstablishment>();
        private bool        _establishmentPatchFailed = false;  // "▲ ÉTABLISSEMENTS" — set inside coroutines, read after `yield return`
        /// <summary>
        /// Server-relative avatar path: it is appended to a fixed base address for download and
        /// sent as is in the profile and avatar updates. A successful upload replaces it with the
        /// response url.
        /// </summary>
        private string      _pictureUrl;
        /// <summary>
        /// Kept in step with the date field by OnBirthdayChanged; it starts as the current date
        /// until a loaded profile replaces it.
        /// </summary>
        private DateTime    _birthDate;
        /// <summary>
        /// Null means no establishment; otherwise it is an element of _establishmentsList, and its
        /// campuses fill the campus dropdown.
        /// </summary>
        private UserEstablishment _selectedEstablishment = null;
        private bool        _establishmentPickerReady = false; // skip reconciliation until fetch resolved
        private bool        _pictureUploadFailed = false;      // "▲ PHOTO" — a failed upload aborts the save (no half-save)

        // ── Phone & SMS state ──
        private bool _phoneVerified = false;
        /// <summary>
        /// True while a send, verify or consent request runs. The handlers return early while it is
        /// set, and SetPhoneBusy disables the controls.
        /// </summary>
        private bool _phoneBusy = false;
        /// <summary>
        /// Normalized number from the stored profile or from the last successful code send;
        /// VerifyEnum records this value as the verified phone.
        /// </summary>
        private string _phoneE164 = null;

        // ---------------------------------------------------------------------
        #region Init
        protected override void Awake()
        {
            base.Awake();

            _photoButton.onClick.AddListener(OnPictureClicked);
            _galleryButton.onClick.AddListener(OnGalleryClicked);
            _validButton.onClick.AddListener(OnValidClicked);
            _pseudoInput.onValueChanged.AddListener(OnTextChanged);
            
            // _birthDate is set before SetValue so the date field starts on today; LoadUserData
            // later replaces it with the profile's date.
            _birthDate = DateTime.Now;
            _birthday.onValueChanged.AddListener(OnBirthdayChanged);
            // The calendar the date field opens is parented under the popup manager's root.
            _birthday.CalendarParentRoot = AppManager.instance.popupManager.popupRoot;
            _birthday.SetValue(_birthDate.Day, _birthDate.Month, _birthDate.Year);
            
            _info.text = string.Empty;

            // Pronoun dropdown: single-select, 5 fixed options. The "other"
            // option toggles the free-text input underneath.
            InitGenderDropdown();
            // Establishment + campus dropdowns: single-select for establishment,
            // multi-select for campus. Campus options come from the selected
            // establishment's campuses list.
            InitEstablishmentDropdown();

            // Phone & SMS (Phase 1).
            if (_sendCodeButton != null) _sendCodeButton.onClick.AddListener(OnSendCodeClicked);
            if (_verifyButton != null) _verifyButton.onClick.AddListener(OnVerifyClicked);
            if (_smsConsentToggle != null) _smsConsentToggle.onValueChanged.AddListener(OnSmsConsentChanged);
        }

        private void InitGenderDropdown()
        {
            // Without a dropdown, GetSelectedGenderKey reads the gender straight from the
            // free-text input.
            if (_genderDropdown == null) return;

            _genderDropdown.multiSelect = false; // pronouns are mutually exclusive

            // Option i is the localized label for GENDER_KEYS[i], so the dropdown value and the
            // key index are the same number.
            var options = new List<MultiSelectDropdown.OptionData>();
            foreach (var key in GENDER_KEYS)
            {
                options.Add(new MultiSelectDropdown.OptionData
                {
                    text = LangManager.L.Get("PopupProfil_Pronoun_" + key),
                });
            }
            _genderDropdown.options = options;
            _genderDropdown.onValueChanged.AddListener(OnGenderDropdownChanged);

            // Custom pronoun row hidden by default.
            if (_pronounCustomRoot != null) _pronounCustomRoot.SetActive(false);
        }

        private void OnGenderDropdownChanged(int _)
        {
            // The index argument is unused; UpdateCustomPronounVisibility reads the key back from
            // the dropdown.
            UpdateCustomPronounVisibility();
        }

        private void UpdateCustomPronounVisibility()
        {
            if (_pronounCustomRoot != null)
                _pronounCustomRoot.SetActive(GetSelectedGenderKey() == "other");
        }

        private void InitEstablishmentDropdown()
        {
            if (_establishmentDropdown != null)
            {
                // Establishment is single-select, so its value is one index. Campus is
                // multi-select, so its values list can hold several indices.
                _establishmentDropdown.multiSelect = false;
                _establishmentDropdown.onValueChanged.AddListener(OnEstablishmentDropdownChanged);
            }
            if (_campusDropdown != null)
            {
                _campusDropdown.multiSelect = true;
            }
        }

        private void Start()
        {
            // One tab element per ProfileTab, with the enum name as id and a localized label keyed
            // on that name.
            var entities = new List<IScrollElem>();
            foreach (ProfileTab tab in Enum.GetValues(typeof(ProfileTab)))
            {
                var id    = tab.ToString();
                var label = LangManager.L.Get("PopupProfil_Tab_" + id);
                entities.Add(new ScrollTabElem(id, label, null));
            }
            _scrollTab.InitElems(entities, OnClickTabElem);
            // Personal is marked selected and also shown explicitly, so the first page matches the
            // highlighted tab.
            _scrollTab.SetElemSelected(ProfileTab.Personal.ToString(), false);
            ShowPage(ProfileTab.Personal);
            
            // Runs after the tab and dropdown setup, so the loaded values land in controls that
            // are already built.
            LoadUserData();
        }

        protected override void OnDestroy()
        {
            // Each listener added in Awake is removed before the base teardown; the optional ones
            // keep the same null checks as when they were added.
            _photoButton.onClick.RemoveListener(OnPictureClicked);
            _galleryButton.onClick.RemoveListener(OnGalleryClicked);
            _validButton.onClick.RemoveListener(OnValidClicked);
            _pseudoInput.onValueChanged.RemoveListener(OnTextChanged);
            _birthday.onValueChanged.RemoveListener(OnBirthdayChanged);
            if (_genderDropdown != null)
                _genderDropdown.onValueChanged.RemoveListener(OnGenderDropdownChanged);
            if (_establishmentDropdown != null)
                _establishmentDropdown.onValueChanged.RemoveListener(OnEstablishmentDropdownChanged);
            if (_sendCodeButton != null) _sendCodeButton.onClick.RemoveListener(OnSendCodeClicked);
            if (_verifyButton != null) _verifyButton.onClick.RemoveListener(OnVerifyClicked);
            if (_smsConsentToggle != null) _smsConsentToggle.onValueChanged.RemoveListener(OnSmsConsentChanged);

            base.OnDestroy();
        }
        #endregion

        // ---------------------------------------------------------------------
        #region Popup functions
        private void LoadUserData()
        {
            // Without a profile, the text fields keep their inspector values and _birthDate stays
            // at today.
            UserProfile profile = AppManager.instance.userManager.profile;
            if(profile != null)
            {
                _pseudoInput.text = profile.Pseudo;
                _firstnameInput.text = profile.FirstName;
                _lastnameInput.text = profile.LastName;
                _universityInput.text = profile.University;
                _formationInput.text = profile.Formation;
                _hobbiesInput.text = profile.Hobbies;
                _birthDate = profile.BirthDate;
                _birthday.SetValue(_birthDate.Day, _birthDate.Month, _birthDate.Year);
                ApplyGenderToDropdown(profile.Gender);
            }
            UserAvatar avatar = AppManager.instance.userManager.avatar;
            if(avatar != null)
            {
                _pictureUrl = avatar.AvatarUrl;
                // The avatar's UpdatedAt is passed to LoadTexture along with the path.
                LoadTextureFromUrl(_pictureUrl, avatar.UpdatedAt);
            }
            
            // The establishment list arrives later; until ApplyEstablishmentsToDropdown runs,
            // _establishmentPickerReady stays false and saving skips the establishment PATCH.
            StartCoroutine(LoadEstablishmentsEnum());

            // Phone & SMS state from the user manager.
            LoadPhoneState();
        }

        // Map known legacy values to the canonical key; unknown strings are
        // kept as custom pronoun text.
        private void ApplyGenderToDropdown(string genderKey)
        {
            if (_genderDropdown == null) return;

            string raw = genderKey ?? string.Empty;
            // Traces: null or blank becomes 'prefer_not_to_say' at index 4. 'male' maps to 'he' at
            // index 1 and clears the custom text. 'other' selects index 3 and puts 'other' in the
            // custom text. An unknown string such as 'xyz' maps to null and takes the else branch
            // below.
            string mapped = string.IsNullOrWhiteSpace(raw) ? "prefer_not_to_say" : MapLegacyGender(raw);

            int genderIdx = mapped != null ? Array.IndexOf(GENDER_KEYS, mapped) : -1;
            if (genderIdx >= 0)
            {
                // SetValueWithoutNotify skips OnGenderDropdownChanged, which is why visibility is
                // refreshed explicitly at the end.
                _genderDropdown.SetValueWithoutNotify(genderIdx);
                if (_genreInput != null)
                    _genreInput.text = (mapped == "other") ? raw : string.Empty;
            }
            else
            {
                // Custom free-text gender: open the custom row pre-filled.
                int customIdx = Array.IndexOf(GENDER_KEYS, "other");
                // Falls back to index 0 only if 'other' were absent from GENDER_KEYS.
                _genderDropdown.SetValueWithoutNotify(customIdx >= 0 ? customIdx : 0);
                if (_genreInput != null)
                    _genreInput.text = raw;
            }

            UpdateCustomPronounVisibility();
        }

        private static string MapLegacyGender(string raw)
        {
            // Returns the current key for 'male', 'female' and 'unspecified', the key itself for
            // current keys, and null for anything else, which the caller treats as free text;
            // matching is exact and case-sensitive.
            switch (raw)
            {
                case "male":        return "he";
                case "female":      return "she";
                case "unspecified": return "prefer_not_to_say";
                case "she":
                case "he":
                case "they":
                case "other":
                case "prefer_not_to_say":
                    return raw;
                default:
                    return null; // custom string
            }
        }

        private string GetSelectedGenderKey()
        {
            if (_genderDropdown == null)
                return _genreInput != null ? _genreInput.text : null;
            int sel = _genderDropdown.value;
            // An index outside GENDER_KEYS falls back to the first key, 'she'.
            if (sel < 0 || sel >= GENDER_KEYS.Length) return GENDER_KEYS[0];
            return GENDER_KEYS[sel];
        }

        // Submit value: if dropdown = "other" and the custom input has text, ship
        // that text; otherwise ship the canonical dropdown key.
        private string GetGenderValueForSubmit()
        {
            string key = GetSelectedGenderKey();
            // With 'other' and blank custom text, the key 'other' itself is submitted; non-blank
            // custom text is sent trimmed.
            if (key == "other" && _genreInput != null && !string.IsNullOrWhiteSpace(_genreInput.text))
                return _genreInput.text.Trim();
            return key;
        }
        private async void LoadTextureFromUrl(string url, DateTime updatedAt)
        {
            if(_picture != null && !string.IsNullOrEmpty(url))
            {
                // Appends the avatar path to a fixed base address and lets the sprite manager load
                // it with the UpdatedAt stamp.
                Texture tex = await AppManager.instance.spriteManager.LoadTexture("https://api.profile-service.example" + url, updatedAt);
                // After the await, the popup may be destroyed (Unity's == reports destroyed
                // objects as null) or a new photo may have been picked; in either case the
                // downloaded texture is dropped.
                if (this == null || _picture == null || _currentTex != null) return;
                _picture.texture = tex;
            }
        }
        private void SaveUserData()
        {
            // On récupère les infos pas modifiées dans la popup
            string emotions = null;
            string canTalk = null;
            string calendar = null;
            UserProfile profile = AppManager.instance.userManager.profile;
            if(profile != null)
            {
                canTalk = profile.CanTalk;
                emotions = profile.Emotions;
                calendar = profile.Calendar;
            }
            
            // On enregistre l'avatar
            var dicAvatar = new Dictionary<string, object>();
            // Records the current avatar path, stamped with the current UTC time.
            dicAvatar.Add("url", _pictureUrl);
            dicAvatar.Add("updated_at", AppManager.ConvertDateToString(DateTime.UtcNow));
            AppManager.instance.userManager.UpdateAvatar(dicAvatar);
            
            // On crée le dictionnaire pour stocker les informations modifiées
            var dic = new Dictionary<string, object>();
            // Same values as the server request in UpdateProfileEnum, handed here to the local
            // user manager.
            dic.Add("pseudo", _pseudoInput.text);
            dic.Add("firstname", _firstnameInput.text);
            dic.Add("lastname", _lastnameInput.text);
            dic.Add("birthdate", AppManager.ConvertDateToString(_birthDate));
            dic.Add("gender", GetGenderValueForSubmit());
            dic.Add("university", _universityInput.text);
            dic.Add("formation", _formationInput.text);
            dic.Add("hobbies", _hobbiesInput.text);
            dic.Add("emotion", emotions);
            dic.Add("calendar", calendar);
            dic.Add("avatar_url", _pictureUrl);
            dic.Add("can_talk", canTalk);

            AppManager.instance.userManager.UpdateProfile(dic);
        }

        private void ShowPage(ProfileTab tab)
        {
            // Example: Etablissement has value 1, so only _pages[1] is active; any pages beyond
            // the enum count stay hidden.
            var count = _pages.Length;
            for (var i = 0; i < count; i++)
                _pages[i].SetActive(i == (int)tab);
        }

        private void OnClickTabElem(IScrollElem elem)
        {
            // Ids are the enum names set in Start; parsing ignores case, and an id that fails to
            // parse leaves the current page shown.
            if (Enum.TryParse(elem.id, true, out ProfileTab tab))
                ShowPage(tab);
        }

        private void OnPictureClicked()
        {
            // The photo is cropped square and shown at once; it is uploaded only when the user
            // saves.
            AppManager.TakePhoto((tex)=>{
                _currentTex = TextureTools.MakeSquare(tex);
                _picture.texture = _currentTex;
            });
        }
        
        private void OnGalleryClicked()
        {
            // Same flow as the camera: the chosen image replaces any earlier pending one.
            AppManager.GetPhotoFromGallery((tex) =>{
                _currentTex = TextureTools.MakeSquare(tex);
                _picture.texture = _currentTex;
            });
        }

        private void OnTextChanged(string text)
        {
            // Editing the pseudo clears any earlier message, such as the missing-pseudo or
            // pseudo-taken notice.
            _info.text = string.Empty;
        }
        
        private void OnBirthdayChanged(FieldLabeledDate field, int day, int month, int year)
        {
            // Builds a date at midnight; both save paths format this value.
            _birthDate = new DateTime(year, month, day);
            Debug.Log("OnBirthdayChanged " + _birthDate.ToString());
        }
        #endregion
        
        // ---------------------------------------------------------------------
        #region Save
        private IEnumerator UploadPicture(Texture2D tex)
        {
            // Reset first so a failure from an earlier attempt does not linger; a null texture
            // leaves it false and uploads nothing.
            _pictureUploadFailed = false;
            if(tex == null) yield break;

            // Sends the texture with the user's token; on success, the response's 'url' entry
            // becomes the new _pictureUrl.
            WebServiceApiMediaAvatar ws = new WebServiceApiMediaAvatar(AppManager.instance.userManager.token, tex);
            yield return ws.Run();
            string url = null;
            if(!ws.hasFailed)
            {
                var resp = ws.GetResultAsDic();
                url = resp?.GetValueString("url");
            }
            // When the upload fails the profile must NOT be saved without the
            // picture — flag it so UpdateProfileEnum can abort and tell the user.
            if(string.IsNullOrEmpty(url))
            {
                _pictureUploadFailed = true;
                yield break;
            }
            _pictureUrl = url; // On récupère l'url de l'avatar
        }
        
        private void OnValidClicked()
        {
            // Only the pseudo is required.
            if(string.IsNullOrEmpty(_pseudoInput.text))
            {
                _info.text = LangManager.L.Get("PopupProfil_Error_NoPseudo");
                return;
            }
            
            // The save runs as a coroutine so each request can be awaited with yield return.
            StartCoroutine(UpdateProfileEnum());
        }

        private IEnumerator UpdateProfileEnum()
        {
            // Locks the app UI for the whole sequence; each exit path below unlocks it before
            // showing a message.
            AppManager.instance.Lock(this);
            if(_currentTex != null)
            {
                // The upload runs first because the profile request must carry the new _pictureUrl
                // it sets.
                yield return UploadPicture(_currentTex);

                // Stop here on failed upload — saving the rest of the profile
                // would silently drop the picture.
                if (_pictureUploadFailed)
                {
                    AppManager.instance.Unlock(this);
                    _info.text = LocText.GetOr("PopupProfil_Error_Photo",
                        "La photo n'a pas pu être envoyée. Vérifie ta connexion et réessaie.");
                    yield break;
                }

                // Caches the local texture under the new path, then clears the pending texture so
                // a retry after a later failure does not upload it again.
                AppManager.instance.spriteManager.SaveTexture(_pictureUrl, DateTime.UtcNow, _currentTex);
                _currentTex = null;
            }
            // Read-only profile fields are passed through unchanged, or null when no profile is
            // loaded.
            UserProfile profile = AppManager.instance.userManager.profile;
            var emo  = profile != null ? profile.Emotions : null;
            var talk = profile != null ? profile.CanTalk : null;
            var cal  = profile != null ? profile.Calendar : null;
            WebServiceApiProfile ws = new WebServiceApiProfile(
                AppManager.instance.userManager.token,
                _pseudoInput.text,
                AppManager.ConvertDateToString(_birthDate),
                _firstnameInput.text,
                _lastnameInput.text,
                _pictureUrl,
                GetGenderValueForSubmit(),
                _universityInput.text,
                _formationInput.text,
                _hobbiesInput.text,
                emo, cal, talk);
            yield return ws.Run();

            // Reset before the optional PATCH; it stays false when the profile request failed or
            // the PATCH was skipped.
            _establishmentPatchFailed = false;
            // The establishment PATCH runs only after the profile request succeeded.
            if (!ws.hasFailed)
                yield return PatchEstablishmentEnum();

            AppManager.instance.Unlock(this);

            // Outcomes in order: profile saved but establishment failed keeps the popup open with
            // an error; full success closes it; 409 means the pseudo is taken; any other failure
            // shows the service's explicit error. Local data is updated only when the profile
            // request succeeded.
            if (!ws.hasFailed && _establishmentPatchFailed)
            {
                // Local profile snapshot is still updated (avatar/pseudo/etc.),
                // so just surface the partial failure and keep the popup open.
                SaveUserData();
                _info.text = LangManager.L.Get("Global_Error") + " " +
                    LocText.GetOr("PopupProfil_Error_EstablishmentNotSaved",
                        "L'établissement et le campus n'ont pas été enregistrés.");
            }
            else if (!ws.hasFailed)
            {
                SaveUserData();
                ClosePopup();
            }
            else if (ws.errorCode == 409)
            {
                _info.text = LangManager.L.Get("PopupProfil_Error_PseudoTaken");
            }
            else
            {
                _info.text = LangManager.L.Get("Global_Error") + " " + ws.errorExplicit;
            }
        }
        #endregion

        // ---------------------------------------------------------------------
        #region Establishments / campuses
        private IEnumerator LoadEstablishmentsEnum()
        {
            // Public request without a token. A failed fetch leaves the list and dropdown as they
            // were, and the picker stays not ready.
            WebServiceApiPublicGetEstablishments ws = new WebServiceApiPublicGetEstablishments();
            yield return ws.Run();
            if(ws.hasFailed) yield break;

            // Cleared only after a successful response; items that are not dictionaries are
            // skipped.
            _establishmentsList.Clear();
            var resp = ws.GetResultAsDic();
            var rawItems = resp.GetValueList("items");
            if (rawItems != null)
            {
                foreach (var raw in rawItems)
                {
                    if (raw is Dictionary<string, object> d)
                        _establishmentsList.Add(new UserEstablishment(d));
                }
            }
            int firstCampusCount = _establishmentsList.Count > 0 ? _establishmentsList[0].campuses.Count : 0;
            Debug.Log($"[PopupProfile] establishments fetched: {_establishmentsList.Count}, first.campuses={firstCampusCount}");
            ApplyEstablishmentsToDropdown();
        }

        // Pick the dropdown index of the user's current establishment, default
        // to "Aucun" (index 0) if no match.
        private void ApplyEstablishmentsToDropdown()
        {
            // Without an establishment dropdown, the picker never becomes ready, so saving never
            // sends an establishment PATCH.
            if (_establishmentDropdown == null) return;

            var options = new List<MultiSelectDropdown.OptionData>();
            options.Add(new MultiSelectDropdown.OptionData
            {
                text = LangManager.L.Get("PopupProfil_Field_EstablishmentNone"),
            });
            foreach (var est in _establishmentsList)
                options.Add(new MultiSelectDropdown.OptionData { text = est.name });

            _establishmentDropdown.options = options;

            UserEstablishment current = AppManager.instance.userManager.establishment;
            // Example: with establishments of ids 4 and 9 and the user on 9, the loop stops at i =
            // 1 and idx becomes 2. No user establishment, or an id missing from the list, leaves
            // 0, the 'none' option.
            int idx = 0;
            if (current != null)
            {
                for (int i = 0; i < _establishmentsList.Count; i++)
                {
                    if (_establishmentsList[i].id == current.id)
                    {
                        idx = i + 1; // 0 is "Aucun"
                        break;
                    }
                }
            }

            // Set without notify, so OnEstablishmentDropdownChanged does not run; the selected
            // establishment and campus list are applied right here instead.
            _establishmentDropdown.SetValueWithoutNotify(idx);
            if (idx == 0)
            {
                _selectedEstablishment = null;
                ClearCampusDropdown();
            }
            else
            {
                _selectedEstablishment = _establishmentsList[idx - 1];
                ApplyCampusesToDropdown();
            }
            // Set only once the dropdowns mirror the user's data, which lets
            // PatchEstablishmentEnum proceed.
            _establishmentPickerReady = true;
        }

        private void OnEstablishmentDropdownChanged(int idx)
        {
            // Clears any error, including the establishment-not-saved notice.
            _info.text = string.Empty;

            if (idx <= 0) // "Aucun"
            {
                _selectedEstablishment = null;
                ClearCampusDropdown();
                return;
            }
            // Dropdown index idx maps to list entry idx - 1; an index past the list is ignored and
            // keeps the previous selection.
            int realIdx = idx - 1;
            if (realIdx >= _establishmentsList.Count) return;
            _selectedEstablishment = _establishmentsList[realIdx];
            ApplyCampusesToDropdown();
        }

        private void ClearCampusDropdown()
        {
            if (_campusDropdown == null) return;
            // Leaves an empty, disabled campus picker that prompts to choose an establishment
            // first; values is reset too, so PatchEstablishmentEnum finds no campus indices.
            _campusDropdown.emptyCaption = LocText.GetOr(
                "PopupProfil_Field_CampusPickEstablishment",
                "Choisis un établissement");
            _campusDropdown.options = new List<MultiSelectDropdown.OptionData>();
            _campusDropdown.values  = new List<int>();
            _campusDropdown.interactable = false;
        }

        private void ApplyCampusesToDropdown()
        {
            if (_campusDropdown == null || _selectedEstablishment == null) return;
            // An establishment without campuses reuses the cleared state but replaces the caption
            // with a no-campus message.
            if (_selectedEstablishment.campuses.Count == 0)
            {
                ClearCampusDropdown();
                _campusDropdown.emptyCaption = LocText.GetOr(
                    "PopupProfil_Field_CampusNoneAvailable",
                    "Aucun campus disponible");
                return;
            }

            var options = new List<MultiSelectDropdown.OptionData>();
            // Option 0 is 'none'; campus i of the establishment is option i + 1.
            options.Add(new MultiSelectDropdown.OptionData
            {
                text = LangManager.L.Get("PopupProfil_Field_CampusNone"),
            });
            foreach (var c in _selectedEstablishment.campuses)
                options.Add(new MultiSelectDropdown.OptionData { text = c.name });

            _campusDropdown.options = options;
            _campusDropdown.interactable = true;

            UserEstablishment current = AppManager.instance.userManager.establishment;
            Debug.Log($"[PopupProfile.Campus] preselect — current.id={current?.id}, current.campusesSelected.Count={current?.campusesSelected?.Count ?? -1}, _selectedEstablishment.id={_selectedEstablishment.id}, .campuses.Count={_selectedEstablishment.campuses.Count}");
            var preselected = new List<int>();
            // Preselection applies only when the chosen establishment is the user's saved one;
            // picking another one starts at 'none'. Example: campuses with ids 11, 12 and 13 and a
            // saved {13} give values [3].
            if (current != null && current.id == _selectedEstablishment.id)
            {
                foreach (var cSel in current.campusesSelected)
                {
                    for (int i = 0; i < _selectedEstablishment.campuses.Count; i++)
                    {
                        if (_selectedEstablishment.campuses[i].id == cSel.id)
                        {
                            preselected.Add(i + 1); // 0 is "Aucun"
                            break;
                        }
                    }
                }
            }
            // Default to "Aucun" when nothing matches.
            if (preselected.Count == 0) preselected.Add(0);

            _campusDropdown.values = preselected;
        }

        // ▲ ÉTABLISSEMENTS — skip the PATCH/refetch when neither the
        // establishment nor the campus selection actually changed.
        private bool EstablishmentSelectionChanged(int? estId, List<int> campusIds)
        {
            UserEstablishment current = AppManager.instance.userManager.establishment;
            // Nullable comparison: a null selection against a null saved establishment counts as
            // equal; any other id mismatch is a change.
            if (estId != current?.id) return true;
            var currentCampusIds = new HashSet<int>();
            if (current != null)
                foreach (var c in current.campusesSelected)
                    currentCampusIds.Add(c.id);
            // Campus ids are compared as sets, so order and duplicates are ignored. Example: saved
            // establishment 3 with {5, 7} against a submit of 3 with [7, 5] is unchanged, while 3
            // with [5] is changed.
            return !currentCampusIds.SetEquals(new HashSet<int>(campusIds));
        }

        // Runs after the profile update succeeded, so a failure here can be
        // reported without losing the other profile edits.
        // After a successful PATCH we re-fetch /me so the local cache holds a
        // full snapshot of the user.
        private IEnumerator PatchEstablishmentEnum()
        {
            // No PATCH until the establishment list has been applied, so a failed or pending fetch
            // never sends the picker's unloaded state.
            if (!_establishmentPickerReady) yield break;

            // No establishment sends a null id and, because the campus loop is skipped, an empty
            // campus list.
            int? estId = _selectedEstablishment == null ? (int?)null : _selectedEstablishment.id;
            var campusIds = new List<int>();
            if (_selectedEstablishment != null && _campusDropdown != null)
            {
                foreach (int i in _campusDropdown.values)
                {
                    // Dropdown indices shift back by one; index 0 ('none') and out-of-range
                    // indices are dropped. Example: values [0, 2] over campuses with ids 11 and 12
                    // submit [12].
                    int realIdx = i - 1;
                    if (realIdx >= 0 && realIdx < _selectedEstablishment.campuses.Count)
                        campusIds.Add(_selectedEstablishment.campuses[realIdx].id);
                }
            }

            if (!EstablishmentSelectionChanged(estId, campusIds))
            {
                Debug.Log("[PopupProfile.PatchEstablishment] inchangé — skip PATCH /me + refetch");
                yield break;
            }

            Debug.Log($"[PopupProfile.PatchEstablishment] submit — estId={estId}, campusIds=[{string.Join(",", campusIds)}]");
            WebServiceApiUserPatchMe ws = new WebServiceApiUserPatchMe(
                AppManager.instance.userManager.token,
                estId,
                campusIds
            );
            yield return ws.Run();

            // Only the PATCH result sets the flag; a failed /me refetch afterwards is not
            // reported.
            _establishmentPatchFailed = ws.hasFailed;
            if (!ws.hasFailed)
            {
                // The PATCH response is applied first, then /me is fetched and applied on top, so
                // a successful refetch leaves the fuller snapshot in the user manager.
                var patchResp = ws.GetResultAsDic();
                Debug.Log($"[PopupProfile.PatchEstablishment] response keys: {(patchResp == null ? "<null>" : string.Join(",", patchResp.Keys))}");
                if (patchResp != null)
                    AppManager.instance.userManager.UpdateData(patchResp);

                WebServiceApiGetMe wsMe = new WebServiceApiGetMe(AppManager.instance.userManager.token);
                yield return wsMe.Run();
                if (!wsMe.hasFailed)
                {
                    var meResp = wsMe.GetResultAsDic();
                    if (meResp != null)
                        AppManager.instance.userManager.UpdateData(meResp);
                }
                Debug.Log($"[PopupProfile.PatchEstablishment] post-refetch userManager.establishment?.campusesSelected.Count={AppManager.instance.userManager.establishment?.campusesSelected?.Count ?? -1}");
            }
        }
        #endregion

        // =====================================================================
        #region Phone & SMS reachability (Phase 1)

        private void LoadPhoneState()
        {
            UserManager u = AppManager.instance.userManager;
            // A missing user manager gives unverified, no number and consent off.
            _phoneVerified = u != null && u.phoneVerified;
            // Normalize returns null for a number it rejects, as OnSendCodeClicked relies on, so
            // an unusable stored number leaves _phoneE164 null.
            _phoneE164 = u != null ? PhoneE164.Normalize(u.phone) : null;
            // The input shows the stored number as saved, not the normalized form.
            if (_phoneInput != null && u != null && !string.IsNullOrEmpty(u.phone))
                _phoneInput.text = u.phone;
            if (_smsConsentToggle != null)
                _smsConsentToggle.SetIsOnWithoutNotify(u != null && u.smsConsent);
            ApplyPhoneUi();
            // A verified number shows the verified message; otherwise the status is cleared.
            SetPhoneStatus(_phoneVerified ? LangManager.L.Get("PopupProfil_Phone_Verified") : string.Empty);
        }

        // Code row hidden once the number is verified; consent editable only
        // for a verified number.
        private void ApplyPhoneUi()
        {
            // This only hides the code row; only a successful send in SendCodeEnum shows it again.
            if (_codeRoot != null && _phoneVerified) _codeRoot.SetActive(false);
            if (_smsConsentToggle != null)
                _smsConsentToggle.interactable = _phoneVerified && !_phoneBusy;
        }

        private void OnSendCodeClicked()
        {
            // Ignored while another phone request runs.
            if (_phoneBusy || _phoneInput == null) return;
            string raw = _phoneInput.text != null ? _phoneInput.text.Trim() : string.Empty;
            if (string.IsNullOrEmpty(raw))
            {
                SetPhoneStatus(LangManager.L.Get("PopupProfil_Phone_Error_Empty"));
                return;
            }
            // Reject obvious junk client-side first.
            string e164 = PhoneE164.Normalize(raw);
            if (e164 == null)
            {
                SetPhoneStatus(LangManager.L.Get("PopupProfil_Phone_Error_Invalid"));
                return;
            }
            // The normalized number, not the raw text, is sent and later stored.
            StartCoroutine(SendCodeEnum(e164));
        }

        private IEnumerator SendCodeEnum(string phone)
        {
            SetPhoneBusy(true);
            WebServiceApiUserPostPhone ws = new WebServiceApiUserPostPhone(AppManager.instance.userManager.token, phone);
            yield return ws.Run();
            // Busy is cleared before the result is handled, so every outcome re-enables the
            // controls.
            SetPhoneBusy(false);

            if (ws.hasFailed)
            {
                string key;
                // Status codes map to messages: 400 invalid number, 409 the no-SMS message, 429
                // rate limited, anything else a generic send failure.
                switch (ws.errorCode)
                {
                    case 400: key = "PopupProfil_Phone_Error_Invalid"; break;
                    case 409: key = "PopupProfil_Phone_Error_NoSms"; break;
                    case 429: key = "PopupProfil_Phone_Error_RateLimited"; break;
                    default:  key = "PopupProfil_Phone_Error_SendFailed"; break;
                }
                SetPhoneStatus(LangManager.L.Get(key));
                yield break;
            }

            // This number becomes the pending one that a successful VerifyEnum marks as verified.
            _phoneE164 = phone;
            if (_codeRoot != null) _codeRoot.SetActive(true);
            if (_codeInput != null) _codeInput.text = string.Empty;
            // The masked destination from the response fills the code-sent message, with an
            // ellipsis when none is returned.
            string masked = ws.GetToMasked();
            SetPhoneStatus(string.Format(LangManager.L.Get("PopupProfil_Phone_CodeSent"),
                string.IsNullOrEmpty(masked) ? "…" : masked));
        }

        private void OnVerifyClicked()
        {
            if (_phoneBusy || _codeInput == null) return;
            string code = _codeInput.text != null ? _codeInput.text.Trim() : string.Empty;
            if (string.IsNullOrEmpty(code))
            {
                SetPhoneStatus(LangManager.L.Get("PopupProfil_Phone_Error_CodeEmpty"));
                return;
            }
            StartCoroutine(VerifyEnum(code));
        }

        private IEnumerator VerifyEnum(string code)
        {
            SetPhoneBusy(true);
            WebServiceApiUserVerifyPhone ws = new WebServiceApiUserVerifyPhone(AppManager.instance.userManager.token, code);
            yield return ws.Run();

            // Success needs both a completed request and a verified flag in the response; any
            // other result counts as a wrong code, except 429, which reports too many tries.
            if (!ws.hasFailed && ws.GetVerified())
            {
                _phoneVerified = true;
                // Records the pending number as verified; busy is cleared before ApplyPhoneUi so
                // the consent toggle becomes interactable.
                AppManager.instance.userManager.UpdatePhoneState(_phoneE164, true, null);
                SetPhoneBusy(false);
                ApplyPhoneUi();
                SetPhoneStatus(LangManager.L.Get("PopupProfil_Phone_Verified"));
            }
            else
            {
                SetPhoneBusy(false);
                SetPhoneStatus(LangManager.L.Get(ws.errorCode == 429
                    ? "PopupProfil_Phone_Error_TooManyTries"
                    : "PopupProfil_Phone_Error_BadCode"));
            }
        }

        private void OnSmsConsentChanged(bool enabled)
        {
            // A change while busy sends no request.
            if (_phoneBusy) return;
            StartCoroutine(SetConsentEnum(enabled));
        }

        private IEnumerator SetConsentEnum(bool enabled)
        {
            SetPhoneBusy(true);
            WebServiceApiUserPutSmsConsent ws = new WebServiceApiUserPutSmsConsent(AppManager.instance.userManager.token, enabled);
            yield return ws.Run();
            SetPhoneBusy(false);

            if (ws.hasFailed)
            {
                // Revert the toggle silently (no loop: revert is not an "on" event).
                if (_smsConsentToggle != null) _smsConsentToggle.SetIsOnWithoutNotify(!enabled);
                SetPhoneStatus(LangManager.L.Get("PopupProfil_Phone_Error_ConsentFailed"));
                yield break;
            }

            // On success the user manager gets only the consent value, with null for the phone and
            // verified arguments.
            AppManager.instance.userManager.UpdatePhoneState(null, null, enabled);
            SetPhoneStatus(LangManager.L.Get(enabled ? "PopupProfil_Phone_ConsentOn" : "PopupProfil_Phone_ConsentOff"));
        }

        private void SetPhoneBusy(bool busy)
        {
            // Send and verify buttons follow the busy flag alone; the consent toggle also requires
            // a verified number.
            _phoneBusy = busy;
            if (_sendCodeButton != null) _sendCodeButton.interactable = !busy;
            if (_verifyButton != null) _verifyButton.interactable = !busy;
            if (_smsConsentToggle != null) _smsConsentToggle.interactable = _phoneVerified && !busy;
        }

        private void SetPhoneStatus(string text)
        {
            // Null text clears the label.
            if (_phoneStatusLabel != null) _phoneStatusLabel.text = text ?? string.Empty;
        }
        #endregion
    }
}
