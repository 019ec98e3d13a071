using App.Help;
using App.Managers;
using App.Popups;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.UI
{
    public class HelpBubble : MonoBehaviour
    {
        [Header("HelpBubble")] [SerializeField] private Button _button;

        [SerializeField] private string _titleLocKey = string.Empty;
        [SerializeField] private string _bodyLocKey = string.Empty;

        private string _titleFallback;
        private string _bodyFallback;

        public void SetLocKeys(string titleKey, string bodyKey)
        {
            _titleLocKey = titleKey;
            _bodyLocKey = bodyKey;
        }

        /// Also sets the texts shown when a key has no translation.
        public void SetLocKeys(string titleKey, string bodyKey, string titleFallback, string bodyFallback)
        {
            SetLocKeys(titleKey, bodyKey);
            _titleFallback = titleFallback;
            _bodyFallback = bodyFallback;
        }

        /// <summary>
        /// An empty key yields an empty string; a null fallback uses the plain lookup, otherwise
        /// the fallback shows when the key has no translation.
        /// </summary>
        private static string Text(string key, string fallback)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            return fallback == null ? L.Get(key) : LocText.GetOr(key, fallback);
        }

        /// Resolves everything at click time so a later language change shows
        /// through. A cached video shows right away; a fetched one pops in.
        private void OnClicked()
        {
            var info = AppManager.instance?.popupManager?.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
            if (info == null)
            {
                return;
            }
            info.SetTitle(Text(_titleLocKey, _titleFallback));
            info.SetBody(Text(_bodyLocKey, _bodyFallback));

            // Only bubbles whose title key maps to a topic offer a video.
            var topic = HelpTopicService.TopicFromTitleKey(_titleLocKey);
            if (string.IsNullOrEmpty(topic))
            {
                return;
            }

            if (HelpTopicService.TryGetCached(topic, out var cached))
            {
                OfferVideo(info, cached, false);
                return;
            }

            // A new click cancels the previous fetch, so an older popup never receives a late
            // video button.
            if (_fetchRoutine != null)
            {
                StopCoroutine(_fetchRoutine);
            }
            _fetchRoutine = StartCoroutine(FetchEnum(info, topic));
        }

        /// Appears on the popup itself. Guarded against a popup that has
        /// closed in the meantime, since the fetch is async.
        private static void OfferVideo(PopupInfo popup, HelpTopic topic, bool animate)
        {
            if (popup == null || topic == null || !topic.hasVideo)
            {
                return;
            }
            // The French text is used only when the key has no translation.
            var label = LocText.GetOr("HelpBubble_WatchVideo", "Voir le tuto vidéo");
            var meta = topic.shortMeta;
            if (!string.IsNullOrEmpty(meta))
            {
                label += " · " + meta;
            }
            // Animated only when the video arrives after the popup has opened, so a late button
            // draws the eye.
            popup.ShowVideoButton(label, () => OpenVideo(popup, topic), animate);
        }

        /// The video replaces the text, it does not stack upon it: close the
        /// popup and let it play alone.
        private static void OpenVideo(PopupInfo info, HelpTopic topic)
        {
            var popups = AppManager.instance?.popupManager;
            if (popups == null)
            {
                return;
            }
            if (info != null)
            {
                info.ClosePopup();
            }
            var popup = popups.OpenPopup<PopupHelpVideo>(PopupManager.PopupId.HelpVideo, true);
            if (popup != null)
            {
                popup.Init(topic);
            }
        }

        private UnityEngine.Coroutine _fetchRoutine;

        private System.Collections.IEnumerator FetchEnum(PopupInfo popup, string topic)
        {
            HelpTopic result = null;
            yield return HelpTopicService.FetchEnum(topic, t => result = t);
            // Cleared before offering, so a click during OfferVideo starts a fresh fetch.
            _fetchRoutine = null;
            // A popup closed meanwhile compares as null under Unity's equality and is skipped.
            if (popup != null)
            {
                OfferVideo(popup, result, true);
            }
        }

        private void Awake()
        {
            if (_button == null)
            {
                _button = GetComponent<Button>();
            }
            if (_button != null)
            {
                _button.onClick.AddListener(OnClicked);
            }
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(OnClicked);
            }
        }
    }
}
