using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.WebServices;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

//-----------------------------------------------------------------------
namespace App.Popups
{
    //-----------------------------------------------------------------------
    public class PopupAgendaShowEvent : Popup
    {
        //-------------------------------------------------------
        #region Serialized vars

        [Header( "PopupAgendaEvent" )]
        [SerializeField] private Button _editButton   = null ;
        [SerializeField] private Button _deleteButton = null ;
        [SerializeField] private TextMeshProUGUI _titleLabel = null;
        [SerializeField] private TextMeshProUGUI _descriptionLabel = null;
        [SerializeField] private TextMeshProUGUI _dateLabel = null;
        [SerializeField] private TextMeshProUGUI _timesLabel = null;
        [SerializeField] private TextMeshProUGUI _locationLabel = null;
        [SerializeField] private TagListButton _tagList = null;
        [SerializeField] private TextMeshProUGUI _energyLabel = null;
        [SerializeField] private EnergyView _energyView = null;	
        [SerializeField] private Image _coloredBkg = null;

        // Header contrast — recolored against the colored background by luminance.
        [SerializeField] private TMPro.SkinnedTMProUGUI  _headerLabel = null;
        [SerializeField] private TMPro.SkinnedTMProUGUI[] _cardLabels = null;
        [SerializeField] private ExternalTools.Common.UI.SkinnedImage[] _cardGraphics = null;

        [SerializeField] private ThumbsLine _thumbsLine = null;
        [SerializeField] private Transform _todoListViewsRoot = null;
        [SerializeField] private TodoListView _todoListViewPrefab = null;

        [Header("Section roots (hide-when-empty)")]
        [SerializeField] private GameObject _descriptionSection;
        [SerializeField] private GameObject _locationSection;
        [SerializeField] private GameObject _tagsSection;
        [SerializeField] private GameObject _energySection;
        [SerializeField] private GameObject _thumbsSection;
        [SerializeField] private GameObject _todoListsSection;
        [Header("New sections")]
        [SerializeField] private GameObject _recurrenceSection;
        [SerializeField] private TMPro.TextMeshProUGUI _recurrenceLabel;
        [SerializeField] private GameObject _remindersSection;
        [SerializeField] private TMPro.TextMeshProUGUI _reminderLabel;

        #endregion
        //-------------------------------------------------------
        #region Private vars

        private CalendarItem _item;

        private List<TodoListView> _todoListViews = new List<TodoListView>();

        #endregion
        //-------------------------------------------------------
        #region Init

        public void Init(CalendarItem item)
        {
            _item = item;

            // An annotation color overrides the color the calendar manager gives for the item.
            Color eventColor = item.annotation != null ? item.annotation.color : AppManager.instance.calendarManager.GetDefaultColorFromItem(item);

            _titleLabel.text = item.titleWithOverride;
            _descriptionLabel.text = item.descriptionWithOverride;
            _locationLabel.text = item.locationWithOverride;

            // The item counts as past once its end is before the local current time. Only then,
            // and only if actual energy exists, does the label say actual rather than planned. The
            // energy view shows effectiveEnergy in both cases.
            bool isPassed = item.endDateWithOverride < System.DateTime.Now;
            bool showActual = isPassed && item.hasActualEnergy;
            _energyLabel.text = showActual
                ? LangManager.L.Get("PopupCalendarEvent_ActualEnergy")
                : LangManager.L.Get("PopupCalendarEvent_PlannedEnergy");

            // The item stores minutes and the converter takes seconds. Example: 570 min becomes
            // 34200 s.
            string startTimeStr = CalendarManager.ConvertTimeInSecond(item.startMinuteWithOverride * 60f);
            string endTimeStr   = CalendarManager.ConvertTimeInSecond(item.endMinuteWithOverride * 60f);

            // "D" is the long date pattern of the current culture.
            _dateLabel.text = item.startDateWithOverride.ToString("D");
            // All-day items show a localized label instead of a time range. The null check keeps
            // the label from being set to null.
            _timesLabel.text = item.allDayWithOverride ? (LangManager.L.Get("PopupCalendarEvent_AllDay") ?? "") : startTimeStr + " - " + endTimeStr;

            _tagList.Init(item.annotation?.tags);
            _thumbsLine.Init(item.annotation?.extra?.thumb);
            _energyView.Init(item.effectiveEnergy, false);
            _coloredBkg.color = eventColor;

            ApplyHeaderContrast(eventColor);
            ApplySectionVisibility(item);

            UpdateTodoListViews();
        }

        private void ApplyHeaderContrast(UnityEngine.Color bkgColor)
        {
            // Pick the ink from the background luminance.
            ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions ink =
                bkgColor.IsDark(0.4f)
                    ? ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions.TEXT_WHITE
                    : ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions.TEXT_PRIMARY_LIGHT;

            SetInk(_headerLabel, ink);
            // The label and graphic arrays may be unset. Null entries are skipped in both loops.
            if (_cardLabels != null) foreach (var l in _cardLabels) SetInk(l, ink);
            if (_cardGraphics != null)
                foreach (var g in _cardGraphics)
                    if (g != null) g.skin = ink;
        }

        private static void SetInk(TMPro.SkinnedTMProUGUI label, ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions ink)
        {
            if (label == null) return;
            label.skin = ink;
            // Setting skin alone is followed by UpdateSkin so the label shows the new color now.
            label.UpdateSkin();
        }

        private void ApplySectionVisibility(CalendarItem item)
        {
            _descriptionSection.SetActive(!string.IsNullOrEmpty(item.descriptionWithOverride));
            _locationSection.SetActive(!string.IsNullOrEmpty(item.locationWithOverride));
            var tags = item.annotation?.tags;
            _tagsSection.SetActive(tags != null && tags.Count > 0);
            // An energy of exactly 0 hides the energy section.
            _energySection.SetActive(item.effectiveEnergy != 0);
            var thumb = item.annotation?.extra?.thumb;
            // Only the values "up" and "down" show thumbs. Any other value, or none, hides the
            // section.
            _thumbsSection.SetActive(thumb == "up" || thumb == "down");

            // Recurrence section
            if (item.recurrence != null)
            {
                _recurrenceLabel.text = item.recurrence.GetDisplayText();
                _recurrenceSection.SetActive(true);
            }
            else
            {
                _recurrenceSection.SetActive(false);
            }

            // Reminder section
            var firstReminder = item.firstReminder;
            if (firstReminder != null)
            {
                // Only the first reminder is shown, even if the item has more.
                _reminderLabel.text = FormatReminderOffset(firstReminder.offsetMinutes);
                _remindersSection.SetActive(true);
            }
            else
            {
                _remindersSection.SetActive(false);
            }

            _todoListsSection.SetActive(false);
        }

        private string FormatReminderOffset(int minutes)
        {
            // 15, 30 and 60 minutes have their own texts. Other whole hours use the hours text, so
            // 120 gives "2", and 0 also falls there and gives "0". All other values use the
            // minutes text, so 45 gives "45".
            switch (minutes)
            {
                case 15: return LangManager.L.Get("PopupCalendarEvent_Reminder_15min");
                case 30: return LangManager.L.Get("PopupCalendarEvent_Reminder_30min");
                case 60: return LangManager.L.Get("PopupCalendarEvent_Reminder_1h");
                default:
                    if (minutes % 60 == 0)
                        return LangManager.L.Get("PopupCalendarEvent_Reminder_HoursBefore")
                            .Replace("%COUNT%", (minutes / 60).ToString());
                    return LangManager.L.Get("PopupCalendarEvent_Reminder_MinutesBefore")
                        .Replace("%COUNT%", minutes.ToString());
            }
        }

        private void UpdateTodoListViews()
        {
            StartCoroutine(UpdateTodoListViewsEnum());
        }

        private IEnumerator UpdateTodoListViewsEnum()
        {
            // Views from an earlier run are destroyed first so that repeated calls don't stack
            // copies.
            foreach (var todoListView in _todoListViews)
            {
                if (todoListView != null) Destroy(todoListView.gameObject);
            }
            _todoListViews.Clear();

            // With no item, prefab or root, nothing is fetched and the section stays hidden.
            if (_item == null || _todoListViewPrefab == null || _todoListViewsRoot == null)
                yield break;

            var token = AppManager.instance.userManager.token;
            var ws = new WebServiceApiCalendarGetEventTodoLists(token, _item.id);
            yield return ws.Run();

            if (ws.hasFailed)
            {
                UnityEngine.Debug.LogWarning($"[PopupAgendaShowEvent] event todo-lists fetch failed: {ws.error}");
                yield break;
            }

            var rawLists = ws.GetResultAsList();
            if (rawLists == null) yield break;

            // Separate hidden lists from visible ones.
            var hiddenLists = new List<UserTodoLists.TodoList>();
            var visibleLists = new List<UserTodoLists.TodoList>();
            foreach (var entry in rawLists)
            {
                // Entries that are not dictionaries are skipped.
                if (!(entry is Dictionary<string, object> dict)) continue;
                var m = new UserTodoLists.TodoList(dict);
                if (UserTodoLists.IsHiddenList(m))
                    hiddenLists.Add(m);
                else
                    visibleLists.Add(m);
            }

            // Render hidden lists first (header hidden), then visible lists.
            foreach (var list in hiddenLists)
            {
                // Hidden lists are created before visible ones, so they appear first under the
                // root. Their header is turned off after Init.
                var view = Instantiate(_todoListViewPrefab, _todoListViewsRoot);
                view.Init(list, false, expand: true, insideAgenda: true, itemFilter: TodoListView.ItemFilter.All);
                // Hidden lists hide their header after Init.
                view.SetHeaderHidden(true);
                _todoListViews.Add(view);
            }
            foreach (var list in visibleLists)
            {
                var view = Instantiate(_todoListViewPrefab, _todoListViewsRoot);
                view.Init(list, false, expand: true, insideAgenda: true, itemFilter: TodoListView.ItemFilter.All);
                _todoListViews.Add(view);
            }

            // The section is shown only when at least one view was created.
            if (_todoListsSection != null)
                _todoListsSection.SetActive(_todoListViews.Count > 0);
        }

        #endregion
        //-------------------------------------------------------
        #region Popup

        protected override void Awake()
        {
            base.Awake();
            _editButton.onClick.AddListener(OnEditClicked);
            _deleteButton.onClick.AddListener(OnDeleteClicked);
            // The delete button starts hidden, so OnDeleteClicked runs only if something else
            // shows the button.
            _deleteButton.gameObject.SetActive(false);
        }

        protected override void OnDestroy()
        {
            _editButton.onClick.RemoveListener(OnEditClicked);
            _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            _item = null;
            base.OnDestroy();
        }

        private void OnEditClicked()
        {
            // The edit popup gets the same item, and this popup closes after opening it.
            AppManager.instance.popupManager.OpenPopup<PopupAgendaEvent>(PopupManager.PopupId.AgendaEvent, true)
                .Init(_item);
            ClosePopup();
        }

        private void OnDeleteClicked()
        {
            StartCoroutine(DeleteEventEnum());
        }
        private IEnumerator DeleteEventEnum()
        {
            string token = AppManager.instance.userManager.token;
            WebServiceApiCalendarDeleteEvent wsDeleteEvent = new WebServiceApiCalendarDeleteEvent(token, _item.id);
            yield return wsDeleteEvent.Run();
            // The popup closes in either case. On failure the item stays in the calendar manager
            // and only an error is logged.
            if (wsDeleteEvent.hasFailed)
            {
                UnityEngine.Debug.LogError("DeleteEventEnum Error: " + wsDeleteEvent.error);
            }
            else
            {
                AppManager.instance.calendarManager.RemoveItem(_item, true);
            }
            ClosePopup();
        }

        #endregion
    }
}
