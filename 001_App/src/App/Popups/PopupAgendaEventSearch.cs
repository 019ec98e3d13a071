/*
 * Collects a keyword, tags and an optional date range, then fetches events for a time window from
 * the calendar web service into the calendar manager. It then opens PopupAgendaEventGroup with the
 * same filters and closes itself. Date handlers keep the end from falling before the start, and
 * picker mode set by InitAsPicker is passed through to the result list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.UI;
using App.WebServices;
using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupAgendaEventSearch : Popup
    {
        [Header("PopupAgendaEventSearch")]
        [SerializeField] private TMP_InputField _keyword;
        [SerializeField] private TagListButton _tagListView;
        [SerializeField] private Toggle _dateToggle;
        [SerializeField] private FieldLabeledDate _fieldStartDate;
        [SerializeField] private FieldLabeledDate _fieldEndDate;
        [SerializeField] private Image _startDateMask;
        [SerializeField] private Image _endDateMask;
        [SerializeField] private Button _searchButton;

        /// <summary>
        /// Null until tags are picked in PopupTags; passed as is to the tag popup and to the result
        /// list.
        /// </summary>
        private List<string> _tagIdList;
        private DateTime _startDate;
        private DateTime _endDate;

        private bool _pickerMode;
        private Action<CalendarItem> _onEventPicked;

        /// <summary>
        /// Call after opening so that the result list picks a single event and reports it to
        /// onEventPicked; otherwise the list runs in multi-select mode.
        /// </summary>
        public void InitAsPicker(Action<CalendarItem> onEventPicked)
        {
            _pickerMode = true;
            _onEventPicked = onEventPicked;
        }

        protected override void Awake()
        {
            base.Awake();
            _dateToggle.onValueChanged.AddListener(OnDateToggleChanged);
            _fieldStartDate.onValueChanged.AddListener(OnStartDateChanged);
            _fieldEndDate.onValueChanged.AddListener(OnEndDateChanged);
            _searchButton.onClick.AddListener(OnSearchClicked);

            _tagListView.Init(null, OnTagsClicked);

            // Both fields and stored dates start on today at midnight, with the date filter off.
            DateTime now = DateTime.Today;
            _fieldStartDate.SetValue(now.Day, now.Month, now.Year);
            _fieldEndDate.SetValue(now.Day, now.Month, now.Year);
            _startDate = new DateTime(now.Year, now.Month, now.Day);
            _endDate = new DateTime(now.Year, now.Month, now.Day);
            _dateToggle.isOn = false;
        }

        protected override void OnDestroy()
        {
            _dateToggle.onValueChanged.RemoveListener(OnDateToggleChanged);
            _fieldStartDate.onValueChanged.RemoveListener(OnStartDateChanged);
            _fieldEndDate.onValueChanged.RemoveListener(OnEndDateChanged);
            _searchButton.onClick.RemoveListener(OnSearchClicked);
            base.OnDestroy();
        }

        private void OnSearchClicked()
        {
            StartCoroutine(RefreshEventsEnum());
        }

        private IEnumerator RefreshEventsEnum()
        {
            string token = AppManager.instance.userManager.token;
            // Without a date filter, the fetch covers one month before today to three months after
            // it.
            DateTime startTime = DateTime.Today.AddMonths(-1);
            DateTime endTime = DateTime.Today.AddMonths(3);
            if (_dateToggle.isOn)
            {
                startTime = _startDate;
                // One day is added so the chosen end day is fully included. The result list
                // instead reads its dates from the fields.
                endTime = _endDate.AddDays(1);
            }
            WebServiceApiCalendarGetEvents wsEvents = new WebServiceApiCalendarGetEvents(token, startTime, endTime);
            yield return wsEvents.Run();
            // On failure nothing is shown and this popup stays open.
            if (!wsEvents.hasFailed)
            {
                AppManager.instance.calendarManager.InitItems(wsEvents.GetResultAsList(), startTime, endTime, true);
                PopupAgendaEventGroup popupEventGroup = AppManager.instance.popupManager.OpenPopup<PopupAgendaEventGroup>(PopupManager.PopupId.AgendaEventGroup, true);
                if (_dateToggle.isOn)
                {
                    popupEventGroup.Init(_keyword.text, _tagIdList, _fieldStartDate.DateTime, _fieldEndDate.DateTime, _pickerMode, _onEventPicked);
                }
                else
                {
                    popupEventGroup.Init(_keyword.text, _tagIdList, _pickerMode, _onEventPicked);
                }
                ClosePopup();
            }
        }

        private void OnTagsClicked()
        {
            PopupTags popupTags = AppManager.instance.popupManager.OpenPopup<PopupTags>(PopupManager.PopupId.Tags, true);
            popupTags.Init(_tagIdList);
            popupTags.onValidPopup.AddListener(OnTagsChanged);
        }

        private void OnTagsChanged(List<string> tagIdList)
        {
            _tagIdList = tagIdList;
            _tagListView.UpdateViews(tagIdList);
        }

        private void OnDateToggleChanged(bool active)
        {
            _fieldStartDate.Locked = !active;
            _fieldEndDate.Locked = !active;

            // With the filter off, the masks cover the locked fields in the skin's interactable
            // background colour at 0.6 alpha. With it on, they become fully transparent.
            Color desaturated = UISkinManager.currentModel.GetColor(UISkinDefinition.SkinColorDefinitions.INTERACTABLE_BG_COLOR);
            desaturated.a = active ? 0f : 0.6f;
            _startDateMask.color = desaturated;
            _endDateMask.color = desaturated;
        }

        private void OnStartDateChanged(FieldLabeledDate fieldDate, int day, int month, int year)
        {
            _startDate = new DateTime(year, month, day);
            // Moving the start past the end pulls the end to the same day, in both the field and
            // the stored value.
            if (_endDate < _startDate)
            {
                _fieldEndDate.SetValue(_startDate.Day, _startDate.Month, _startDate.Year);
                _endDate = new DateTime(year, month, day);
            }
        }

        private void OnEndDateChanged(FieldLabeledDate fieldDate, int day, int month, int year)
        {
            _endDate = new DateTime(year, month, day);
            // An end earlier than the start is snapped back to the start date, in both the field
            // and the stored value.
            if (_endDate < _startDate)
            {
                _fieldEndDate.SetValue(_startDate.Day, _startDate.Month, _startDate.Year);
                _endDate = _startDate;
            }
        }
    }
}
