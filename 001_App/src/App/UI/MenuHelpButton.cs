using System.Collections;
using System.Collections.Generic;
using App.Help;
using App.Managers;
using App.Menus;
using App.Popups;
using UnityEngine;
using UnityEngine.UI;

namespace App.UI
{
    [RequireComponent(typeof(CanvasGroup))]
    public class MenuHelpButton : MonoBehaviour
    {
        [Header("MenuHelpButton")]
        [SerializeField] private Button _button;

        [Tooltip("Help topic listed on the articles (WebAdmin 'app_topics'). Empty = the menu class name, e.g. MenuAgenda.")]
        [SerializeField] private string _topic = string.Empty;

        private CanvasGroup _group;

        /// <summary>
        /// Read each time rather than cached, so a fetch and a click always agree on the same name.
        /// </summary>
        private string topic
        {
            get
            {
                if (!string.IsNullOrEmpty(_topic))
                {
                    return _topic;
                }
                var menu = GetComponentInParent<Menu>(true);
                return menu != null ? menu.GetType().Name : string.Empty;
            }
        }

        private void Awake()
        {
            if (_button == null)
            {
                _button = GetComponent<Button>();
            }
            _group = GetComponent<CanvasGroup>();
            if (_button != null)
            {
                _button.onClick.AddListener(OnClicked);
            }
            // No article, no trace: the icon shows once something is there.
            SetVisible(false);
        }

        /// <summary>
        /// Each enable starts a fresh check, and any new article shows up the next time the screen
        /// opens.
        /// </summary>
        private void OnEnable()
        {
            StartCoroutine(RefreshEnum());
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(OnClicked);
            }
        }

        /// The list is the app's answer to "is there anything for this
        /// screen": shown when it is not empty, gone when it is. A failed
        /// fetch is not an empty screen, so it is not trusted for ever - the
        /// call is repeated until the server answers, and only an answer that
        /// said "nothing here" hides the icon.
        private IEnumerator RefreshEnum()
        {
            while (true)
            {
                List<HelpTopic> result = null;
                yield return HelpTopicService.FetchListEnum(topic, l => result = l);
                SetVisible(result != null && result.Count > 0);
                if (!HelpTopicService.ListFailed(topic))
                {
                    yield break;
                }
                // Realtime wait, so a paused or slowed timescale does not stretch the retry delay.
                yield return new WaitForSecondsRealtime(65f);
            }
        }

        /// <summary>
        /// Done through the CanvasGroup rather than SetActive, so the object stays active and
        /// OnEnable and the coroutine keep running.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (_group == null)
            {
                return;
            }
            _group.alpha = visible ? 1f : 0f;
            _group.interactable = visible;
            _group.blocksRaycasts = visible;
        }

        private void OnClicked()
        {
            var popup = AppManager.instance?.popupManager?.OpenPopup<PopupHelpTopics>(PopupManager.PopupId.HelpTopics, true);
            if (popup != null)
            {
                popup.Init(topic);
            }
        }
    }
}
