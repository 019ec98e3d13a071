/*
 * Lets the user choose one talk option from a radio list and saves it to the user profile. Awake
 * creates one toggle per asset entry and preselects the profile's CanTalk value without firing
 * callbacks, and after that toggle changes only update the pending _currentTalk. On validation, an
 * unchanged choice just closes. A new choice is posted with the whole profile by a coroutine,
 * which on success stores it locally, sends a TALK event, notifies onValidPopup and closes.
 */
using System.Collections.Generic;
using ExternalTools.Common.UI;
using App.Managers;
using App.WebServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Popup TALK
    /// </summary>
    public class PopupTalk : Popup
    {
        [Header("PopupTalk")]
        [SerializeField] private Button _validButton;
        /// <summary>
        /// Each entry of its spriteLabelList becomes one toggle; the entry's name is the id that
        /// gets stored in the profile, and its label is a localization key.
        /// </summary>
        [SerializeField] private SpriteLabelAssets _talkAssets;
        [SerializeField] private SkinnedToggleRadioIcon _togglePrefab;
        [SerializeField] private GameObject _spacePrefab;
        [SerializeField] private ToggleGroup _toggleGroup;

        /// <summary>
        /// Invoked with this popup just before it closes after validation; set to null in
        /// OnDestroy.
        /// </summary>
        public UnityEvent<PopupTalk> onValidPopup;
        
        /// <summary>
        /// Pending choice, compared with the profile's CanTalk when the valid button is clicked.
        /// </summary>
        private string _currentTalk;
        private List<SkinnedToggleRadioIcon> _toggleRadioIcons;
        
        protected override void Awake()
        {
            base.Awake();

            _currentTalk = null;

            _toggleRadioIcons = new List<SkinnedToggleRadioIcon>();

            // Create spriteLabels
            int iDx = 0;
            foreach (SpriteLabelAssets.SpriteLabel spriteLabel in _talkAssets.spriteLabelList)
            {
                SkinnedToggleRadioIcon newRadioToggle = Instantiate(_togglePrefab, _toggleGroup.transform);
                newRadioToggle.id = spriteLabel.name;
                newRadioToggle.toggle.group = _toggleGroup;
                newRadioToggle.toggle.onValueChanged.AddListener(OnToggleChanged);
                newRadioToggle.label.text = ExternalTools.LangManager.L.Get(spriteLabel.label);
                newRadioToggle.image.sprite = spriteLabel.sprite;
                newRadioToggle.image.color = spriteLabel.color;
                _toggleRadioIcons.Add(newRadioToggle);
                
                iDx++;

                // A spacer goes after every second toggle but never after the last one. With five
                // entries the order is toggle, toggle, spacer, toggle, toggle, spacer, toggle.
                if (iDx % 2 == 0 && iDx < _talkAssets.spriteLabelList.Count)
                    Instantiate(_spacePrefab, _toggleGroup.transform);
            }
            
            _validButton.onClick.AddListener(OnValidClicked);
            
            SetCurrentTalk(AppManager.instance.userManager.profile.CanTalk);

        }

        protected override void OnDestroy()
        {

            onValidPopup = null;

            if (_toggleRadioIcons != null)
                foreach (SkinnedToggleRadioIcon toggle in _toggleRadioIcons)
                {
                    toggle.toggle.onValueChanged.RemoveListener(OnToggleChanged);
                }
            _toggleRadioIcons = null;
            
            _validButton.onClick.RemoveListener(OnValidClicked);

            base.OnDestroy();
        }
        
        /// <summary>
        /// Takes the id of the last toggle that is on; if no toggle is on, _currentTalk keeps its
        /// previous value.
        /// </summary>
        private void UpdateCurrentTalk()
        {

            for (int iDx = 0; iDx < _toggleRadioIcons.Count; iDx++)
                if (_toggleRadioIcons[iDx].toggle.isOn)
                    _currentTalk = _toggleRadioIcons[iDx].id;

        }
        
        /// <summary>
        /// SetIsOnNoCallback keeps the preselection from routing back through OnToggleChanged. When
        /// no toggle id matches, no toggle is turned on, but _currentTalk still takes the given
        /// value.
        /// </summary>
        private void SetCurrentTalk(string canTalk)
        {

            _currentTalk = canTalk;

            for (int iDx = 0; iDx < _toggleRadioIcons.Count; iDx++)
            {
                if (_toggleRadioIcons[iDx].id == canTalk)
                {
                    _toggleRadioIcons[iDx].toggle.SetIsOnNoCallback(true);
                    break;
                }
            }


        }

        /// <summary>
        /// Called for toggles turning off as well as on, so the whole list is rescanned rather than
        /// relying on this toggle's state.
        /// </summary>
        private void OnToggleChanged(bool isOn)
        {

            UpdateCurrentTalk();

        }

        private void OnValidClicked()
        {

            if (_currentTalk != AppManager.instance.userManager.profile.CanTalk)
            {
                StartCoroutine(SaveTalkEnum());
            }
            else
            {
                onValidPopup?.Invoke(this);

                ClosePopup();
            }

        }
        
        /// <summary>
        /// The app stays locked only around the request. A failed save shows a generic error popup
        /// and leaves this popup open with the cached profile unchanged.
        /// </summary>
        private System.Collections.IEnumerator SaveTalkEnum()
        {

            AppManager.instance.Lock(this);

            string talk = _currentTalk;

            // Post
            UserProfile profile = AppManager.instance.userManager.profile;
            UserAvatar avatar = AppManager.instance.userManager.avatar;
            string token = AppManager.instance.userManager.token;
            WebServiceApiProfile ws = new WebServiceApiProfile(token, profile.Pseudo, AppManager.ConvertDateToString(profile.BirthDate), profile.FirstName, profile.LastName, avatar.AvatarUrl, profile.Gender, profile.University, profile.Formation, profile.Hobbies, profile.Emotions, profile.Calendar, talk);
            yield return ws.Run();

            AppManager.instance.Unlock(this);

            if (ws.hasFailed)
            {
                PopupInfo popupInfo = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info);
                if (popupInfo != null)
                {
                    popupInfo.SetTitle(null);
                    popupInfo.SetBody(ExternalTools.LangManager.L.Get("Social_Error_Generic"));
                }

                yield break;
            }
            
            // The cached profile changes only after the request succeeds, so validating the same
            // choice again closes without posting.
            AppManager.instance.userManager.profile.CanTalk = talk;

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["value"] = talk;
            AppManager.instance.eventsManager.SendEvent(EventsManager.EventType.TALK, parameters);

            onValidPopup?.Invoke(this);

            // Close
            ClosePopup();
        }
    }
}
