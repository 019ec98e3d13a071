/*
 * Shows a grid of emotion toggles built from an asset list, lets the user pick emotions, and saves
 * the choice to the user profile. Awake builds the toggles in rows of three that each share a
 * ToggleGroup, then preselects the ones found in the profile. Every user change goes through
 * OnToggleChanged, which adjusts the neutral toggle, rebuilds _currentEmotions and refreshes the
 * valid button. On validation the selection is joined into a semicolon-separated string. Only if
 * it differs from the profile is the whole profile sent to the server before onValidPopup fires
 * and the popup closes.
 */
using System.Collections;
using UnityEngine;
using UI = UnityEngine.UI;
using TMPro;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using App.Managers;
using App.WebServices;
using UnityEngine.Events;
using Sprite = UnityEngine.Sprite;
using Color = UnityEngine.Color;
using System.Collections.Generic;

namespace App.Popups
{
    public class PopupEmotion : Popup
    {
        /// <summary>
        /// Id of the neutral entry. Its toggle joins no ToggleGroup, never starts a row, and is
        /// switched against all the other toggles in OnToggleChanged.
        /// </summary>
        public const string EMOTION_NONE = "None";

        // Group titles (Mood / Form / Stress) inserted before each row of 3 toggles
        // while the toggle list is built; no title beyond the last key.
        private static readonly string[] GROUP_TITLE_KEYS = new string[] { "PopupEmotion_Group_Mood", "PopupEmotion_Group_Form", "PopupEmotion_Group_Stress" };
        /// <summary>
        /// Parallel to GROUP_TITLE_KEYS and read with the same index; used when a key has no
        /// translation.
        /// </summary>
        private static readonly string[] GROUP_TITLE_FALLBACKS = new string[] { "Humeur", "Forme", "Stress" };

        [Header("PopupEmotion")]
        [SerializeField]
        private UnityEngine.UI.Button _validButton;
        [SerializeField]
        private SpriteLabelAssets _emotionAssets;
        [SerializeField]
        private SkinnedToggleIcon _togglePrefab;
        [SerializeField]
        private UnityEngine.UI.ToggleGroup _toggleGroupPrefab;
        [SerializeField]
        private GameObject _spacePrefab;
        [SerializeField]
        private Transform _toggleParentTr;
        [SerializeField]
        private TextMeshProUGUI _questionLabel;
        // Section header label. Optional; if unset, group titles are skipped.
        [SerializeField]
        private TextMeshProUGUI _groupTitleTemplate;

        public UnityEvent<PopupEmotion> onValidPopup;

        /// <summary>
        /// Ids of the toggles that are on, in toggle order. This list drives the valid button and
        /// the saved string.
        /// </summary>
        private List<string> _currentEmotions;
        /// <summary>
        /// Every toggle built in Awake, in asset-list order; each toggle's id is its asset's name.
        /// </summary>
        private List<SkinnedToggleIcon> _toggleRadioIcons;

        #region Public Methods

        /// <summary>
        /// Show a label with the given text.
        /// </summary>
        public void ShowQuestion(string question)
        {
            _questionLabel.text = question;
            _questionLabel.gameObject.SetActive(true);
        }
        #endregion

        /// <summary>
        /// Turns every toggle off and empties the selection, which also disables the valid button.
        /// Does nothing before Awake has built the list.
        /// </summary>
        public void ClearSelection()
        {
            if (_toggleRadioIcons == null)
            {
                return;
            }
            SetCurrentEmotions(new string[] { });
        }

        #region Unity Methods
        protected override void Awake()
        {
            base.Awake();
            // Create a list of emotions
            _currentEmotions = new List<string>();
            _toggleRadioIcons = new List<SkinnedToggleIcon>();
            // i counts every item, None included, so rows and group indexes follow list positions.
            int i = 0;
            UnityEngine.UI.ToggleGroup toggleGroup = null;

            foreach (var item in _emotionAssets.spriteLabelList)
            {
                // A new group and its title start at each multiple of three, unless the item there
                // is None; the items that follow join the most recent group. Example: nine
                // emotions without None give groups at i = 0, 3 and 6, with titles 0, 1 and 2.
                if (i % 3 == 0 && item.name != EMOTION_NONE)
                {
                    toggleGroup = Instantiate(_toggleGroupPrefab, _toggleParentTr);
                    AddGroupTitle(i / 3);
                }

                // Add a toggle for each emotion
                SkinnedToggleIcon toggleRadioIcon = Instantiate(_togglePrefab, _toggleParentTr);
                toggleRadioIcon.id = item.name;

                toggleRadioIcon.toggle.SetIsOnWithoutNotify(false);
                // Toggles that share a ToggleGroup allow at most one on, so the user picks at most
                // one emotion per row; the None toggle stays outside any group.
                toggleRadioIcon.toggle.group = item.name != EMOTION_NONE ? toggleGroup : null;
                // toggleRadioIcon is declared inside the loop, so each lambda reports its own
                // toggle's id.
                toggleRadioIcon.toggle.onValueChanged.AddListener((bool isOn) => { OnToggleChanged(toggleRadioIcon.id, isOn); });
                toggleRadioIcon.label.text = LangManager.L.Get(item.label);
                toggleRadioIcon.image.sprite = item.sprite;
                toggleRadioIcon.image.color = item.color;
                _toggleRadioIcons.Add(toggleRadioIcon);
                i += 1;
                // After every third toggle a spacer separates the rows, unless the next row gets a
                // title instead. In the nine-item example with a title template, the next title
                // exists after i = 3 and 6, so no spacer is added. After i = 9, index 3 is past
                // the three keys, so one spacer ends the list. Without a template, every full row
                // is followed by a spacer.
                if (i % 3 == 0 && !HasGroupTitle(i / 3))
                {
                    Instantiate(_spacePrefab, _toggleParentTr);
                }
            }

            _validButton.onClick.AddListener(OnValidClicked);

            // Check current user's emotions and set match toggles on
            SetCurrentEmotions(AppManager.instance.userManager.profile.EmotionAsArray);

            // The question label stays hidden unless ShowQuestion is called afterwards.
            _questionLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// The per-toggle lambdas are not stored anywhere, so RemoveAllListeners clears each toggle
        /// instead.
        /// </summary>
        protected override void OnDestroy()
        {
            onValidPopup = null;
            // Remove listeners
            if (_toggleRadioIcons != null)
            {
                foreach (SkinnedToggleIcon icon in _toggleRadioIcons)
                {
                    icon.toggle.onValueChanged.RemoveAllListeners();
                }
            }

            _toggleRadioIcons = null;
            _validButton.onClick.RemoveListener(OnValidClicked);
            base.OnDestroy();
        }
        #endregion

        #region Callbacks
        /// <summary>
        /// Rebuilds _currentEmotions from the toggles' isOn state, keeping toggle order.
        /// </summary>
        private void UpdateCurrentEmotions()
        {
            _currentEmotions.Clear();
            for (int i = 0; i < _toggleRadioIcons.Count; i++)
            {
                if (_toggleRadioIcons[i].toggle.isOn)
                {
                    _currentEmotions.Add(_toggleRadioIcons[i].id);
                }
            }
        }

        /// <summary>
        /// Turns each toggle on exactly when its id appears in emotions and records the matches.
        /// Ids in emotions with no matching toggle are ignored.
        /// </summary>
        private void SetCurrentEmotions(string[] emotions)
        {
            _currentEmotions.Clear();
            for (int i = 0; i < _toggleRadioIcons.Count; i++)
            {
                if (UtilsArray.Contains(emotions, _toggleRadioIcons[i].id))
                {
                    _toggleRadioIcons[i].toggle.SetIsOnNoCallback(true);
                    _currentEmotions.Add(_toggleRadioIcons[i].id);
                }
                else
                {
                    _toggleRadioIcons[i].toggle.SetIsOnNoCallback(false);
                }
            }

            // Refresh valid button
            RefreshValidButton();
        }

        /// <summary>
        /// Keeps the selection from going empty through a click, as long as a None toggle exists.
        /// Turning None on clears all others, and turning it off sets it back on. Turning an
        /// emotion on clears None, and turning the last emotion off sets None on. Example: with one
        /// emotion on, the user unchecks it; the count of toggles still on is 0, so None is
        /// switched on and the valid button stays enabled.
        /// </summary>
        private void OnToggleChanged(string id, bool isOn)
        {
            if (id == EMOTION_NONE)
            {
                if (isOn)
                {
                    // Turn off all other toggles
                    for (int i = 0; i < _toggleRadioIcons.Count; i++)
                    {
                        if (_toggleRadioIcons[i].id != EMOTION_NONE)
                        {
                            _toggleRadioIcons[i].toggle.SetIsOnNoCallback(false);
                        }
                    }
                }
                else
                {
                    SetNeutralToggle(true);
                }
            }
            else
            {
                if (isOn)
                {
                    // Turn off neutral toggle and make sure it is off
                    SetNeutralToggle(false);
                }
                else
                {
                    // Check if all toggles are off
                    int offCount = 0;

                    for (int i = 0; i < _toggleRadioIcons.Count; i++)
                    {
                        if (_toggleRadioIcons[i].toggle.isOn)
                        {
                            offCount++;
                        }
                    }

                    if (offCount == 0)
                    {
                        SetNeutralToggle(true);
                    }
                }
            }

            UpdateCurrentEmotions();
            // Update valid button
            RefreshValidButton();
        }

        private void RefreshValidButton()
        {
            // Validation is possible only with at least one id selected, and None counts as a
            // selection.
            _validButton.interactable = _currentEmotions.Count > 0;
        }

        private void SetNeutralToggle(bool value)
        {
            for (int i = 0; i < _toggleRadioIcons.Count; i++)
            {
                if (_toggleRadioIcons[i].id == EMOTION_NONE)
                {
                    _toggleRadioIcons[i].toggle.SetIsOnNoCallback(value);
                    return;
                }
            }
        }

        /// <summary>
        /// The joined selection is compared as an exact string with profile.Emotions. On a match
        /// the popup validates and closes without any request.
        /// </summary>
        private void OnValidClicked()
        {
            // If the current emotions are not the same as the ones in the user's profile, save them
            if (ComputeCurrentEmotionsAsString() != AppManager.instance.userManager.profile.Emotions)
            {
                StartCoroutine(SaveEmotionEnum());
            }
            else
            {
                onValidPopup?.Invoke(this);
                ClosePopup();
            }
        }
        #endregion

        #region Utils
        /// <summary>
        /// Joins _currentEmotions with ';' and no trailing separator; a null or empty list gives an
        /// empty string. Example: ids A and B give "A;B".
        /// </summary>
        private string ComputeCurrentEmotionsAsString()
        {
            string s = string.Empty;
            if (_currentEmotions == null || _currentEmotions.Count == 0)
            {
                return s;
            }

            // Get the user's emotions as a string
            foreach (string emotion in _currentEmotions)
            {
                if (s == string.Empty)
                {
                    s = emotion;
                }
                else
                {
                    s += ";" + emotion;
                }
            }

            return s;
        }
        #endregion

        #region External Calls
        /// <summary>
        /// Locks the app for the call and unlocks right after it, before the result is checked, so
        /// the lock is released on failure too. The profile endpoint takes every profile field, so
        /// the current values are resent with only the emotions replaced.
        /// </summary>
        private IEnumerator SaveEmotionEnum()
        {
            AppManager.instance.Lock(this, true);

            UserProfile userProfile = AppManager.instance.userManager.profile;
            UserAvatar userAvatar = AppManager.instance.userManager.avatar;
            string token = AppManager.instance.userManager.token;
            string emotions = ComputeCurrentEmotionsAsString();

            // Update profile
            WebServiceApiProfile ws = new WebServiceApiProfile(token,
                                                                userProfile.Pseudo,
                                                                AppManager.ConvertDateToString(userProfile.BirthDate),
                                                                userProfile.FirstName,
                                                                userProfile.LastName,
                                                                userAvatar.AvatarUrl,
                                                                userProfile.Gender,
                                                                userProfile.University,
                                                                userProfile.Formation,
                                                                userProfile.Hobbies,
                                                                emotions,
                                                                userProfile.Calendar,
                                                                userProfile.CanTalk);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            // The local profile changes only after the server accepts the update. The EMOTION
            // event carries the joined string under "value".
            if (!ws.hasFailed)
            {
                // Update user profile
                AppManager.instance.userManager.profile.Emotions = emotions;

                // Emit emotion event
                Dictionary<string, object> eventsParams = new Dictionary<string, object>();
                eventsParams["value"] = emotions;
                AppManager.instance.eventsManager.SendEvent(EventsManager.EventType.EMOTION, eventsParams);

                onValidPopup?.Invoke(this);
            }
            else
            {
                // Error
                PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);

                if (popup != null)
                {
                    popup.SetTitle(null);
                    popup.SetBody(LangManager.L.Get("Social_Error_Generic"));
                }
                // On failure the error popup opens, and this popup stays open without raising
                // onValidPopup.
                yield break;
            }
            ClosePopup();
        }
        #endregion

        /// <summary>
        /// A title exists only when a template is set and the index is below the three keys.
        /// </summary>
        private bool HasGroupTitle(int groupIndex)
        {
            return _groupTitleTemplate != null && groupIndex < GROUP_TITLE_KEYS.Length;
        }

        private void AddGroupTitle(int groupIndex)
        {
            if (!HasGroupTitle(groupIndex))
            {
                return;
            }

            // The copy is activated explicitly, so it shows even if the template object itself is
            // inactive.
            var title = Instantiate(_groupTitleTemplate, _toggleParentTr);
            title.gameObject.SetActive(true);
            title.text = LocText.GetOr(GROUP_TITLE_KEYS[groupIndex], GROUP_TITLE_FALLBACKS[groupIndex]);
        }
    }
}
