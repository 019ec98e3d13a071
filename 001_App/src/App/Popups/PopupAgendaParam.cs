/*
 * Agenda settings menu whose buttons open the sources, tag categories and event search popups, and
 * the subscription popup when that button is assigned. Source changes reported by the sources
 * popup are raised again through onSourceChanged, so whoever listens to this menu receives them.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using App.Managers;

namespace App.Popups
{
    public class PopupAgendaParam : Popup
    {
        [Header("PopupAgendaParam")]
        [SerializeField] private Button _sourcesButton;
        [SerializeField] private Button _tagsButton;
        [SerializeField] private Button _searchButton;
        [SerializeField] private Button _subscriptionButton;

        /// <summary>
        /// Passes on changes from PopupAgendaSources. It is cleared on destroy so it holds no
        /// listeners past this popup's life.
        /// </summary>
        public UnityEvent<CalendarSource, PopupAgendaSources.AgendaEvent> onSourceChanged;

        protected override void Awake()
        {
            base.Awake();
            _sourcesButton.onClick.AddListener(OnSourcesClicked);
            _tagsButton.onClick.AddListener(OnTagsClicked);
            _searchButton.onClick.AddListener(OnSearchClicked);
            // The subscription button may be unassigned, so it is wired and unwired only when set.
            if (_subscriptionButton != null)
            {
                _subscriptionButton.onClick.AddListener(OnSubscriptionClicked);
            }
        }

        protected override void OnDestroy()
        {
            onSourceChanged = null;
            _sourcesButton.onClick.RemoveListener(OnSourcesClicked);
            _tagsButton.onClick.RemoveListener(OnTagsClicked);
            _searchButton.onClick.RemoveListener(OnSearchClicked);
            if (_subscriptionButton != null)
            {
                _subscriptionButton.onClick.RemoveListener(OnSubscriptionClicked);
            }
            base.OnDestroy();
        }

        private void OnSourcesClicked()
        {
            AppManager.instance.popupManager.OpenPopup<PopupAgendaSources>(PopupManager.PopupId.AgendaSources, true).onSourceChanged.AddListener(OnAgendaSourceChanged);
        }

        private void OnTagsClicked()
        {
            AppManager.instance.popupManager.OpenPopup<PopupTagCategories>(PopupManager.PopupId.TagCategories, true);
        }

        private void OnSearchClicked()
        {
            // Opened without InitAsPicker, so its result list runs in multi-select mode.
            AppManager.instance.popupManager.OpenPopup<PopupAgendaEventSearch>(PopupManager.PopupId.AgendaEventSearch, true);
        }

        private void OnAgendaSourceChanged(CalendarSource source, PopupAgendaSources.AgendaEvent agendaEvent)
        {
            onSourceChanged?.Invoke(source, agendaEvent);
        }

        private void OnSubscriptionClicked()
        {
            AppManager.instance.popupManager.OpenPopup<PopupAgendaSubscription>(PopupManager.PopupId.AgendaSubscription, true);
        }
    }
}
