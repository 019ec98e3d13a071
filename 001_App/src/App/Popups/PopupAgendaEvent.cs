using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using ExternalTools;
using ExternalTools.App.Menus;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using App.Managers;
using App.UI;
using App.WebServices;

namespace App.Popups
{
    /// <summary>
    /// Extends Popup and overrides its close and background hooks so both ask before discarding
    /// edits, while save, delete and reset close through ClosePopup directly.
    /// </summary>
    public class PopupAgendaEvent : Popup
    {
		public const string NEW_EVENT_ID = "999999999";

		/// <summary>
		/// Values double as page indexes in ShowPage, and their names as tab element ids and
		/// localisation suffixes in Start, so both order and spelling matter.
		/// </summary>
		public enum EventTab	// must match ScrollTabContainer's list
		{
			Classic,
			Energy,
            TodoList
		}

		/// <summary>
		/// The int value of each member is passed to the dropdown as the selected index and written
		/// into FormSnapshot; Custom is the only member that opens the recurrence popup.
		/// </summary>
		public enum RepeatChoice // must match UiDropdownList
		{
			None,
			AllDays, 
			AllWeeks,
			AllMonths,
			AllYears,
			Custom
		}

		[Header( "PopupAgendaEvent")]
		[SerializeField] private ScrollBase			_scrollTab = default;
		/// <summary>
		/// One page object per EventTab, indexed by the enum's int value; ShowPage activates only
		/// the one whose index equals the chosen tab.
		/// </summary>
		[SerializeField] private GameObject[]		_pages = default;
		[SerializeField] private Button				_okButton = default;
		[SerializeField] private Button				_deleteButton = default;
		[SerializeField] private Button				_restoreButton = default;
		[SerializeField] private Button             _resetButton = default;
		[SerializeField] private TagListButton		_tagListView = default;
        [SerializeField] private Button             _addTodoListButton = default;
        [SerializeField] private Button             _useTemplateButton = default;   // open template picker
        [SerializeField] private Button             _addStandaloneTaskButton = default;  // standalone task
        [SerializeField] private GameObject         _todoListSaveFirstInfo = default;
		[SerializeField] private Button				_repeatCustomButton = default;

		[SerializeField] private TextMeshProUGUI	_errorLabel = default;
		[SerializeField] private TextMeshProUGUI	_restoreLabel = default;
		[SerializeField] private TextMeshProUGUI	_repeatLabel = default;
		[SerializeField] private TextLocalisation	_titleTextLoc = default;
		[SerializeField] private FieldLabeledTime	_startTime = default;
		[SerializeField] private FieldLabeledTime	_endTime = default;
		[SerializeField] private TMP_InputField		_title = default;
		[SerializeField] private TMP_InputField		_description = default;
		[SerializeField] private TMP_InputField		_location = default;
		[SerializeField] private FieldLabeledDate	_fieldDate = default;
		[SerializeField] private SkinnedToggleIcon	_allDayToggle = default;
		[SerializeField] private SkinnedInputChoice	_repeatChoice = default;
        /// <summary>
        /// Activated while the all-day toggle is on; Init and OnAllDayChanged both set it from the
        /// toggle state.
        /// </summary>
        [SerializeField] private GameObject         _hideHourMinutes = default;
		[SerializeField] private GameObject			_deletePart = default;
		[SerializeField] private GameObject			_restorePart = default;
		[SerializeField] private GameObject			_resetPart = default;
		[SerializeField] private GameObject			_repeatPart = default;
		[SerializeField] private GameObject			_errorPart = default;

		[Header("Reminder")]
		[SerializeField] private ReminderSectionView _reminderSection = null;

		[Header( "Energy")]
		[SerializeField] private FieldLabeledColor		_fieldColor = default;
		[SerializeField] private InputEnergy			_plannedEnergy = default;
		[SerializeField] private InputEnergy			_actualEnergy = default;
		[SerializeField] private ThumbsDisplay          _thumbDisplay = default;

        [SerializeField] private Transform _todoListViewsRoot = default;
        [SerializeField] private TodoListView _todoListViewPrefab = default;
        private List<TodoListView> _todoListViews = new List<TodoListView>();

		/// <summary>
		/// Localisation ids used twice: ApplyEnergyLabels finds the two energy label components by
		/// matching these ids, then also uses them as text keys for the default wording.
		/// </summary>
		private const string PLANNED_ENERGY_KEY = "PopupCalendarEvent_PlannedEnergy";
		private const string ACTUAL_ENERGY_KEY  = "PopupCalendarEvent_ActualEnergy";

		/// <summary>
		/// Event day at midnight; start and end are held as seconds after it, so each start or end
		/// moment is built as _today.AddSeconds(timeInSecond).
		/// </summary>
		private DateTime		_today;
		private CalendarItem	_itemInEdition;
		private CalendarSource  _source;
        /// <summary>
        /// True when the event belongs to the internal provider or is new; it gates the delete
        /// section, the editable repeat dropdown and whether a patch writes an override block.
        /// </summary>
        private bool            _isSourceInternal;
		/// <summary>
		/// Set at the start of the patch and create coroutines, so a second tap on OK while a
		/// request runs returns at once; it is reset only on failure, because success closes the
		/// popup.
		/// </summary>
		private bool			_saving;
		/// <summary>
		/// Seconds between start and end, kept so that moving the start time drags the end along;
		/// Init and OnEndTimeChanged recompute it.
		/// </summary>
		private float			_eventDuration = 0;
		/// <summary>
		/// Working list of selected tag ids; Init copies the caller's list so form edits do not
		/// touch the item's own list before ApplyPendingAnnotationLocally.
		/// </summary>
		private List<string>    _tagIdList;
        /// <summary>
        /// Current thumb value, null when none; PatchEventEnum removes the thumb key from the extra
        /// data when it is null.
        /// </summary>
        private string          _thumb;
		/// <summary>
		/// Derived from _currentRecurrence by UpdateRepeatChoiceSelection; choosing a simple option
		/// clears the rule, so ComputeDicRecurrence then builds the recurrence from this selection
		/// alone.
		/// </summary>
		private RepeatChoice    _repeatChoiceSelected;
		private CalendarRecurrence  _currentRecurrence;
        /// <summary>
        /// Label components cached by ApplyEnergyLabels on first use; they stay null if no child
        /// carries the matching localisation id.
        /// </summary>
        private TextLocalisation _plannedEnergyLoca;
        private TextLocalisation _actualEnergyLoca;
        private TodoListView _hiddenTodoListView;   // hidden todo list (is_hidden=1): tasks are merged into the event's other todo lists, it has no header

        // reorderable list (shared component) managing drag across todo lists.
        [SerializeField] private App.UI.ReorderableList _todoListReorder = default;
        // todo lists created in the "new event" flow are parked here
        // (their parent_id stays null until the event exists).
        private readonly HashSet<string> _pendingNewEventListIds = new HashSet<string>();

		/// <summary>
		/// Loads an existing item: resolves its source, shows delete only for internal events,
		/// shows reset when the annotation source reports an occurrence or range override, then
		/// passes the override-aware values to the general Init and refreshes the restore marker.
		/// _itemInEdition is set first because the general Init branches on it.
		/// </summary>
		public void Init(CalendarItem item)
		{
			_itemInEdition = item;
			_source = AppManager.instance.calendarManager.GetSourceFromId(_itemInEdition.sourceId);
            // A missing source counts as external, so an item whose source id is unknown gets
            // neither delete, restore nor the editable repeat dropdown.
            _isSourceInternal = _source != null && _source.provider == "internal";

			_titleTextLoc.SetId("PopupCalendarEvent_Title_Edit");

			_deletePart.SetActive(_isSourceInternal);

			bool hasOverride = item.annotationSource != null && (item.annotationSource.hasOccurrenceOverride || item.annotationSource.hasRangeOverride);
			_resetPart.SetActive(hasOverride);

			if (_source != null && !_isSourceInternal)
			{
				// %SOURCE% in the localised text becomes the source's display name; internal
				// sources skip this since there is nothing to restore them to.
				_restoreLabel.text = L.Get("PopupCalendarEvent_Restore").Replace("%SOURCE%", _source.displayName);
            }

			Color itemColor = item.annotation.color;
			// Minutes become seconds for the time fields: a start minute of 510 gives 30600
			// seconds, shown as 08:30. The date passed is midnight of the override start date.
			Init(item.startDateWithOverride.Date, item.startMinuteWithOverride * 60, item.endMinuteWithOverride * 60, item.titleWithOverride, item.descriptionWithOverride, item.locationWithOverride, item.allDayWithOverride, 
				itemColor, item.plannedEnergy, item.effectiveEnergy, item.annotation?.tags, item.annotation?.extra?.thumb, item.recurrence);
			// Runs after Init so the comparison sees the filled fields.
			UpdateRestoreButton();
		}

		public void Init(DateTime today, float startTime = (8 * 3600), float endTime = (9 * 3600), string title = null, string description = null, string location = null, bool allDay = false,
			Color color = default, int plannedEnergy = 0, int actualEnergy = 0, List<string> tagIdList = null, string thumb = null, CalendarRecurrence recurrence = null)
        {
            UserEnergySettings energySettings = AppManager.instance.userManager.energySettings;	// canonical max per event = user settings.maxPerEvent

            // Cleared on every Init, RestoreEvent included, so lists parked for an earlier unsaved
            // event are neither shown nor migrated again.
            _pendingNewEventListIds.Clear();

            _today = today;
			_startTime.InitTime(startTime, AppManager.instance.popupManager.popupRoot, false, true);
			// 86399 is the last second of a day (23:59:59), so neither field can run past
			// midnight; the end field's lower bound is the start, so the end cannot precede it.
			_startTime.SetRange(0, 86399f);
			_endTime.InitTime(endTime, AppManager.instance.popupManager.popupRoot, false, true);
			_endTime.SetRange(startTime, 86399f);
			// Example: the defaults 28800 and 32400 give a duration of 3600 seconds, reused by
			// OnStartTimeChanged.
			_eventDuration = endTime - startTime;

			// Empty values are skipped rather than written, so a field keeps whatever text it had,
			// which is why RestoreEvent clears them first; SetTextWithoutNotify keeps
			// OnTextsChanged from firing while loading.
			if (!string.IsNullOrEmpty(title))
			{
				_title.SetTextWithoutNotify(title);
			}
			if (!string.IsNullOrEmpty(description))
			{
				_description.SetTextWithoutNotify(description);
			}
			if (!string.IsNullOrEmpty(location))
			{
				_location.SetTextWithoutNotify(location);
			}
			_allDayToggle.toggle.SetIsOnWithoutNotify(allDay);
			_hideHourMinutes.SetActive(allDay);

			_errorPart.SetActive(false);
			// A new event has no source and is created as internal; this must be set before
			// UpdateRepeatChoiceView reads it just below.
			if (_itemInEdition == null)
			{
				_isSourceInternal = true;
			}

			_currentRecurrence = recurrence;
			// The selection is derived from the rule before the view and the dropdown use it.
			UpdateRepeatChoiceSelection();
			UpdateRepeatChoiceView();
			// Only editable sources get the dropdown; the labels must stay in RepeatChoice order,
			// because the selected int is used as the index.
			if (_isSourceInternal)
			{
				List<string> repeatChoiceLabels = new List<string>
				{
					L.Get("PopupCalendarEvent_Repeat_None"),
					L.Get("PopupCalendarEvent_Repeat_AllDays"),
					L.Get("PopupCalendarEvent_Repeat_AllWeeks"),
					L.Get("PopupCalendarEvent_Repeat_AllMonths"),
					L.Get("PopupCalendarEvent_Repeat_AllYears"),
					L.Get("PopupCalendarEvent_Repeat_Custom"),
				};
				_repeatChoice.Init(L.Get("PopupCalendarEvent_Repeat"), repeatChoiceLabels, (int)_repeatChoiceSelected, OnRepeatChoice, null, null);
			}

			// Reminder section (pane Rappels)
			if (_reminderSection != null)
			{
				// Existing items load their reminders from the item; new events use the section's
				// new-event initialiser.
				if (_itemInEdition != null) _reminderSection.Init(_itemInEdition);
				else _reminderSection.InitNew();
			}

			// default(Color) is transparent black with all channels zero and is treated as no
			// color given; the fallback comes from the item, or from the start minute, e.g. 28800
			// seconds gives minute 480.
			Color	firstColor = color;
			if (firstColor == default(Color))
			{
				CalendarManager calendarManager = AppManager.instance.calendarManager;
				firstColor = _itemInEdition != null ? calendarManager.GetDefaultColorFromItem(_itemInEdition) : calendarManager.GetDefaultColorFromMinute(Mathf.RoundToInt(startTime / 60.0f));
			}
			_fieldColor.SetColor(firstColor);

			// Copied so later tag edits never reach the caller's list.
			_tagIdList = tagIdList != null ? new List<string>(tagIdList) : new List<string>();
			_tagListView.Init(_tagIdList, OnTagsClicked);

			_fieldDate.CalendarParentRoot = AppManager.instance.popupManager.popupRoot;
			// The date field is filled from today's day, month and year; later changes come back
			// through OnDateChanged.
			_fieldDate.SetValue(today.Day, today.Month, today.Year);

			// An event is over when its end moment is before now: the planned value is then locked
			// and the actual one editable, and the reverse for a future event, where actual shows
			// the planned value since nothing has happened yet.
			bool isOver = today.AddSeconds(endTime) < DateTime.Now;
			_plannedEnergy.SetRange(-energySettings.maxPerEvent, energySettings.maxPerEvent);
			_plannedEnergy.SetValue(plannedEnergy);
			_plannedEnergy.SetLocked(isOver);
			_actualEnergy.SetRange(-energySettings.maxPerEvent, energySettings.maxPerEvent);
			_actualEnergy.SetValue(isOver ? actualEnergy : plannedEnergy);
			_actualEnergy.SetLocked(!isOver);
            ApplyEnergyLabels(isOver);

            // Thumbs show only for past events that already exist, as decided by ShowThumbs.
            _thumb = thumb;
			bool canShowThumb = ShowThumbs( isOver);
			_thumbDisplay.gameObject.SetActive( canShowThumb);
            if (canShowThumb)
            {
                _thumbDisplay.Init(thumb, OnThumbsChanged, false);
            }

            // Goes through the coroutine wrapper so any rebuild already running is stopped first.
            UpdateTodoListViews();
		}

		/// <summary>
		/// Wires each control to its handler once per instance, and OnDestroy removes the same set.
		/// The delete, restore, reset and error sections start hidden here and are shown later by
		/// Init, UpdateRestoreButton or a failing save.
		/// </summary>
		protected override void Awake()
		{
			base.Awake();
			// Guide G3 — register anchorable areas (cache inline: OnEnable of Scripted
			// steps runs BEFORE child Start/Awake, so we resolve references eagerly here
			// rather than relying on lazy resolution at first access).
			Guides.GuideAnchors.Register(this, "Title",  _title);
			Guides.GuideAnchors.Register(this, "When",   _fieldDate, _startTime, _endTime);
			Guides.GuideAnchors.Register(this, "Tabs",   _scrollTab);
			Guides.GuideAnchors.Register(this, "Energy", _plannedEnergy, _actualEnergy);
			Guides.GuideAnchors.Register(this, "Save",   _okButton);
			_okButton.onClick.AddListener( OnOkClicked);
			_deleteButton.onClick.AddListener(OnDeleteClicked);
			_restoreButton.onClick.AddListener(OnRestoreClicked);
			_resetButton.onClick.AddListener(OnResetClicked);
            _addTodoListButton.onClick.AddListener(OnAddTodoListClicked);
			if (_useTemplateButton != null) _useTemplateButton.onClick.AddListener(OnUseTemplateClicked);
			if (_addStandaloneTaskButton != null) _addStandaloneTaskButton.onClick.AddListener(OnAddStandaloneTaskClicked);
			// Passes Custom's index as if it had been chosen in the dropdown, reopening the
			// recurrence popup with the current rule.
			_repeatCustomButton.onClick.AddListener(() => OnRepeatChoice((int)RepeatChoice.Custom, null));
            _allDayToggle.toggle.onValueChanged.AddListener(OnAllDayChanged);
			_fieldDate.onValueChanged.AddListener(OnDateChanged);
			_startTime.onTimeChanged.AddListener(OnStartTimeChanged);
			_endTime.onTimeChanged.AddListener(OnEndTimeChanged);
			_plannedEnergy.onValueChanged.AddListener( OnPlannedEnergyChanged);
			_title.onValueChanged.AddListener(OnTextsChanged);
			_description.onValueChanged.AddListener(OnTextsChanged);
			_location.onValueChanged.AddListener(OnTextsChanged);
			_errorPart.SetActive(false);
			_deletePart.SetActive(false);
			_restorePart.SetActive(false);
			_resetPart.SetActive(false);

			// Tag list actualisé en direct si un tag du scope de cet événement est supprimé
			if (AppManager.instance?.userManager?.tags != null)
				AppManager.instance.userManager.tags.onTagDeleted += OnTagDeleted;
		}

		/// <summary>
		/// Mirrors Awake: removes each listener and the tag-deleted subscription so the long-lived
		/// tags store keeps no delegate to a destroyed popup, then drops the item and source
		/// references.
		/// </summary>
		protected override void OnDestroy()
		{
			if (AppManager.instance?.userManager?.tags != null)
				AppManager.instance.userManager.tags.onTagDeleted -= OnTagDeleted;
			_okButton.onClick.RemoveListener(OnOkClicked);
			_deleteButton.onClick.RemoveListener(OnDeleteClicked);
			_restoreButton.onClick.RemoveListener(OnRestoreClicked);
			_resetButton.onClick.RemoveListener(OnResetClicked);
            _addTodoListButton.onClick.RemoveListener(OnAddTodoListClicked);
			if (_useTemplateButton != null) _useTemplateButton.onClick.RemoveListener(OnUseTemplateClicked);
			if (_addStandaloneTaskButton != null) _addStandaloneTaskButton.onClick.RemoveListener(OnAddStandaloneTaskClicked);
			// The custom button's listener is a lambda that cannot be removed by reference, so all
			// of its listeners are removed.
			_repeatCustomButton.onClick.RemoveAllListeners();
            _allDayToggle.toggle.onValueChanged.RemoveListener(OnAllDayChanged);
			_fieldDate.onValueChanged.RemoveListener(OnDateChanged);
			_startTime.onTimeChanged.RemoveListener(OnStartTimeChanged);
			_endTime.onTimeChanged.RemoveListener(OnEndTimeChanged);
			_plannedEnergy.onValueChanged.RemoveListener(OnPlannedEnergyChanged);
			_title.onValueChanged.RemoveListener(OnTextsChanged);
			_description.onValueChanged.RemoveListener(OnTextsChanged);
			_location.onValueChanged.RemoveListener(OnTextsChanged);
			_itemInEdition = null;
			_source = null;
			base.OnDestroy();
		}

		/// <summary>
		/// Builds one tab per EventTab value, with the element id set to the enum name and the
		/// label looked up as PopupCalendarEvent_Tab_ plus that name, then opens Classic. The
		/// energy tab is registered as a guide anchor here, once its element exists.
		/// </summary>
		protected void Start()
		{
			List<IScrollElem> tabList = new List<IScrollElem>();
			foreach (EventTab tab in Enum.GetValues(typeof(EventTab)))
			{
				tabList.Add(new ScrollTabElem(tab.ToString(), L.Get("PopupCalendarEvent_Tab_" + tab.ToString())));
			}
			_scrollTab.InitElems(tabList, OnClickTabElem);
			Guides.GuideAnchors.Register(this, "EnergyTab", _scrollTab.GetElem(EventTab.Energy.ToString()));
			_scrollTab.SetElemSelected(EventTab.Classic.ToString(), false);
			ShowPage(EventTab.Classic);
			// stabilize the dirty-check baseline one frame after the init cascade.
			StartCoroutine(CaptureBaselineEnum());
		}

		/// <summary>
		/// Form snapshot taken one frame after Start; while it is still null, ConfirmDiscardIfDirty
		/// treats the form as unchanged.
		/// </summary>
		private string _baseline;
		private IEnumerator CaptureBaselineEnum()
		{
			yield return null;
			_baseline = FormSnapshot();
		}

		// stable representation of the editable form (confirm on discard if it changed).
		private string FormSnapshot()
		{
			// Tags are copied and sorted ordinally so the same set picked in another order gives
			// the same snapshot; each editable value, including the recurrence as JSON and the
			// reminder minutes, is joined with a bar, so a change in any of them changes the
			// string.
			List<string> tags = _tagIdList != null ? new List<string>(_tagIdList) : new List<string>();
			tags.Sort(StringComparer.Ordinal);
			return string.Join("|",
				_title.text,
				_description.text,
				_location.text,
				_allDayToggle.toggle.isOn.ToString(),
				_today.ToString("yyyy-MM-dd"),
				_startTime.timeInSecond.ToString(),
				_endTime.timeInSecond.ToString(),
				_plannedEnergy.value.ToString(),
				_actualEnergy.value.ToString(),
				UtilsColor.ToHTML(_fieldColor.color),
				string.Join(",", tags),
				_thumb ?? "",
				((int)_repeatChoiceSelected).ToString(),
				JSON.Serialize(ComputeDicRecurrence(), false) ?? "",
				_reminderSection != null ? _reminderSection.reminderMinutes.ToString() : "");
		}

		// confirm before leaving if something was edited. false = nothing pending.
		private bool ConfirmDiscardIfDirty()
		{
			// No baseline yet, or a snapshot equal to it, means nothing would be lost, so the
			// caller closes straight away.
			if (_baseline == null || FormSnapshot() == _baseline) return false;
			PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
			// Without a confirm popup the close is not blocked.
			if (popup == null) return false;
			popup.SetTitle(LocText.GetOr("PopupCalendarEvent_QuitConfirm_Title", "Quitter sans enregistrer ?"));
			popup.SetBody(LocText.GetOr("PopupCalendarEvent_QuitConfirm_Body", "Ce que tu as saisi sera perdu."));
			popup.SetButtonLabels(LocText.GetOr("PopupCalendarEvent_QuitConfirm_Quit", "Quitter"), LocText.GetOr("PopupCalendarEvent_QuitConfirm_Stay", "Rester"));
			// Only the quit button closes this popup; choosing to stay leaves it open with the
			// edits intact, since nothing is attached to cancel.
			popup.onValidPopup += ClosePopup;
			return true;
		}

		protected override void OnCloseClicked()
		{
			// A true result means the confirm popup now owns the decision, so the base close must
			// not run.
			if (ConfirmDiscardIfDirty()) return;
			base.OnCloseClicked();
		}

		protected override void OnBackgroundClicked()
		{
			if (ConfirmDiscardIfDirty()) return;
			base.OnBackgroundClicked();
		}

		private void ShowPage(EventTab tab)
		{
			// Activates the page whose array index equals the tab's int value and deactivates the
			// others; a page beyond the enum's range stays hidden.
			int count = _pages.Length;
			for (int i = 0; i < count; ++i)
			{
				_pages[i].SetActive(i == (int)tab);
			}
		}

		private void OnClickTabElem(IScrollElem elem)
		{
			// Element ids are the enum names set in Start; case is ignored, and an id that matches
			// no tab leaves the current page shown.
			if (Enum.TryParse(elem.id, true, out EventTab tab))
			{
				ShowPage(tab);
			}
		}

		private void OnOkClicked()
		{
            // Checks run in order: a title is required, the date must be valid, then, only when
            // the daily-threshold notification is on, a predicted breach asks for confirmation and
            // saving runs only if the user accepts. Each failure shows its message in the error
            // part and keeps the popup open.
            if (string.IsNullOrEmpty(_title.text))
            {
                _errorPart.SetActive(true);
                _errorLabel.text = L.Get("PopupCalendarEvent_Error_MissingName");
                return;
            }
            if (!_fieldDate.isValid)
            {
                _errorPart.SetActive(true);
                _errorLabel.text = L.Get("PopupCalendarEvent_Error_InvalidDate");
                return;
            }
            if (NotificationsManager.IsEnabled(NotificationsManager.Type.EnergyDailyThreshold) && WouldExceedDailyEnergyThreshold(out int remaining, out int threshold))
            {
                PopupConfirm confirm = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
                confirm.SetTitle(L.Get("PopupCalendarEvent_EnergyOver_Title"));
                confirm.SetBody(L.Get("PopupCalendarEvent_EnergyOver_Body").Replace("%REMAINING%", remaining.ToString()).Replace("%THRESHOLD%", threshold.ToString()));
                confirm.onValidPopup += ProceedWithSave;
                return;
            }
            ProceedWithSave();
        }

		private void ProceedWithSave()
		{
			// An existing item whose stored recurrence is set asks which occurrences the change
			// covers before patching; the test reads the saved rule, not the one being edited, so
			// an event that only now becomes recurring patches without a scope.
			if (_itemInEdition != null)
            {
                if (_itemInEdition.recurrence != null)
                {
                    ShowRepeatChoicePopup(OnValidChoicePatchEvent);
                }
                else
                {
                    StartCoroutine(PatchEventEnum());
                }
			}
			else
			{
				StartCoroutine(CreateEventEnum());
			}
		}

        // Estimates whether the day's cumulated energy BECOMES strictly below the user's alert threshold.
        // Sums only stored effectiveEnergy of other items + currently-edited cost (what the server will compute):
        // the user's manual pre-check excludes the current event's previous effectiveEnergy to avoid double-counting.
        private bool WouldExceedDailyEnergyThreshold(out int remaining, out int threshold)
        {
            // The out values start at zero so every early return leaves them defined.
            remaining = 0;
            threshold = 0;
            UserEnergySettings energySettings = AppManager.instance?.userManager?.energySettings;
            if (energySettings == null)
            {
                Debug.Log("[EnergyGuard] no energy settings — skip");
                return false;
            }
            threshold = energySettings.thresholdPerDay;
            // 0 = "not configured" in the energy popup — never alert before the user sets a positive threshold.
            if (threshold <= 0)
            {
                Debug.Log($"[EnergyGuard] thresholdPerDay={threshold} (user has no daily threshold configured) — skip");
                return false;
            }
            // The previous cost only counts when the item already sits on this day; an item moved
            // from another day counts as zero. Energies are negative for drains, so an actual
            // value at or above the previous cost adds no drain and needs no warning.
            int previousCost = _itemInEdition != null && _itemInEdition.startDateWithOverride.Date == _today.Date ? _itemInEdition.effectiveEnergy : 0;
            if (_actualEnergy.value >= previousCost)
            {
                Debug.Log($"[EnergyGuard] cost={_actualEnergy.value} previous={previousCost} — no extra drain, skip");
                return false;
            }
            // Example: maxPerDay 10, threshold 3, other items on the day at -4 and -2, actual -3
            // with previous 0: sumCosts is -9 and remaining is 1, below 3, so the warning shows
            // with remaining 1 and threshold 3.
            int sumCosts = 0;
            List<CalendarItem> dayItems = AppManager.instance.calendarManager?.GetItemsForDay(_today.Date);
            if (dayItems != null)
            {
                foreach (CalendarItem existing in dayItems)
                {
                    // The edited item's stored value is skipped so that its new value, added
                    // below, is not counted twice.
                    if (_itemInEdition != null && existing.id == _itemInEdition.id)
                    {
                        continue;
                    }
                    sumCosts += existing.effectiveEnergy;
                }
            }
            sumCosts += _actualEnergy.value;
            remaining = energySettings.maxPerDay + sumCosts;
            bool exceed = remaining < threshold;
            Debug.Log($"[EnergyGuard] day={_today:yyyy-MM-dd} maxPerDay={energySettings.maxPerDay} sumCosts={sumCosts} remaining={remaining} threshold={threshold} exceeds={exceed}");
            return exceed;
        }

		private void OnDeleteClicked()
		{
			// Asks for confirmation first; the deletion itself starts from OnDeleteEventValidated.
			PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
			popup.SetTitle(L.Get("PopupConfirm_DeleteAgendaEvent_Title"));
			popup.SetBody(L.Get("PopupConfirm_DeleteAgendaEvent_Body"));
			popup.onValidPopup += OnDeleteEventValidated;
		}

		private void OnDeleteEventValidated()
		{
            // Recurring events need a scope, chosen in the same three-way popup used for patches.
            if (_itemInEdition.recurrence != null)
            {
                ShowRepeatChoicePopup(OnValidChoiceDeleteEvent);
            }
            else
            {
                StartCoroutine(DeleteEventEnum());
            }
        }

        private void ShowRepeatChoicePopup(Action<int, string> onValid)
        {
            // The chosen index is later cast straight to CalendarRecurrence.Scope, so the three
            // labels must stay in that enum's order; index 0, the single occurrence, is
            // preselected.
            PopupChoice popup = AppManager.instance.popupManager.OpenPopup<PopupChoice>(PopupManager.PopupId.Choice);
            List<string> choices = new List<string>
            {
                L.Get("PopupCalendarEvent_RepeatChoice_Single"),
                L.Get("PopupCalendarEvent_RepeatChoice_ThisAndFollowing"),
                L.Get("PopupCalendarEvent_RepeatChoice_All")
            };
            popup.Init(L.Get("PopupCalendarEvent_RepeatChoice_Title"), L.Get("PopupCalendarEvent_RepeatChoice_Body"), choices, 0, onValid);
        }

        private void OnValidChoicePatchEvent(int num, string choice)
        {
            // The patch request receives the scope as the enum member's name, not its index.
            string scope = ((CalendarRecurrence.Scope)num).ToString();
            StartCoroutine(PatchEventEnum(scope));
        }

        private void OnValidChoiceDeleteEvent(int num, string choice)
        {
            string scope = ((CalendarRecurrence.Scope)num).ToString();
            StartCoroutine(DeleteEventEnum(scope));
        }

		private void OnRestoreClicked()
		{
			// Reloads the source's values into the form, then checks again whether anything
			// differs, which hides the restore section when the reload matched.
			RestoreEvent();
			UpdateRestoreButton();
        }

        private void OnResetClicked()
        {
            // An occurrence override takes priority; only when there is none is a range override
            // reset with the this-and-following scope.
            if (_itemInEdition.annotationSource.hasOccurrenceOverride)
            {
                ResetAnnotation(CalendarRecurrence.Scope.single.ToString());
            }
            else if (_itemInEdition.annotationSource.hasRangeOverride)
            {
                ResetAnnotation(CalendarRecurrence.Scope.this_and_following.ToString());
            }
		}

		private void OnRepeatChoice(int choice, string label)
		{
			// Custom opens the recurrence popup and leaves the rule untouched until its result or
			// cancel callback; any other choice drops the stored rule, so ComputeDicRecurrence
			// later builds a plain frequency from the choice alone.
			_repeatChoiceSelected = (RepeatChoice)choice;
			if( _repeatChoiceSelected == RepeatChoice.Custom)
			{
				PopupAgendaRecurrence questions = AppManager.instance.popupManager.OpenPopup<PopupAgendaRecurrence>(PopupManager.PopupId.AgendaRecurrence);
				questions.Init( _currentRecurrence, OnCustomRepeatResult, _today, OnCustomRepeatCancel);
			}
			else
			{
                _currentRecurrence = null; // reinitialisation de l'interface,and supprimer la reccu
                UpdateRepeatChoiceView();
            }
        }

		private void OnCustomRepeatResult( CalendarRecurrence recurrency)
		{
			// The returned rule may turn out simple, such as plain weekly, so the selection is
			// recomputed from it rather than left at Custom, and the dropdown is moved to match.
			_currentRecurrence = recurrency;
			UpdateRepeatChoiceSelection();
			UpdateRepeatChoiceView();
			_repeatChoice.SetSelection((int)_repeatChoiceSelected);
		}

		private void OnCustomRepeatCancel()
		{
			// Cancel keeps the previous rule and moves the dropdown back to the choice that rule
			// implies, undoing the Custom selection made in OnRepeatChoice.
			UpdateRepeatChoiceSelection();
			UpdateRepeatChoiceView();
			_repeatChoice.SetSelection((int)_repeatChoiceSelected);
		}

		private void UpdateRepeatChoiceSelection()
		{
			// Starts at None, so a null rule, or a simple rule with a frequency not listed below,
			// ends as None; a rule that is not simple maps to Custom.
			_repeatChoiceSelected = RepeatChoice.None;
			if( _currentRecurrence != null)
			{
				if( _currentRecurrence.isSimple)
				{
					switch( _currentRecurrence.frequencyType)
					{
						case CalendarRecurrence.FrequencyType.DAILY:	_repeatChoiceSelected = RepeatChoice.AllDays; break;
						case CalendarRecurrence.FrequencyType.WEEKLY:	_repeatChoiceSelected = RepeatChoice.AllWeeks; break;
						case CalendarRecurrence.FrequencyType.MONTHLY:	_repeatChoiceSelected = RepeatChoice.AllMonths; break;
						case CalendarRecurrence.FrequencyType.YEARLY:	_repeatChoiceSelected = RepeatChoice.AllYears; break;
						default: break;
					}
				}
				else
				{
					_repeatChoiceSelected = RepeatChoice.Custom;
				}
			}
		}
		private void UpdateRepeatChoiceView()
		{
			// Two display modes: when the source is internal and the recurrence feature is on, the
			// dropdown stays and the summary row appears only for Custom with the rule's text;
			// otherwise the dropdown is hidden and the summary row shows the repeat label plus the
			// choice, or is hidden for None.
			bool isCustomRepeat = _repeatChoiceSelected == RepeatChoice.Custom;
			_repeatCustomButton.gameObject.SetActive(isCustomRepeat && false);
			if( _isSourceInternal && AppManager.instance.configManager.features.HasEventRecurrence )
			{
				_repeatPart.SetActive(isCustomRepeat);
				if (isCustomRepeat)
				{
					// Custom is reached here only with a rule set, because
					// UpdateRepeatChoiceSelection yields Custom only for a non-null rule and
					// OnRepeatChoice does not call this view when Custom is picked.
					_repeatLabel.text = _currentRecurrence.GetDisplayText();
				}
			}
			else
			{
				_repeatChoice.gameObject.SetActive(false);
				switch (_repeatChoiceSelected)
				{
					case RepeatChoice.None: _repeatPart.SetActive(false); break;
					case RepeatChoice.AllDays: _repeatLabel.text = $"{L.Get("PopupCalendarEvent_Repeat")} {L.Get("PopupCalendarEvent_Repeat_AllDays")}"; _repeatPart.SetActive(true); break;
					case RepeatChoice.AllWeeks: _repeatLabel.text = $"{L.Get("PopupCalendarEvent_Repeat")} {L.Get("PopupCalendarEvent_Repeat_AllWeeks")}"; _repeatPart.SetActive(true); break;
					case RepeatChoice.AllMonths: _repeatLabel.text = $"{L.Get("PopupCalendarEvent_Repeat")} {L.Get("PopupCalendarEvent_Repeat_AllMonths")}"; _repeatPart.SetActive(true); break;
					case RepeatChoice.AllYears: _repeatLabel.text = $"{L.Get("PopupCalendarEvent_Repeat")} {L.Get("PopupCalendarEvent_Repeat_AllYears")}"; _repeatPart.SetActive(true); break;
					case RepeatChoice.Custom: _repeatLabel.text = $"{L.Get("PopupCalendarEvent_Repeat")} {_currentRecurrence.GetDisplayText()}"; _repeatPart.SetActive(true); break;
				}
			}
		}

		private void UpdateRestoreButton()
		{
			// Restore is offered only for an existing item from a known external source whose form
			// differs from the source's values; for a new event nothing changes.
			if (_itemInEdition != null)
			{
				_restorePart.SetActive(_source != null && !_isSourceInternal && CompareWithItem(_itemInEdition));
			}
		}

		private bool CompareWithItem(CalendarItem item)
		{
			// Compares with the item's raw source values, not the override versions, and stops at
			// the first difference. Each field checked before that point is painted in the light
			// skin color and the differing one in the dark color; fields after it keep whatever
			// color they had.
			if (item == null)
			{
				return false;
			}
			Color darkColor = UISkinManager.currentModel.GetColor(UISkinDefinition.SkinColorDefinitions.texts_1_1);
			Color lightColor = UISkinManager.currentModel.GetColor(UISkinDefinition.SkinColorDefinitions.buttons_1_4);

			if (_fieldDate.DateTime != _today)
			{
				_fieldDate.SetColor(darkColor);
				return true;
			}
			else
			{
				_fieldDate.SetColor(lightColor);
			}
			// Seconds are turned back into minutes for the comparison: 30600 seconds gives 510.
			if (item.startMinute != (_startTime.timeInSecond / 60.0f))
            {
				_startTime.SetColor(darkColor);
				return true;
            }
			_startTime.SetColor(lightColor);
			if (item.endMinute != (_endTime.timeInSecond / 60.0f))
			{
				_endTime.SetColor(darkColor);
				return true;
			}
			_endTime.SetColor(lightColor);
			if (_title.text != item.title)
			{
				_title.textComponent.color = darkColor;
				return true;
			}
			_title.textComponent.color = lightColor;
			if (_location.text != item.location)
			{
				_location.textComponent.color = darkColor;
				return true;
			}
			_location.textComponent.color = lightColor;
			if (_description.text != item.description)
			{
				_description.textComponent.color = darkColor;
				return true;
			}
			_description.textComponent.color = lightColor;
			if (_allDayToggle.toggle.isOn != item.allDay)
			{
				_allDayToggle.label.color = darkColor;
				return true;
			}
			_allDayToggle.label.color = lightColor;
			return false;
        }

		private void OnTagsClicked()
		{
			// The tags popup starts from the working list; its result goes through OnTagsChanged,
			// which may first ask about energy caps.
			PopupTags popup = AppManager.instance.popupManager.OpenPopup<PopupTags>(PopupManager.PopupId.Tags);
			popup.Init(_tagIdList);
			popup.onValidPopup.AddListener( OnTagsChanged);
		}

        private void OnAddTodoListClicked()
        {
			PopupEditTodoList popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoList>(PopupManager.PopupId.EditTodoList);
			// A new event has no id yet, so the list is created without a parent and parked by
			// OnTodoListChanged.
			popup.InitNewTodoList( _itemInEdition != null ? _itemInEdition.id : null, false);
			popup.onTodoListChanged.AddListener( OnTodoListChanged);
        }

		// creates a standalone task attached to this event (always internal source).
		private void OnAddStandaloneTaskClicked()
		{
			// Standalone tasks need the event's id as scope; for a new event the view rebuild also
			// hides this button.
			if (_itemInEdition == null) { return; }
			PopupEditTodoItem popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoItem>(PopupManager.PopupId.EditTodoItem);
			popup.InitNewStandaloneTask(_itemInEdition.id, false);
			popup.onTodoItemChanged.AddListener(OnStandaloneTaskChanged);
		}
		private void OnStandaloneTaskChanged(PopupEditTodoItem.TodoItemEvent evt, UserTodoLists.TodoItem item)
		{
			// Only additions trigger a rebuild of the views.
			if (evt == PopupEditTodoItem.TodoItemEvent.ADDED) { UpdateTodoListViews(); }
		}

		// pick a template (todo list or standalone task) and instantiate it
		// in the event scope under a unique title.
		private void OnUseTemplateClicked()
		{
			PopupChooseTodoTemplate popup = AppManager.instance.popupManager.OpenPopup<PopupChooseTodoTemplate>(PopupManager.PopupId.ChooseTodoTemplate);
			popup.Init(OnTemplateChosen);
		}
		private void OnTemplateChosen(PopupChooseTodoTemplate.Choice choice)
		{
			// With no item being edited, the scope id falls back to NEW_EVENT_ID.
			string eventId = _itemInEdition != null ? _itemInEdition.id : NEW_EVENT_ID;
			if (choice.isStandaloneTask)
			{
				// A standalone choice that carries no task template does nothing.
				if (choice.taskTemplate != null) { StartCoroutine(InstantiateTaskTemplateEnum(choice.taskTemplate, eventId)); }
			}
			else if (!string.IsNullOrEmpty(choice.templateId))
			{
				StartCoroutine(ApplyTemplateEnum(choice.templateId, eventId));
			}
		}

		// instantiate a task template → create a standalone task in the hidden list (hidden from older clients).
		private IEnumerator InstantiateTaskTemplateEnum(UserTodoLists.TodoItem taskTemplate, string eventId)
		{
			// target stays null if the hidden list could not be found or created, and then no
			// request is sent.
			UserTodoLists.TodoList target = null;
			yield return TodoHiddenList.EnsureEnum(eventId, l => target = l);
			if (target == null) { yield break; }
			string token = AppManager.instance.userManager.token;
			WebServiceApiTodoCreateListItem ws = new WebServiceApiTodoCreateListItem(token, target.id, taskTemplate.title, taskTemplate.notes, taskTemplate.isImportant);
			yield return ws.Run();
			if (!ws.hasFailed)
			{
				UserTodoLists.TodoItem created = new UserTodoLists.TodoItem(ws.GetResultAsDic());
				AppManager.instance.userManager.todoLists.UpdateTodoListItem(created, target.id);
			}
			UpdateTodoListViews();
		}

		// copy a list template's structure into the event's list, rename to a unique title if it collides.
		private IEnumerator ApplyTemplateEnum(string templateId, string eventId)
		{
			string token = AppManager.instance.userManager.token;
			string wanted = AppManager.instance.userManager.todoTemplates?.GetTodoTemplateFromId(templateId)?.title;
			// A unique title is computed only when the template has a title; otherwise null goes
			// to the request.
			string title = string.IsNullOrEmpty(wanted) ? null : AppManager.instance.userManager.todoLists.FindAvailableTitleInScope(wanted, eventId);
			WebServiceApiTodoApplyTemplate ws = new WebServiceApiTodoApplyTemplate(token, templateId, title, eventId);
			yield return ws.Run();
			yield return AppManager.instance.userManager.FetchTodoListsEnum();
			UpdateTodoListViews();
		}

        private void OnTodoListChanged(PopupEditTodoList.TodoListEvent todoListEvent, UserTodoLists.TodoList todoList)
        {
            // Only additions are handled; for a new event the list id is kept so
            // GetPendingNewEventLists can show it and MigrateNewEventTodoListsEnum can move it
            // under the event once it is created.
            if (todoListEvent == PopupEditTodoList.TodoListEvent.ADDED)
            {
                if (_itemInEdition == null && todoList != null) { _pendingNewEventListIds.Add(todoList.id); }   // park the new list until the event exists
                UpdateTodoListViews();
            }
        }

        /// <summary>
        /// Handle of the running rebuild; starting a new one stops the previous, so two rebuilds
        /// cannot both add views after their fetches finish.
        /// </summary>
        private Coroutine _updateTodoListViewsCoroutine;
        private void UpdateTodoListViews()
        {
            if (_updateTodoListViewsCoroutine != null) { StopCoroutine(_updateTodoListViewsCoroutine); }
            _updateTodoListViewsCoroutine = StartCoroutine(UpdateTodoListViewsEnum());
        }

        private IEnumerator UpdateTodoListViewsEnum()
        {
            // Each rebuild first destroys the views it created, the hidden list's view included,
            // then creates fresh ones.
            foreach (TodoListView todoListView in _todoListViews)
            {
                if (todoListView != null) { Destroy(todoListView.gameObject); }
            }
            _todoListViews.Clear();
			// Vue de la todo list cachée (is_hidden=1) — ses tâches sont fusionnées dans les todo lists du jour
			// ET elle n'a pas de header ("Tâches de l'évènement").
			if (_hiddenTodoListView != null) { Destroy(_hiddenTodoListView.gameObject); _hiddenTodoListView = null; }
            // New event: there is nothing to fetch yet, so only the parked lists from the local
            // cache are shown, and the task and template buttons are hidden.
            if (_itemInEdition == null)
            {
                _addTodoListButton.gameObject.SetActive(true);
				if (_addStandaloneTaskButton != null) { _addStandaloneTaskButton.gameObject.SetActive(false); }  // new: no scope yet
				if (_useTemplateButton != null) { _useTemplateButton.gameObject.SetActive(false); }
                if (_todoListSaveFirstInfo != null) { _todoListSaveFirstInfo.SetActive(false); }
                RenderTodoListViews(GetPendingNewEventLists());   // staged lists for a not-yet-created event
            }
            else
            {
                _addTodoListButton.gameObject.SetActive(true);
				if (_addStandaloneTaskButton != null) { _addStandaloneTaskButton.gameObject.SetActive(true); }
				if (_useTemplateButton != null)
				{
					// The template button needs both the feature flag and at least one template
					// the user can choose.
					bool featureOn = AppManager.instance.configManager.features.HasTodoListTemplates;
					bool hasAny = AppManager.instance.userManager.todoTemplates?.HasAnyChooseableTemplate() ?? false;
					_useTemplateButton.gameObject.SetActive(featureOn && hasAny);
				}
                if (_todoListSaveFirstInfo != null) { _todoListSaveFirstInfo.SetActive(false); }
				// drag works within an event (the hidden list is fluid across the whole list); disabled for not-yet-created events (staged lists).
				if (_todoListReorder != null)
				{
					// Reorder setup runs before the fetch: rows are cleared now and re-registered
					// below as regular lists are created.
					_todoListReorder.ClearRows();
					_todoListReorder.SetEnabled(true);   // drag reorder — re-enabled after any view rebuild (it cleared the handles)
					_todoListReorder.onReordered = OnTodoListsReordered;
					_todoListReorder.onCommit = CommitTodoListsReorder;
				}
                string token = AppManager.instance.userManager.token;
                WebServiceApiCalendarGetEventTodoLists ws = new WebServiceApiCalendarGetEventTodoLists(token, _itemInEdition.id);
                yield return ws.Run();
                // On a failed fetch the rebuild ends with no views, since the old ones were
                // already destroyed.
                if (ws.hasFailed)
                {
                    Debug.LogWarning("[PopupAgendaEvent] event todo-lists fetch failed: " + ws.error);
                    yield break;
                }
                List<object> todoLists = ws.GetResultAsList();
                if (todoLists != null)
                {
                    // Lists are split so hidden ones are instantiated first, placing them above
                    // the regular ones under the same root.
                    List<UserTodoLists.TodoList> hiddenLists = new List<UserTodoLists.TodoList>();
                    List<UserTodoLists.TodoList> regularLists = new List<UserTodoLists.TodoList>();
                    foreach (object item in todoLists)
                    {
                        Dictionary<string, object> data = item as Dictionary<string, object>;
                        if (data != null)
                        {
                            UserTodoLists.TodoList todoList = new UserTodoLists.TodoList(data);
                            if (UserTodoLists.IsHiddenList(todoList)) { hiddenLists.Add(todoList); } else { regularLists.Add(todoList); }
                        }
                    }
                    foreach (UserTodoLists.TodoList todoList in hiddenLists)
                    {
                        TodoListView todoListView = Instantiate(_todoListViewPrefab, _todoListViewsRoot);
                        todoListView.Init(todoList, /*editionMode*/ true, /*undoable*/ true, /*eventMode*/ true, TodoListView.ItemFilter.All);
                        todoListView.SetHeaderHidden(true);   // no header for the hidden list — its tasks are merged into the other lists
						todoListView.onTodoListEvent.AddListener(OnTodoListEvent);
                        // When several hidden lists come back, this field keeps the view of the
                        // last one.
                        _hiddenTodoListView = todoListView;
                    }
                    foreach (UserTodoLists.TodoList todoList in regularLists)
                    {
                        TodoListView todoListView = Instantiate(_todoListViewPrefab, _todoListViewsRoot);
                        todoListView.Init(todoList, /*editionMode*/ true, /*undoable*/ true, /*eventMode*/ true, TodoListView.ItemFilter.All);
                        todoListView.onTodoListEvent.AddListener(OnTodoListEvent);
						// drag reorder — register the list's drag handle (consumed in store mode).
						if (_todoListReorder != null && todoListView.listDragHandle != null)
						{
							_todoListReorder.RegisterRow(todoListView.listDragHandle, todoListView.listModeTrigger);
						}
                        _todoListViews.Add(todoListView);
                    }
                }
            }
        }

		// lists created during event creation (not yet persisted to an event).
		private List<UserTodoLists.TodoList> GetPendingNewEventLists()
		{
			// Keeps the order of the user's cached lists rather than the order they were parked;
			// parked ids not found in the cache are skipped.
			List<UserTodoLists.TodoList> result = new List<UserTodoLists.TodoList>();
			List<UserTodoLists.TodoList> all = AppManager.instance.userManager.todoLists?.todoLists;
			if (all == null) { return result; }
			foreach (UserTodoLists.TodoList list in all)
			{
				if (list != null && _pendingNewEventListIds.Contains(list.id)) { result.Add(list); }
			}
			return result;
		}

		// same grouping as the online branch (hidden lists first).
		private void RenderTodoListViews(List<UserTodoLists.TodoList> lists)
		{
			// Same layout as the fetched branch but registers no drag handles, and
			// OnTodoListsReordered ignores moves while there is no item.
			if (lists == null) { return; }
			foreach (UserTodoLists.TodoList todoList in lists)
			{
				if (!UserTodoLists.IsHiddenList(todoList)) { continue; }
				TodoListView todoListView = Instantiate(_todoListViewPrefab, _todoListViewsRoot);
				todoListView.Init(todoList, /*editionMode*/ true, /*undoable*/ true, /*eventMode*/ true, TodoListView.ItemFilter.All);
				todoListView.SetHeaderHidden(true);   // no header for the hidden (is_hidden=1) list
				todoListView.onTodoListEvent.AddListener(OnTodoListEvent);
				_hiddenTodoListView = todoListView;
			}
			foreach (UserTodoLists.TodoList todoList in lists)
			{
				if (UserTodoLists.IsHiddenList(todoList)) { continue; }
				TodoListView todoListView = Instantiate(_todoListViewPrefab, _todoListViewsRoot);
				todoListView.Init(todoList, /*editionMode*/ true, /*undoable*/ true, /*eventMode*/ true, TodoListView.ItemFilter.All);
				todoListView.onTodoListEvent.AddListener(OnTodoListEvent);
				_todoListViews.Add(todoListView);
			}
		}

		// drag reorder — fixes the visual order during a drag (no server).
		private void OnTodoListsReordered(int from, int to)
		{
			// Moves outside the list bounds are ignored. Example: views A, B, C with from 0 and to
			// 2 become B, C, A; the new id order is applied to the local cache for this event's
			// scope at once, and the server write waits for CommitTodoListsReorder.
			if (_itemInEdition == null || from == to) { return; }
			if (from < 0 || to < 0 || from >= _todoListViews.Count || to >= _todoListViews.Count) { return; }
			TodoListView moved = _todoListViews[from];
			_todoListViews.RemoveAt(from);
			_todoListViews.Insert(to, moved);
			List<string> orderedIds = new List<string>();
			foreach (TodoListView view in _todoListViews) { orderedIds.Add(view.id); }
			AppManager.instance.userManager.todoLists.ReorderListsInScope(_itemInEdition.id, orderedIds);
		}

		// drag reorder — a single server write at drop.
		private void CommitTodoListsReorder()
		{
			// Sends the full id order of the regular lists as it stands after the drag, in one
			// request.
			List<string> orderedIds = new List<string>();
			foreach (TodoListView view in _todoListViews) { orderedIds.Add(view.id); }
			StartCoroutine(ReorderTodoListsEnum(orderedIds));
		}

		private IEnumerator ReorderTodoListsEnum(List<string> orderedIds)
		{
			string token = AppManager.instance.userManager.token;
			WebServiceApiTodoReorderLists ws = new WebServiceApiTodoReorderLists(token, orderedIds);
			yield return ws.Run();
			// A failed write is only logged; the local order set during the drag stays.
			if (ws.hasFailed) { Debug.LogWarning("[PopupAgendaEvent] Todo-list reorder commit failed. err=" + ws.error); }
		}

        private void OnTodoListEvent(TodoListView.TodoListEvent todoListEvent, TodoListView view)
        {
            // Completion changes and deletions rebuild all views from the server; other view
            // events are ignored.
            if (todoListEvent == TodoListView.TodoListEvent.COMPLETION_CHANGED || todoListEvent == TodoListView.TodoListEvent.DELETE_VIEW)
            {
                UpdateTodoListViews();
            }
        }

        private void OnTagsChanged(List<string> tagIdList)
		{
			// The energy change is the difference of the two tag sums. Example: old tags 2, new
			// tags 5, planned 3, so newPlanned is 6; with a per-event max of 5 that overflows, and
			// with a per-day max of 4 the day overflows too, so the confirm offers to raise both
			// caps to 6.
			int oldTagsEnergy = AppManager.instance.userManager.tags.GetTagsEnergy(_tagIdList);
			int newTagsEnergy = AppManager.instance.userManager.tags.GetTagsEnergy(tagIdList);
			int tagsDelta = newTagsEnergy - oldTagsEnergy;
			int newPlanned = _plannedEnergy.value + tagsDelta;
			// A locked actual value follows planned; an editable one moves by the same delta.
			int newActual = _actualEnergy.locked ? newPlanned : _actualEnergy.value + tagsDelta;
			int maxAbs = Mathf.Max(Mathf.Abs(newPlanned), Mathf.Abs(newActual));
			UserEnergySettings energySettings = AppManager.instance.userManager.energySettings;   // canonical per-event/per-day caps
			int maxPerEvent = energySettings.maxPerEvent;
			int maxPerDay = energySettings.maxPerDay;
			if (maxAbs > maxPerEvent)
			{
				bool dayAlsoOverflows = maxAbs > maxPerDay;
				int newMaxPerDay = dayAlsoOverflows ? maxAbs : maxPerDay;
				string bodyKey = dayAlsoOverflows ? "PopupCalendarEvent_TagEnergyOverflowWithDay_Body" : "PopupCalendarEvent_TagEnergyOverflow_Body";
				PopupConfirm confirm = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm);
				confirm.SetTitle(L.Get("PopupCalendarEvent_TagEnergyOverflow_Title"));
				confirm.SetBody(L.Get(bodyKey).Replace("%TOTAL%", maxAbs.ToString()).Replace("%MAX%", maxPerEvent.ToString()).Replace("%MAXDAY%", maxPerDay.ToString()).Replace("%NEW%", maxAbs.ToString()));
				// Accepting raises the caps on the server and then applies the tags; declining
				// still applies them under the current caps.
				confirm.onValidPopup += () => StartCoroutine(ExtendMaxPerEventAndApplyEnum(tagIdList, oldTagsEnergy, newTagsEnergy, maxAbs, newMaxPerDay));
				confirm.onCancelPopup += () => ApplyTagsChanged(tagIdList, oldTagsEnergy, newTagsEnergy);
				return;
			}
			ApplyTagsChanged(tagIdList, oldTagsEnergy, newTagsEnergy);
		}

		private void ApplyTagsChanged(List<string> tagIdList, int oldTagsEnergy, int newTagsEnergy)
		{
			// Takes the popup's list as the new working list and shifts both energies by the tag
			// delta, the actual one mirroring planned while it is locked.
			_tagIdList = tagIdList;
			_tagListView.UpdateViews(tagIdList);
			_plannedEnergy.SetValue(_plannedEnergy.value + newTagsEnergy - oldTagsEnergy);
			if (_actualEnergy.locked)
			{
				_actualEnergy.SetValue(_plannedEnergy.value);
			}
			else
			{
				_actualEnergy.SetValue(_actualEnergy.value + newTagsEnergy - oldTagsEnergy);
			}
		}

		private IEnumerator ExtendMaxPerEventAndApplyEnum(List<string> tagIdList, int oldTagsEnergy, int newTagsEnergy, int newMaxPerEvent, int newMaxPerDay)
		{
			// Sends every energy setting with only the two maxima changed; on success the local
			// settings and both input ranges widen to the new per-event max. The tags are applied
			// whether or not the call failed.
			UserEnergySettings settings = AppManager.instance.userManager.energySettings;
			string token = AppManager.instance.userManager.token;
			WebServiceApiEnergySettingsSet ws = new WebServiceApiEnergySettingsSet(token, newMaxPerDay, newMaxPerEvent, settings.thresholdPerDay, settings.thresholdPerWeek, settings.displayInAgenda, settings.pauseRemindersPerDay);
			yield return ws.Run();
			if (!ws.hasFailed)
			{
				settings.maxPerEvent = newMaxPerEvent;
				settings.maxPerDay = newMaxPerDay;
				_plannedEnergy.SetRange(-newMaxPerEvent, newMaxPerEvent);
				_actualEnergy.SetRange(-newMaxPerEvent, newMaxPerEvent);
			}
			ApplyTagsChanged(tagIdList, oldTagsEnergy, newTagsEnergy);
		}

		// Tag list actualisé en direct si un des tags était sélectionné pour cet événement
		// a été supprimé sans que la popup ne soit fermée
		private void OnTagDeleted(UserTags.Tag tag)
		{
			// Ignores tags this event does not use; otherwise drops the id and subtracts that
			// tag's energy from planned, and from actual either directly or by mirroring planned.
			if (tag == null || _tagIdList == null || !_tagIdList.Contains(tag.id)) return;
			_tagIdList.Remove(tag.id);
			_tagListView.UpdateViews(_tagIdList);
			int newPlanned = _plannedEnergy.value - tag.energy;
			_plannedEnergy.SetValue(newPlanned);
			if (_actualEnergy.locked) _actualEnergy.SetValue(newPlanned);
			else _actualEnergy.SetValue(_actualEnergy.value - tag.energy);
		}

		private void ApplyPendingAnnotationLocally()
		{
			if (_itemInEdition?.annotation == null) return;

			// Reflect the new tag list + energies on the local item right away so the caller
			// (e.g. day popup) can recompute its coloration before jumping to another date.
			// The server will confirm the same values on the next refresh.
			HashSet<string> pendingIds = _tagIdList != null ? new HashSet<string>(_tagIdList) : new HashSet<string>();
			// Remove tags no longer present
			List<string> existing = _itemInEdition.annotation.tags;
			if (existing != null)
			{
				// Iterates over a copy, so the loop is unaffected if RemoveTag edits the
				// annotation's list.
				List<string> toRemove = new List<string>(existing);
				foreach (string tagId in toRemove)
				{
					if (!pendingIds.Contains(tagId)) _itemInEdition.annotation.RemoveTag(tagId);
				}
			}
			// Add new tags (this also bumps effectiveEnergy)
			foreach (string tagId in pendingIds)
			{
				_itemInEdition.annotation.AddTag(tagId);
			}
			// Energies are set last so the form's values win over any change AddTag or RemoveTag
			// made to them.
			_itemInEdition.annotation.SetPlannedEnergy(_plannedEnergy.value);
			_itemInEdition.annotation.SetActualEnergy(_actualEnergy.value);
		}

		private void OnPlannedEnergyChanged(int energy)
		{
			// While the event is in the future the actual value is locked and simply mirrors
			// planned.
			if (_actualEnergy.locked)
			{
				_actualEnergy.SetValue(energy);
			}
		}

		private void OnTextsChanged(string title)
		{
			// The changed text is not used; any edit just rechecks the restore marker.
			UpdateRestoreButton();
		}

		private void OnThumbsChanged(string thumb)
		{
            _thumb = thumb;
        }

        private void OnAllDayChanged(bool toggle)
        {
            // Toggling all-day hides the time fields and clears any shown error.
            _hideHourMinutes.SetActive(toggle);
            _errorPart.SetActive(false);
            UpdateRestoreButton();
        }

        private void OnStartTimeChanged(float timeInSeconds)
		{
			// The end is pushed to keep the previous duration, capped at the last second of the
			// day. Example: duration 3600 and a new start of 84600 (23:30) gives min(88200,
			// 86399), so the end becomes 23:59:59.
			_endTime.SetRange(timeInSeconds, 86399f);
			_endTime.SetTime(Mathf.Min(timeInSeconds + _eventDuration, 86399f));
			UpdateEnergyLocks();
			UpdateRestoreButton();
		}

		private void OnEndTimeChanged(float timeInSeconds)
        {
			// Duration is read back from both fields, so it matches what each field actually
			// holds.
			_eventDuration = _endTime.timeInSecond - _startTime.timeInSecond;
			UpdateEnergyLocks();
			UpdateRestoreButton();
        }

		private void OnDateChanged(FieldLabeledDate fieldDate, int day, int month, int year)
		{
			// A new date can turn a past event into a future one or back, so the energy locks are
			// recomputed.
			_today = new DateTime(year, month, day);
			UpdateEnergyLocks();
			UpdateRestoreButton();
		}

		private void ApplyEnergyLabels(bool isOver)
        {
            if (_plannedEnergyLoca == null || _actualEnergyLoca == null)
            {
                // Labels are located once by scanning all children, inactive ones included, for
                // the two ids, then cached in the fields.
                TextLocalisation[] allLocs = GetComponentsInChildren<TextLocalisation>(true);
                foreach (TextLocalisation loc in allLocs)
                {
                    if (loc.Id == PLANNED_ENERGY_KEY) _plannedEnergyLoca = loc;
                    else if (loc.Id == ACTUAL_ENERGY_KEY) _actualEnergyLoca = loc;
                }
            }
            if (_plannedEnergyLoca != null)
            {
                // Past event: the planned label switches to its past-tense key with a fixed
                // fallback text; a future event uses the normal key.
                string key = isOver ? "PopupCalendarEvent_PlannedEnergy_Past" : PLANNED_ENERGY_KEY;
                string fb = isOver ? "Énergie estimée (évènement passé) :" : L.Get(PLANNED_ENERGY_KEY);
                LocText.Apply(_plannedEnergyLoca.GetComponent<TMP_Text>(), key, fb);
            }
            if (_actualEnergyLoca != null)
            {
                // The actual label is the mirror case: normal key for a past event, a future-tense
                // key with a fixed fallback for a future one.
                string key = isOver ? ACTUAL_ENERGY_KEY : "PopupCalendarEvent_ActualEnergy_Future";
                string fb = isOver ? L.Get(ACTUAL_ENERGY_KEY) : "Énergie effective (après l'évènement) :";
                LocText.Apply(_actualEnergyLoca.GetComponent<TMP_Text>(), key, fb);
            }
        }

        private void UpdateEnergyLocks()
		{
			// The same past test as in Init, rerun whenever the date or a time changes.
			bool isOver = _today.AddSeconds(_endTime.timeInSecond) < DateTime.Now;
			_plannedEnergy.SetLocked(isOver);
			_actualEnergy.SetLocked(!isOver);
            ApplyEnergyLabels(isOver);

            bool canShowThumb = ShowThumbs( isOver);
            // The thumb display is initialised only when it goes from hidden to shown, so a
            // display already showing keeps its state.
            if (canShowThumb && !_thumbDisplay.gameObject.activeSelf)
			{
				_thumbDisplay.Init(_thumb, OnThumbsChanged, false);
            }
			_thumbDisplay.gameObject.SetActive( canShowThumb);
		}

        private bool ShowThumbs( bool isOver)
		{
			// Thumbs need a saved item and an event that has ended.
			return isOver && _itemInEdition != null;
		}

		private Dictionary<string, object> ComputeDicRecurrence()
		{
			// None gives null, which FormSnapshot serializes and the create and patch requests
			// send as the recurrence. Example: AllWeeks gives a dictionary with frequency WEEKLY;
			// Custom sends the stored rule's data, or null when there is no rule.
			Dictionary<string, object> dic = null;
			if (_repeatChoiceSelected != RepeatChoice.None)
			{
                dic = new Dictionary<string, object>();
				switch 	(_repeatChoiceSelected)
				{
					case RepeatChoice.AllDays: dic["frequency"] = CalendarRecurrence.FrequencyType.DAILY.ToString(); break;
					case RepeatChoice.AllWeeks: dic["frequency"] = CalendarRecurrence.FrequencyType.WEEKLY.ToString(); break;
					case RepeatChoice.AllMonths: dic["frequency"] = CalendarRecurrence.FrequencyType.MONTHLY.ToString(); break;
					case RepeatChoice.AllYears: dic["frequency"] = CalendarRecurrence.FrequencyType.YEARLY.ToString(); break;
					case RepeatChoice.Custom:
					{
						dic = _currentRecurrence != null ? _currentRecurrence.GetDataAsDic() : null;
						break;
					}
			}
            }
			return dic;
        }

		private IEnumerator PatchEventEnum(string scope = null)
		{
			// Returns at once while another save is running; the flag is reset only on failure,
			// since success ends by closing the popup.
			if (_saving) yield break;
			_saving = true;
			bool failed = false;

			if (_itemInEdition != null)
			{
				// Tags are copied into an object list for the request; an empty or null working
				// list sends an empty list.
				List<object> tagList = new List<object>();
				if (_tagIdList != null && _tagIdList.Count > 0)
				{
					foreach (string tagId in _tagIdList)
					{
						tagList.Add(tagId);
					}
				}

				Dictionary<string, object> currentExtraData = _itemInEdition.annotation?.extra?.GetDataAsDic();
				// A copy of the item's extra data, so unrelated keys survive the patch while the
				// item's own dictionary is left as it is.
				Dictionary<string, object> extraData = currentExtraData != null ? new Dictionary<string, object>(currentExtraData) : new Dictionary<string, object>();

				// Dictionnaire d'annotation — visual & energy data
				Dictionary<string, object> dicAnnotation = new Dictionary<string, object>
				{
					["color"] = UtilsColor.ToHTML(_fieldColor.color),
					["energy_planned_points"] = _plannedEnergy.value,
					["energy_points"] = _actualEnergy.value,
					["extra"] = extraData,
					["tags"] = tagList,
				};
				// extraData is the same dictionary object referenced from dicAnnotation, so this
				// edit and the override edits below still reach the request after the annotation
				// was built.
				if (_thumb != null) extraData["thumb"] = _thumb;
				else extraData.Remove("thumb");

				// Dictionnaire de PATCH event
				DateTime startDatedUtc = _today.AddSeconds(_startTime.timeInSecond).ToUniversalTime();
				DateTime endDatedUtc = _today.AddSeconds(_endTime.timeInSecond).ToUniversalTime();
				// When the stored item is all-day, the end moves one day later: an end of 86399 on
				// the 5th becomes 23:59:59 local on the 6th, expressed in UTC.
				if (_itemInEdition.allDay) endDatedUtc = endDatedUtc.AddDays(1);

				Dictionary<string, object> dicEvent = new Dictionary<string, object>
				{
					["all_day"] = _allDayToggle.toggle.isOn,
					["title"] = _title.text,
					["description"] = _description.text,
					["location"] = _location.text,
					["start"] = startDatedUtc.ToString("o"),
					 ["end"] = endDatedUtc.ToString("o"),
					 ["annotation"] = dicAnnotation,
					 ["recurrence"] = ComputeDicRecurrence(),
					 ["clear_recurrence"] = _itemInEdition.recurrence != null && _repeatChoiceSelected == RepeatChoice.None,
					["tzid"] = "Europe/Paris",
				};

				// True when there is no scope or the single scope; wider scopes drop any stored
				// override from the extra data.
				bool hasInternalProvider = string.IsNullOrEmpty(scope) || scope == CalendarRecurrence.Scope.single.ToString();
				if (!hasInternalProvider)
				{
					extraData.Remove("override");
				}

				// IF source != "internal" THEN annotation.extra IS an override
				if (!_isSourceInternal && hasInternalProvider)
				{
                    // Starts from a copy of the existing override and keeps only the fields that
                    // now differ from the source's raw values; a field set back to its source
                    // value loses its override entry.
                    Dictionary<string, object> dicOverride = extraData.TryGetValue("override", out object existingOverride) && existingOverride is Dictionary<string, object> existingDic
                        ? new Dictionary<string, object>(existingDic)
                        : new Dictionary<string, object>();
                    extraData["override"] = dicOverride;
                    SetOverride(dicOverride, "title", _itemInEdition.title != _title.text, _title.text);
                    SetOverride(dicOverride, "location", _itemInEdition.location != _location.text, _location.text);
                    SetOverride(dicOverride, "description", _itemInEdition.description != _description.text, _description.text);
                    SetOverride(dicOverride, "start", _itemInEdition.startDateUtc != startDatedUtc, startDatedUtc.ToString("o"));
                    SetOverride(dicOverride, "end", _itemInEdition.endDateUtc != endDatedUtc, endDatedUtc.ToString("o"));
                    SetOverride(dicOverride, "all_day", _itemInEdition.allDay != _allDayToggle.toggle.isOn, _allDayToggle.toggle.isOn);
				}

				// The local item is updated before the request so calendar views can redraw right
				// away.
				ApplyPendingAnnotationLocally();
				AppManager.instance.calendarManager.NeedUpdateViews();
				// annotationOverrides remains null - pas utilisé pour le patch d'un event interne
				yield return AppManager.instance.calendarManager.PatchEventEnum(_itemInEdition, dicEvent, dicAnnotation, scope, null, (string error) =>
				{
					// The error callback only records the failure and shows the message; the check
					// below then keeps the popup open and frees _saving.
					failed = true;
					_errorPart.SetActive(true);
					_errorLabel.text = L.Get("PopupCalendarEvent_Error_Generic");
					Debug.LogError("PatchEventEnum Error: " + error);
				});
			}
			if (failed)
			{
				_saving = false;
				yield break;   // do not close the popup on failure
			}
			// Persist reminder choices for this event (after potential create/patch success)
			if (_itemInEdition != null && !string.IsNullOrEmpty(_itemInEdition.id) && _reminderSection != null)
			{
				// Reminders are saved only after the patch succeeded, using the existing id; the views
				// refresh after, so the item holds the saved ones.
				yield return _reminderSection.SaveEnum(_itemInEdition.id);
				AppManager.instance.calendarManager.NeedUpdateViews();
			}
			ClosePopup();
		}

		private static void SetOverride(Dictionary<string, object> dicOverride, string key, bool differs, object value)
        {
			if (differs)
				dicOverride[key] = value;
			else
				dicOverride.Remove(key);
        }

		private IEnumerator CreateEventEnum()
        {
			if (_saving) yield break;
			_saving = true;
			string token = AppManager.instance.userManager.token;

			List<object> tagList = new List<object>();
			if (_tagIdList != null && _tagIdList.Count > 0)
			{
				foreach (string tagId in _tagIdList)
				{
					tagList.Add(tagId);
				}
			}
			Dictionary<string, object> annotation = new Dictionary<string, object>
			{
				["color"] = UtilsColor.ToHTML(_fieldColor.color),
				["energy_planned_points"] = _plannedEnergy.value,
				["energy_points"] = _actualEnergy.value,
				["tags"] = tagList
			};
			Dictionary<string, object> dicEvent = new Dictionary<string, object>
			{
				["all_day"] = _allDayToggle.toggle.isOn,
				["title"] = _title.text,
				["description"] = _description.text,
				["location"] = _location.text,
				["start"] = _today.AddSeconds(_startTime.timeInSecond).ToUniversalTime().ToString("o"),
				["end"] = _today.AddSeconds(_endTime.timeInSecond).ToUniversalTime().ToString("o"),
				["annotation"] = annotation,
				["recurrence"] = ComputeDicRecurrence(),
				["mode"] = "internal",
				["tzid"] = "Europe/Paris",
			};

			WebServiceApiCalendarCreateEvent wsCreateEvent = new WebServiceApiCalendarCreateEvent(token, dicEvent);
			yield return wsCreateEvent.Run();
			if (wsCreateEvent.hasFailed)
			{
				_errorPart.SetActive(true);
				_errorLabel.text = L.Get("PopupCalendarEvent_Error_Generic");
				Debug.LogError("CreateEventEnum Error: " + wsCreateEvent.error);
				_saving = false;
				yield break;   // do not close the popup on failure
			}
			Dictionary<string, object> dicResult = wsCreateEvent.GetResultAsDic();
			if (dicResult != null)
			{
				Dictionary<string, object> dicCalendarItem = DicTools.GetValueDictionary(dicResult, "event");
				if (dicCalendarItem != null)
				{
					CalendarItem item = new CalendarItem(dicCalendarItem);
					AppManager.instance.calendarManager.AddItem(item);
					// Persist reminder choices for the newly created event
					if (_reminderSection != null)
						yield return _reminderSection.SaveEnum(item.id);
					AppManager.instance.calendarManager.NeedUpdateViews();
					// Runs only after creation, because only now is there a real id to move the
					// parked lists under.
					yield return MigrateNewEventTodoListsEnum(item.id);
				}
			}

			ClosePopup();
		}

		// lists staged during event creation are re-parented to the real event.
		private IEnumerator MigrateNewEventTodoListsEnum(string realEventId)
		{
			// Nothing to do without an id or without parked lists.
			if (string.IsNullOrEmpty(realEventId) || _pendingNewEventListIds.Count == 0) { yield break; }
			string token = AppManager.instance.userManager.token;
			foreach (UserTodoLists.TodoList list in GetPendingNewEventLists())
			{
				// Each list is sent again with its own title, description and importance and the
				// real event id as its parent.
				WebServiceApiTodoUpdateList ws = new WebServiceApiTodoUpdateList(token, list.id, list.title, list.description, realEventId, null, list.isImportant);
				yield return ws.Run();
				// A failed list is logged and skipped so the others are still moved.
				if (ws.hasFailed) { Debug.LogWarning("[PopupAgendaEvent] re-parent todo list " + list.id + " → " + realEventId + " failed: " + ws.error); continue; }
				Dictionary<string, object> dic = null;
				// Parsing errors are swallowed and treated as no data; the local cache is updated
				// only from a parsed response.
				try
				{
					dic = ws.GetResultAsDic();
				}
				catch { dic = null; }
				if (dic != null) { AppManager.instance.userManager.todoLists.UpdateTodoList(new UserTodoLists.TodoList(dic)); }
			}
		}

		private IEnumerator DeleteEventEnum(string scope = null)
		{
			string token = AppManager.instance.userManager.token;
			// Deletes with an optional scope; the popup closes in both outcomes, after showing the
			// error message on failure. On success the item is removed locally, and views are
			// refreshed explicitly only when a scope was chosen.
			WebServiceApiCalendarDeleteEvent wsDeleteEvent = new WebServiceApiCalendarDeleteEvent(token, _itemInEdition.id, scope);
			yield return wsDeleteEvent.Run();
			if (wsDeleteEvent.hasFailed)
			{
				_errorPart.SetActive(true);
				_errorLabel.text = L.Get("PopupCalendarEvent_Error_Generic");
				Debug.LogError("DeleteEventEnum Error: " + wsDeleteEvent.error);
			}
            else
            {
                AppManager.instance.calendarManager.RemoveItem(_itemInEdition, true);
                if (scope != null)
                {
                    AppManager.instance.calendarManager.NeedUpdateViews();
                }
            }
			ClosePopup();
        }

		private void RestoreEvent()
        {
			// Init leaves fields untouched when given empty text, so they are cleared first;
			// otherwise an empty source value would leave the edited text in place.
			_title.text = "";
			_location.text = "";
			_description.text = "";

			Init(_itemInEdition.startDate.Date, _itemInEdition.startMinute * 60, _itemInEdition.endMinute * 60, _itemInEdition.title, _itemInEdition.description, _itemInEdition.location, _itemInEdition.allDay, _itemInEdition.annotation.color, _itemInEdition.plannedEnergy, _itemInEdition.actualEnergy,
				_itemInEdition.tags, null, null);
        }

        // Get event override from shared annotation mode -> (this and following | single)
        private void ResetAnnotation(string scope)
        {
            StartCoroutine(ResetAnnotationEnum(scope));
        }

        private IEnumerator ResetAnnotationEnum(string scope)
        {
            // Without an item there is nothing to reset.
            if (_itemInEdition == null)
            {
                yield break;
            }
            string token = AppManager.instance.userManager.token;
            WebServiceApiCalendarResetAnnotationScope ws = new WebServiceApiCalendarResetAnnotationScope(token, _itemInEdition.id, scope);
            yield return ws.Run();
            if (ws.hasFailed)
            {
                _errorPart.SetActive(true);
                _errorLabel.text = L.Get("PopupCalendarEvent_Error_Generic");
                Debug.LogError("ResetAnnotationEnum Error: " + ws.error);
            }
            else
            {
                Dictionary<string, object> dicResult = ws.GetResultAsDic();
                if (dicResult != null)
                {
                    Dictionary<string, object> dicCalendarItem = DicTools.GetValueDictionary(dicResult, "event");
                    if (dicCalendarItem != null)
                    {
                        // The returned event data refreshes the local item in place.
                        AppManager.instance.calendarManager.UpdateItem(_itemInEdition, dicCalendarItem);
                    }
                }
                AppManager.instance.calendarManager.NeedUpdateViews();
            }
            // Closes after success or failure alike.
            ClosePopup();
        }
    }
}
