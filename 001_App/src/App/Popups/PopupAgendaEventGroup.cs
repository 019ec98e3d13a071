/*
 * Shows calendar items that match a keyword, tag and optional date filter, and lets the user
 * either pick one item (picker mode) or select several to delete them or change their tags in
 * bulk. Init gets the matching items from the calendar manager, and PopulateEvents builds one
 * selectable row per item. Row callbacks keep _selectedItems in step, and UpdateGlobalSelection
 * works out the state of the action buttons and the select-all toggle from it. Delete and tag
 * actions first open confirm or choice popups. They then run coroutines that call the web service
 * with a copy of the selection and, on success, update the calendar manager, the items and the
 * rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.UI;
using App.WebServices;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace App.Popups
{
    public class PopupAgendaEventGroup : Popup
    {
        [Header("PopupAgendaEventGroup")]
        [SerializeField] private AgendaEventSelectable _eventPrefab;
        [SerializeField] private Transform _agendaEventContainer;
        [SerializeField] private GameObject _noEventFoundFeedback;
        [SerializeField] private TextMeshProUGUI _errorLabel;
        [SerializeField] private Toggle _selectAllToggle;
        [SerializeField] private GameObject _partialSelection;
        [SerializeField] private Button _tagActionButton;
        [SerializeField] private Button _removeActionButton;
        [SerializeField] private Button _searchButton;

        /// <summary>
        /// Rows currently shown, rebuilt by PopulateEvents. Its count is compared with the
        /// selection size to decide whether everything is selected.
        /// </summary>
        private List<AgendaEventSelectable> _eventList;
        /// <summary>
        /// Items ticked in multi-select mode, in tick order. The first one seeds the tag map in
        /// GetMixedSelection.
        /// </summary>
        private List<CalendarItem> _selectedItems;

        // Picker mode
        private bool _pickMode;
        /// <summary>
        /// Called with the chosen item in picker mode, just before the popup closes; may be null.
        /// </summary>
        private Action<CalendarItem> _onEventPicked;

        /// <summary>
        /// Keys of the request body sent to the tag update service, read back by the dictionary
        /// overload of OnTagsChanged after success.
        /// </summary>
        private const string KEY_EVENTS = "event_ids";
        private const string KEY_ADD = "add_tag_ids";
        private const string KEY_REMOVE = "remove_tag_ids";
        private const string KEY_SERIES = "apply_to_series_or_ranges";

        protected override void Awake()
        {
            base.Awake();
            _selectAllToggle.onValueChanged.AddListener(OnSelectAllChanged);
            _tagActionButton.onClick.AddListener(OnTagActionClicked);
            _removeActionButton.onClick.AddListener(OnRemoveActionClicked);
            _searchButton.onClick.AddListener(OnSearchClicked);

            // Both lists are created here, so Init must run after Awake because PopulateEvents
            // reads _selectedItems.Count.
            _selectedItems = new List<CalendarItem>();
            _eventList = new List<AgendaEventSelectable>();
            _partialSelection.SetActive(false);
            _selectAllToggle.isOn = false;
        }

        protected override void OnDestroy()
        {
            _selectAllToggle.onValueChanged.RemoveListener(OnSelectAllChanged);
            _tagActionButton.onClick.RemoveListener(OnTagActionClicked);
            _removeActionButton.onClick.RemoveListener(OnRemoveActionClicked);
            _searchButton.onClick.RemoveListener(OnSearchClicked);
            base.OnDestroy();
        }

        /// <summary>
        /// Filters by keyword, tags and date range; the overload below leaves out the dates. Both
        /// hide any previous error before building rows.
        /// </summary>
        public void Init(string keyword, List<string> tags, DateTime startDate, DateTime endDate, bool pickMode = false, Action<CalendarItem> onEventPicked = null)
        {
            _pickMode = pickMode;
            _onEventPicked = onEventPicked;
            _errorLabel.gameObject.SetActive(false);
            List<CalendarItem> events = AppManager.instance.calendarManager.GetItemsWithConditions(keyword, tags, startDate, endDate);
            PopulateEvents(events);
        }

        public void Init(string keyword, List<string> tags, bool pickMode = false, Action<CalendarItem> onEventPicked = null)
        {
            _pickMode = pickMode;
            _onEventPicked = onEventPicked;
            _errorLabel.gameObject.SetActive(false);
            List<CalendarItem> events = AppManager.instance.calendarManager.GetItemsWithConditions(keyword, tags);
            PopulateEvents(events);
        }

        private void PopulateEvents(List<CalendarItem> items)
        {
            // Picker mode: no bulk selection
            if (_pickMode)
            {
                // In picker mode every bulk action and the partial-selection marker are hidden,
                // since a single tick picks the item.
                _partialSelection.SetActive(false);
                _tagActionButton.gameObject.SetActive(false);
                _removeActionButton.gameObject.SetActive(false);
                _searchButton.gameObject.SetActive(false);
            }

            // A null or empty result shows the empty feedback, hides select-all, disables both
            // actions and creates no rows.
            if (items == null || items.Count == 0)
            {
                _noEventFoundFeedback.SetActive(true);
                _selectAllToggle.gameObject.SetActive(false);
                _removeActionButton.interactable = false;
                _tagActionButton.interactable = false;
                return;
            }

            _noEventFoundFeedback.SetActive(false);
            _selectAllToggle.gameObject.SetActive(!_pickMode);
            // Buttons are enabled from the live selection count, which is zero for a newly opened
            // popup.
            _removeActionButton.interactable = _selectedItems.Count > 0;
            _tagActionButton.interactable = _selectedItems.Count > 0;

            _eventList = new List<AgendaEventSelectable>();
            foreach (CalendarItem calendarItem in items)
            {
                AgendaEventSelectable agendaEventItem = Instantiate(_eventPrefab, _agendaEventContainer);
                agendaEventItem.SetInfo(calendarItem);
                // Picker rows close the popup on their first selection; other rows feed the
                // multi-select list.
                agendaEventItem.onSelectionUpdate = _pickMode
                    ? OnEventPickedSingleSelect
                    : (Action<CalendarItem, bool>)OnEventSelection;
                _eventList.Add(agendaEventItem);
            }
        }

        private void OnEventPickedSingleSelect(CalendarItem calendarItem, bool selected)
        {
            // Deselection events are ignored, so only a tick picks an item.
            if (!selected) return;

            _onEventPicked?.Invoke(calendarItem);
            ClosePopup();
        }

        private void OnEventSelection(CalendarItem calendarItem, bool selected)
        {
            // updated is true only when the list actually changed, so the global state is not
            // recomputed for no change. For example, deselecting an item that was never in the
            // list leaves it false.
            bool updated = false;
            if (selected && !_selectedItems.Contains(calendarItem))
            {
                _selectedItems.Add(calendarItem);
                updated = true;
            }
            else
            {
                updated = _selectedItems.Remove(calendarItem);
            }

            if (updated)
            {
                UpdateGlobalSelection();
            }
        }

        private void UpdateGlobalSelection()
        {
            // There are three states. None selected clears the toggle; all rows selected (4 of 4)
            // ticks it; anything between (2 of 4) shows the partial marker with the toggle off.
            // Setting isOn fires OnSelectAllChanged, which is why that handler ignores an off
            // value while the marker is active.
            int numSelected = _selectedItems.Count;
            _removeActionButton.interactable = numSelected > 0;
            _tagActionButton.interactable = numSelected > 0;

            if (numSelected == 0)
            {
                _partialSelection.SetActive(false);
                _selectAllToggle.isOn = false;
                return;
            }
            if (numSelected == _eventList.Count)
            {
                _partialSelection.SetActive(false);
                _selectAllToggle.isOn = true;
                return;
            }

            _partialSelection.SetActive(true);
            _selectAllToggle.isOn = false;
        }

        private void OnRemoveActionClicked()
        {
            // Deletion only starts once the user confirms.
            PopupConfirm popupConfirm = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            popupConfirm.SetTitle(L.Get("PopupConfirm_DeleteAgendaEvent_Title"));
            popupConfirm.SetBody(L.Get("PopupConfirm_DeleteAgendaEvent_Body"));
            popupConfirm.onValidPopup += OnDeleteEventValidated;
        }

        private void OnDeleteEventValidated()
        {
            // If any selected item repeats, the user is asked how far the deletion reaches;
            // otherwise no scope is sent.
            if (IsRecurrent())
            {
                ShowRepeatChoicePopup(OnValidChoiceDeleteEvent);
                return;
            }
            StartCoroutine(DeleteEventEnum(null));
        }

        private void ShowRepeatChoicePopup(Action<int, string> onValid)
        {
            PopupChoice choicePopup = AppManager.instance.popupManager.OpenPopup<PopupChoice>(PopupManager.PopupId.Choice, true);
            List<string> choices = new List<string>
            {
                L.Get("PopupCalendarEvent_RepeatChoice_Single"),
                L.Get("PopupCalendarEvent_RepeatChoice_ThisAndFollowing"),
                L.Get("PopupCalendarEvent_RepeatChoice_All")
            };
            // Offers three options in the order single, this and following, all, with the first
            // preselected. The chosen index goes to onValid.
            choicePopup.Init(L.Get("PopupCalendarEvent_RepeatChoice_Title"), L.Get("PopupCalendarEvent_RepeatChoice_Body"), choices, 0, onValid, false);
        }

        private void OnValidChoiceDeleteEvent(int num, string choice)
        {
            // The choice index is cast to CalendarRecurrence.Scope and the enum name becomes the
            // scope string, so the option order above must match the enum's order.
            string scope = ((CalendarRecurrence.Scope)num).ToString();

            StartCoroutine(DeleteEventEnum(scope));
        }

        private IEnumerator DeleteEventEnum(string scope = null)
        {
            string token = AppManager.instance.userManager.token;
            // The loop works on a copy, so it covers the selection as it was when deletion
            // started, even though the selection is edited afterwards.
            List<CalendarItem> targets = new List<CalendarItem>(_selectedItems);
            HashSet<CalendarItem> deleted = new HashSet<CalendarItem>();

            // The app stays locked across the whole series of requests, one per item, each awaited
            // before the next.
            AppManager.instance.Lock(this, false);
            foreach (CalendarItem item in targets)
            {
                // Items with no id are skipped but still counted in targets, so they also raise
                // the error label below.
                if (item == null || string.IsNullOrEmpty(item.id)) continue;

                WebServiceApiCalendarDeleteEvent ws = new WebServiceApiCalendarDeleteEvent(token, item.id, scope);
                yield return ws.Run();

                if (ws.hasFailed)
                {
                    Debug.LogError("DeleteEventEnum Error: " + ws.error);
                }
                else
                {
                    deleted.Add(item);
                    // Only items the service deleted leave the calendar manager; failed ones stay
                    // selected and shown.
                    AppManager.instance.calendarManager.RemoveItem(item, true);
                }
            }
            AppManager.instance.Unlock(this);

            AppManager.instance.calendarManager.NeedUpdateViews();

            // Walking backwards keeps indices valid while RemoveAt shrinks the list.
            for (int i = _eventList.Count - 1; i >= 0; i--)
            {
                AgendaEventSelectable view = _eventList[i];
                if (view == null) continue;
                if (!deleted.Contains(view.calendarItem)) continue;
                Destroy(view.gameObject);
                _eventList.RemoveAt(i);
            }
            // Deleted items leave the selection before the state is recomputed, so the counts
            // match the remaining rows.
            _selectedItems.RemoveAll(it => deleted.Contains(it));
            UpdateGlobalSelection();
            if (_eventList.Count == 0)
            {
                _noEventFoundFeedback.SetActive(true);
            }
            // Any shortfall shows one generic error. For example, 3 targets with 1 failure give 2
            // deleted, and the label appears.
            if (deleted.Count < targets.Count)
            {
                _errorLabel.gameObject.SetActive(true);
                _errorLabel.text = L.Get("PopupCalendarEvent_Error_Generic");
            }
        }

        private void OnTagActionClicked()
        {
            // Null means nothing is selected, in which case no tag popup opens.
            Dictionary<string, bool> currentTags = GetMixedSelection();
            if (currentTags == null)
            {
                return;
            }

            PopupGroupedTags popupGroupedTags = AppManager.instance.popupManager.OpenPopup<PopupGroupedTags>(PopupManager.PopupId.GroupedTags, true);
            // The tag popup is told whether any selected item repeats, and its answer comes back
            // as applyRecursive.
            popupGroupedTags.Init(currentTags, IsRecurrent());
            popupGroupedTags.onValidPopup.AddListener(OnTagsChanged);
        }

        /// <summary>
        /// Returns true as soon as one selected item has a recurrence whose frequency is not NONE,
        /// and false for an empty selection.
        /// </summary>
        private bool IsRecurrent()
        {
            bool isRecurrent = false;
            foreach (CalendarItem calendarItem in _selectedItems)
            {
                if (calendarItem.recurrence != null && calendarItem.recurrence.frequencyType != CalendarRecurrence.FrequencyType.NONE)
                {
                    isRecurrent = true;
                    break;
                }
            }

            return isRecurrent;
        }

        /// <summary>
        /// Maps each tag found on any selected item to whether it is mixed: false means every
        /// selected item has it, true means only some do. For example, with tags {1,2} and {2,3},
        /// the first item gives 1 and 2 as false. The second adds 3 as true, then marks 1 true
        /// because it lacks it, giving {1:true, 2:false, 3:true}. Returns null when nothing is
        /// selected.
        /// </summary>
        private Dictionary<string, bool> GetMixedSelection()
        {
            if (_selectedItems == null || _selectedItems.Count == 0) return null;
            Dictionary<string, bool> map = new Dictionary<string, bool>();

            if (_selectedItems[0].tags != null)
            {
                foreach (string tagId in _selectedItems[0].tags)
                {
                    map.Add(tagId, false);
                }
            }

            for (int i = 1; i < _selectedItems.Count; i++)
            {
                if (_selectedItems[i].tags != null)
                {
                    foreach (string tagId in _selectedItems[i].tags)
                    {
                        if (!map.ContainsKey(tagId))
                        {
                            map.Add(tagId, true);
                        }
                    }
                }

                // Iterates a copy so that map can be written inside the loop.
                foreach (KeyValuePair<string, bool> pair in new Dictionary<string, bool>(map))
                {
                    // Mark tags missing from this item as mixed
                    if (_selectedItems[i].tags == null || !_selectedItems[i].tags.Contains(pair.Key))
                    {
                        map[pair.Key] = true;
                    }
                }
            }

            return map;
        }

        private void OnTagsChanged(Dictionary<string, bool> newSelection, bool applyRecursive)
        {
            // Recomputes the mixed map from the current selection, to compare with what the user
            // chose.
            Dictionary<string, bool> previousSelection = GetMixedSelection();
            if (previousSelection == null) return;

            List<object> addTagsList = new List<object>();
            List<object> removeTagsList = new List<object>();
            List<object> eventsList = new List<object>();

            foreach (CalendarItem calendarItem in _selectedItems)
            {
                // Event and tag ids are sent as integers through ConvertTools.ToInt32.
                eventsList.Add(ConvertTools.ToInt32(calendarItem.id));
            }

            // Check tags to remove
            foreach (KeyValuePair<string, bool> previousPair in previousSelection)
            {
                // A tag missing from the new map is removed from every selected item, whether it
                // was mixed or shared.
                if (!newSelection.ContainsKey(previousPair.Key))
                {
                    removeTagsList.Add(ConvertTools.ToInt32(previousPair.Key));
                }
            }

            // Check tags to add
            foreach (KeyValuePair<string, bool> newPair in newSelection)
            {
                // A tag still marked mixed is left alone. A tag marked as on all items is added
                // only if it was absent or mixed before. For example, previous {1:true, 2:false,
                // 3:true} and new {1:false, 2:false} give add [1] and remove [3], with 2
                // unchanged.
                if (newPair.Value) continue;
                bool isPresent = previousSelection.TryGetValue(newPair.Key, out bool belongsToGroup);
                if (!isPresent || belongsToGroup)
                {
                    addTagsList.Add(ConvertTools.ToInt32(newPair.Key));
                }
            }
            // No request is made when nothing would change.
            if (removeTagsList.Count == 0 && addTagsList.Count == 0) return;

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic[KEY_ADD] = addTagsList;
            dic[KEY_REMOVE] = removeTagsList;
            dic[KEY_EVENTS] = eventsList;
            dic[KEY_SERIES] = applyRecursive;

            // A copy of the selection goes along, so the local update after success applies to the
            // items the request named.
            StartCoroutine(UpdateTagsEnum(dic, new List<CalendarItem>(_selectedItems)));
        }

        private IEnumerator UpdateTagsEnum(Dictionary<string, object> dic, List<CalendarItem> targets)
        {
            string token = AppManager.instance.userManager.token;
            // A single request carries all events and tag changes, and its outcome is one flag for
            // the whole batch.
            WebServiceApiCalendarEventsUpdateTags wsUpdateTags = new WebServiceApiCalendarEventsUpdateTags(token, dic);
            yield return wsUpdateTags.Run();

            if (wsUpdateTags.hasFailed)
            {
                _errorLabel.gameObject.SetActive(true);
                _errorLabel.text = L.Get("PopupCalendarEvent_Error_Generic");
                Debug.LogError("EventsUpdateTags Error: " + wsUpdateTags.error);
            }
            else
            {
                // This calls the overload taking the request dictionary, which repeats the server
                // change on the local items.
                OnTagsChanged(dic, targets);
            }
        }

        /// <summary>
        /// Applies the sent additions and removals to each target item. When the series flag was
        /// set, it also applies them to every shown item with the same non-blank seriesId. It then
        /// refreshes all rows and asks the calendar manager to update its views.
        /// </summary>
        private void OnTagsChanged(Dictionary<string, object> dic, List<CalendarItem> targets)
        {
            List<object> addIds = DicTools.GetValueList(dic, KEY_ADD);
            List<object> removeIds = DicTools.GetValueList(dic, KEY_REMOVE);
            bool applyRecur = DicTools.GetValueBool(dic, KEY_SERIES);

            foreach (CalendarItem calendarItem in targets)
            {
                if (calendarItem == null) continue;
                List<CalendarItem> sameSeriesItems = new List<CalendarItem>();
                // Series siblings are searched only among this popup's rows.
                if (applyRecur && !string.IsNullOrWhiteSpace(calendarItem.seriesId))
                {
                    foreach (AgendaEventSelectable other in _eventList)
                    {
                        if (other.calendarItem.seriesId == calendarItem.seriesId)
                        {
                            sameSeriesItems.Add(other.calendarItem);
                        }
                    }
                }

                if (calendarItem.annotation == null)
                {
                    // Only the target item gets an annotation created here; series siblings are
                    // tagged as they are.
                    calendarItem.CreateAnnotation();
                }
                foreach (object tag in addIds)
                {
                    // Ids were stored as integers for the request and are turned into strings for
                    // the item's tags.
                    string tagId = tag.ToString();
                    calendarItem.AddTag(tagId);
                    foreach (CalendarItem item in sameSeriesItems)
                    {
                        item.AddTag(tagId);
                    }
                }
                foreach (object tag in removeIds)
                {
                    string tagId = tag.ToString();
                    calendarItem.RemoveTag(tagId);
                    foreach (CalendarItem item in sameSeriesItems)
                    {
                        item.RemoveTag(tagId);
                    }
                }
            }

            // Every row is refreshed, not only the targets, since series siblings can be any row.
            foreach (AgendaEventSelectable view in _eventList)
            {
                view.SetInfo(view.calendarItem);
            }

            AppManager.instance.calendarManager.NeedUpdateViews();
        }

        private void OnSelectAllChanged(bool selected)
        {
            // When UpdateGlobalSelection turns the toggle off to show a partial selection, this
            // guard keeps the current ticks. Any other change ticks or unticks every row.
            if (!selected && _partialSelection.activeSelf) return;
            foreach (AgendaEventSelectable agendaEventItem in _eventList)
            {
                agendaEventItem.SelectEvent(selected);
            }
        }

        private void OnSearchClicked()
        {
            // Goes back to the search form and closes this list.
            AppManager.instance.popupManager.OpenPopup<PopupAgendaEventSearch>(PopupManager.PopupId.AgendaEventSearch, true);
            ClosePopup();
        }
    }
}
