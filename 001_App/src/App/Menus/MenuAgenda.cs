using ExternalTools.Common.UI;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using ExternalTools.App.Menus;
using App.Managers;
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using App.Guides;
using App.Popups;
using App.WebServices;
using App.UI;

namespace App.Menus
{
	/// <summary>
	/// Agenda screen with three pages (prev, active, next) for swipe navigation.
	/// Retrieves agenda events from the server around the viewed date and shows them by day, week, month or year.
	/// Supports pinch / keyboard zoom and a total energy indicator.
	/// </summary>
	public class MenuAgenda : Menu
	{
		[Header("MenuAgenda")]
		[SerializeField] TextMeshProUGUI _title;
		[SerializeField] AgendaContainer _agenda; 			// Central page
		[SerializeField] AgendaContainer _agendaPrev; 		// Left page (pre-positioned)
		[SerializeField] AgendaContainer _agendaNext; 		// Right page (pre-positioned)
		[SerializeField] Button _prev;
		[SerializeField] Button _next;
		[SerializeField] Button _add;
		[SerializeField] Button _param;
		[SerializeField] Button _energyBtn;
		[SerializeField] ScrollBase _periodTab;
		[SerializeField] GameObject _weekDaysRoot;
		[SerializeField] List<TextMeshProUGUI> _weekDayList;
		[SerializeField] List<GameObject> _weekDayTodayMarkers;
		[SerializeField] List<Button> _weekDayButtons;
		[SerializeField] GameObject _totalEnergyRoot;
		[SerializeField] SkinnedImage _totalEnergyBkg;
		[SerializeField] TextMeshProUGUI _totalEnergyLabel;
		[SerializeField] SlideableButton _slideable;
		[SerializeField] SlideableButton _slideableScroll;
		[SerializeField] ScrollRect _horizontalScroll;
		[SerializeField] GameObject _bottomPart;		// Management line, graphic part, grab

		[SerializeField] RectTransform _contentRT;

		// Zoom bounds and step
		const float MIN_ZOOM = 1f;
		const float MAX_ZOOM = 2.5f;
		const float ZOOM_STEP = 0.25f;
		// Ignored below this finger spread, so near-zero starts can't explode the ratio
		const float MIN_PINCH_SPREAD_RATIO = 0.05f;
		// Desktop key zoom: first step after a hold delay, then repeated at an interval while the key stays down.
		const float KEY_REPEAT_DELAY = 0.3f;
		const float KEY_REPEAT_INTERVAL = 0.15f;
		// Zoom is remembered per period. The legacy "agenda_hour_zoom" key is only the fallback
		// of the hourly periods (DAY/WEEK).
		const string PREF_ZOOM_PREFIX = "agenda_zoom_";
		const string PREF_ZOOM_LEGACY = "agenda_hour_zoom";
		/// <summary>
		/// Indexed by (int)CalendarManager.Period, so it assumes the enum has four values numbered
		/// 0 to 3. A fifth period would throw in LoadZoom and CurrentZoom.
		/// </summary>
		float[] _zoomByPeriod = new float[] { MIN_ZOOM, MIN_ZOOM, MIN_ZOOM, MIN_ZOOM };
		float _pinchStartZoom = MIN_ZOOM;
		AgendaContainer[] _zoomPages;
		ScrollRect[] _zoomScrolls;

		DateTime _currentDate;
		DateTime _prevDate;
		DateTime _nextDate;
		CalendarManager.Period _currentPeriod;
		public DateTime currentViewedDate => _currentDate;		// used by popup-created events to match this agenda view

		#region PIXI LIFECYCLE ===============================================================================

		protected override void Awake()
		{
			base.Awake();
			_prev.onClick.AddListener(OnPrevClicked);
			_next.onClick.AddListener(OnNextClicked);
			_add.onClick.AddListener(OnAddClicked);
			GuideAnchors.Register(this, "Add", _add);
			_param.onClick.AddListener(OnParamClicked);
			_energyBtn.onClick.AddListener(OnEnergyClicked);
			_slideable.SetCallback(OnSlideableButtonEvents);
			_slideableScroll.SetCallback(OnSlideableButtonScrollEvents);
			AppManager.instance.calendarManager.onCalendarEventAction += OnCalendarEvents;
			AppManager.instance.menuManager.rotator.onOrientationChanged += OnOrientationChanged;
			// The prev/next containers may also dispatch clicks and swipes when touched, so they are
			// wired to the same navigation handlers as the central page.
			if (_agenda != null)
			{
				_agenda.onDayClicked = OnMonthDayClicked;
				_agenda.onMonthClicked = OnYearMonthClicked;
				_agenda.onDragSwipePrev = OnPrevClicked;
				_agenda.onDragSwipeNext = OnNextClicked;
			}
			// Pre-positioned prev/next containers: forward their callbacks to the same handlers.
			if (_agendaPrev != null)
			{
				_agendaPrev.onDayClicked = OnMonthDayClicked;
				_agendaPrev.onMonthClicked = OnYearMonthClicked;
				_agendaPrev.onDragSwipePrev = OnPrevClicked;
				_agendaPrev.onDragSwipeNext = OnNextClicked;
			}
			if (_agendaNext != null)
			{
				_agendaNext.onDayClicked = OnMonthDayClicked;
				_agendaNext.onMonthClicked = OnYearMonthClicked;
				_agendaNext.onDragSwipePrev = OnPrevClicked;
				_agendaNext.onDragSwipeNext = OnNextClicked;
			}
			if (_weekDayButtons != null)
			{
				for (int i = 0; i < _weekDayButtons.Count; i++)
				{
					int idx = i;		// local copy for closure
					_weekDayButtons[i].onClick.AddListener(() => OnWeekDayClicked(idx));
				}
			}
		}

		void OnMonthDayClicked(DateTime date)
		{
			_currentDate = date;
			SwitchToPeriod(CalendarManager.Period.Day);
		}

		void OnWeekDayClicked(int dayIndex)
		{
			DateTime firstDayOfWeek = AppManager.instance.calendarManager.GetFirstDayOfWeek(_currentDate);
			// dayIndex counts from the first day of the week. Example: index 2 with a week
			// starting Monday gives Wednesday.
			OnMonthDayClicked(firstDayOfWeek.AddDays(dayIndex).Date);
		}

		void OnYearMonthClicked(DateTime monthStart)
		{
			_currentDate = monthStart;
			SwitchToPeriod(CalendarManager.Period.Month);
		}

		// Shared entry point for every "show me a single date in some other period" action (a day
		// selected in WEEK or MONTH view, a month in YEAR view, etc). Unlike OnPrevClicked/OnNextClicked,
		// which keep the current period and just slide one instant in a direction, a drill-down also has
		// to change the period, otherwise the next Prev/Next tap would use the stale period to compute
		// the neighbour date.
		void SwitchToPeriod(CalendarManager.Period period)
		{
			// The period must be set before parking and zoom, since both read _currentPeriod.
			_currentPeriod = period;
			_periodTab.SetElemSelected(_currentPeriod.ToString(), false);
			RefreshSidePagesParking();
			PushZoomToPages();		// each period has its own remembered zoom
			_agenda.ShowDate(_currentDate, _currentPeriod);
			StartCoroutine(FetchEvents());
			UpdateTitle();
		}

		protected override void OnDestroy()
		{
			if (_slideable != null)
			{
				_slideable.SetCallback(null);
			}
			if (_slideableScroll != null)
			{
				_slideableScroll.SetCallback(null);
			}
			if (AppManager.instance?.calendarManager != null)
			{
				AppManager.instance.calendarManager.onCalendarEventAction -= OnCalendarEvents;
			}
			if (AppManager.instance?.menuManager?.rotator != null)
			{
				AppManager.instance.menuManager.rotator.onOrientationChanged -= OnOrientationChanged;
			}

			// Clear references to the page containers
			_agenda = null;
			_agendaPrev = null;
			_agendaNext = null;

			_prev.onClick.RemoveListener(OnPrevClicked);
			_next.onClick.RemoveListener(OnNextClicked);
			_add.onClick.RemoveListener(OnAddClicked);
			_param.onClick.RemoveListener(OnParamClicked);
			_energyBtn.onClick.RemoveListener(OnEnergyClicked);
			if (_weekDayButtons != null)
			{
				foreach (Button btn in _weekDayButtons)
				{
					if (btn != null)
					{
						btn.onClick.RemoveAllListeners();
					}
				}
			}
			base.OnDestroy();
		}

		protected override void Start()
		{
			base.Start();
			// The date is set before the fetch starts, so the first request covers today.
			_currentDate = DateTime.Now;
			StartCoroutine(FetchEvents());
			StartCoroutine(WarmAgendaPools());
			InitPeriodTab();
			// Zoom is loaded after the period tab is set up, so CurrentZoom reads the final
			// period.
			LoadZoom();
			UpdateTitle();
			// The orientation is applied once here, since the rotator only raises later changes.
			OnOrientationChanged(Screen.width > Screen.height);
		}

		// Pre-creates each page's event pool over a few frames, so the visible screen and the first
		// return from the event editor are already pooled.
		IEnumerator WarmAgendaPools()
		{
			if (_agenda != null)
			{
				yield return _agenda.WarmPoolsAsync(32);
			}
			if (_agendaPrev != null)
			{
				yield return _agendaPrev.WarmPoolsAsync(32);
			}
			if (_agendaNext != null)
			{
				yield return _agendaNext.WarmPoolsAsync(32);
			}
		}

		void OnEnable()
		{
			AppManager.instance.orientationManager.EnableLandscapeOrientation();
			EnhancedTouchSupport.Enable();
		}

		void OnDisable()
		{
			AppManager.instance.orientationManager.DisableLandscapeOrientation();
			EndPinch();
			EnhancedTouchSupport.Disable();
		}

		// Pinch (touch) and Ctrl+wheel / numpad ± / Ctrl+arrows (desktop) zoom.
		// Gestures are suppressed while a popup is open.
		void Update()
		{
			Transform popupRoot = AppManager.instance.popupManager.popupRoot;
			// Any child under the popup root counts as an open popup. An active pinch is ended
			// there so pan unlocks.
			if (popupRoot != null && popupRoot.childCount > 0)
			{
				EndPinch();
				return;
			}
			HandlePinchZoom();
			HandleDesktopZoom();
		}

		// Two-finger pinch zoom (vertical spread ratio), relative to the zoom captured when the
		// fingers touched down.
		void HandlePinchZoom()
		{
			var touches = UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches;
			if (touches.Count < 2)
			{
				EndPinch();
				return;
			}
			float spread = Mathf.Abs(touches[0].screenPosition.y - touches[1].screenPosition.y);
			if (!_pinchActive)
			{
				// Below 5% of the screen height the pinch is not started. Example: on a 2000 px
				// tall screen, fingers must be at least 100 px apart vertically.
				if (spread < Screen.height * MIN_PINCH_SPREAD_RATIO)
				{
					return;
				}
				_pinchActive = true;
				_pinchStartSpread = spread;
				// The zoom is captured once, so every later frame is relative to the touch-down
				// zoom rather than compounding frame by frame.
				_pinchStartZoom = CurrentZoom();
				// Panning is locked while pinching so the pages don't scroll under the fingers;
				// EndPinch is the only place that unlocks.
				SetPanLocked(true);
				return;
			}
			// A start spread under one pixel would make the ratio blow up. The check guards the
			// division even though activation already required a larger spread.
			if (_pinchStartSpread < 1f)
			{
				return;
			}
			// Zoom scales with the finger spread relative to the start. Example: start zoom 1.5,
			// spread grown from 200 to 300 px gives 2.25, which stays 2.25 after quantising.
			SetZoom(_pinchStartZoom * spread / _pinchStartSpread);
		}

		// Desktop zoom: numpad + or Ctrl+Up zoom in, numpad - or Ctrl+Down zoom out, Ctrl+wheel zooms one
		// step in the wheel's direction. While a key stays down it zooms in steps: first step after
		// KEY_REPEAT_DELAY, then every KEY_REPEAT_INTERVAL.
		void HandleDesktopZoom()
		{
			Keyboard keyboard = Keyboard.current;
			if (keyboard == null)
			{
				return;
			}
			Mouse mouse = Mouse.current;
			if (mouse != null && keyboard.ctrlKey.isPressed)
			{
				float wheel = mouse.scroll.ReadValue().y;
				if (Mathf.Abs(wheel) >= 0.01f)
				{
					// A wheel tick zooms one step and returns, so keys aren't also handled in the
					// same frame.
					SetZoom(CurrentZoom() + Mathf.Sign(wheel) * ZOOM_STEP);
					return;
				}
			}
			bool zoomIn = keyboard[Key.NumpadPlus].isPressed || (keyboard.ctrlKey.isPressed && keyboard[Key.UpArrow].isPressed);
			bool zoomOut = keyboard[Key.NumpadMinus].isPressed || (keyboard.ctrlKey.isPressed && keyboard[Key.DownArrow].isPressed);
			// Neither key or both keys pressed cancels the hold, so the next press zooms at once.
			if (zoomIn == zoomOut)
			{
				_keyRepeatAt = 0f;
				return;
			}
			// A held key only steps again once the scheduled time is reached. _keyRepeatAt of 0
			// means no key is held.
			if (_keyRepeatAt > 0f && Time.unscaledTime < _keyRepeatAt)
			{
				return;
			}
			// The first step fires right away and waits KEY_REPEAT_DELAY (0.3 s) before the next
			// one. Later steps are spaced KEY_REPEAT_INTERVAL (0.15 s) apart.
			bool firstStep = _keyRepeatAt <= 0f;
			_keyRepeatAt = Time.unscaledTime + (firstStep ? KEY_REPEAT_DELAY : KEY_REPEAT_INTERVAL);
			SetZoom(CurrentZoom() + (zoomIn ? ZOOM_STEP : -ZOOM_STEP));
		}

		// The prev/next pages are hidden in YEAR view, where there is no neighbouring page to show;
		// they stay active in DAY/WEEK/MONTH.
		void SetSidePagesParked(bool parked)
		{
			// The early return prevents needless SetActive calls each time parking is refreshed.
			if (_sidePagesParked == parked)
			{
				return;
			}
			_sidePagesParked = parked;
			if (_agendaPrev != null)
			{
				_agendaPrev.gameObject.SetActive(!parked);
			}
			if (_agendaNext != null)
			{
				_agendaNext.gameObject.SetActive(!parked);
			}
		}
		bool _sidePagesParked;

		void RefreshSidePagesParking()
		{
			SetSidePagesParked(_currentPeriod == CalendarManager.Period.Year);
		}

		// Ends the pinch only: the zoom keeps its value, and the horizontal scroll is recentred.
		void EndPinch()
		{
			if (!_pinchActive)
			{
				return;
			}
			_pinchActive = false;
			_pinchStartSpread = 0f;
			SetPanLocked(false);
			if (_horizontalScroll != null)
			{
				// The horizontal scroll is recentred because a pinch can leave it part way between
				// pages.
				_horizontalScroll.DOHorizontalNormalizedPos(0.5f, 0.2f);
			}
		}

		// Locks or unlocks panning of every page's ScrollRect while a pinch is in progress.
		void SetPanLocked(bool locked)
		{
			EnsureZoomPages();
			for (int i = 0; i < _zoomScrolls.Length; i++)
			{
				if (_zoomScrolls[i] is SinglePointerScrollRect sps)
				{
					sps.PanLocked = locked;
				}
			}
		}
		bool _pinchActive;
		float _pinchStartSpread;
		float _keyRepeatAt;		// next key zoom step allowed (unscaledTime; 0 = no hold)

		// Applies a new zoom (quantised and clamped to [MIN_ZOOM, MAX_ZOOM]) to the current period,
		// pushes it to all three pages, keeps the visible hour in place in the hourly periods and saves it.
		void SetZoom(float rawZoom)
		{
			if (float.IsNaN(rawZoom) || float.IsInfinity(rawZoom))		// A non-finite finger ratio can't be turned back into a zoom
			{
				return;
			}
			float zoom = QuantiseZoom(rawZoom);
			// Quantising makes small finger movements round to the current zoom, so most pinch
			// frames return here without relayout or saving.
			if (Mathf.Approximately(zoom, CurrentZoom()))
			{
				return;
			}

			EnsureZoomPages();
			bool hourlyTab = IsHourlyPeriod(_currentPeriod);
			// Hours must be read before the zoom changes the line height. Reading them after would
			// restore the wrong time.
			float[] hoursAtTop = new float[_zoomPages.Length];		// hourly tabs: visible time keeps its position across the zoom change
			if (hourlyTab)
			{
				for (int i = 0; i < _zoomPages.Length; i++)
				{
					hoursAtTop[i] = HoursAtTop(i);
				}
			}

			_zoomByPeriod[(int)_currentPeriod] = zoom;
			PushZoomToPages();

			for (int i = 0; i < _zoomPages.Length; i++)
			{
				if (_zoomScrolls[i] != null && _zoomScrolls[i].content != null)
				{
					// The content is rebuilt immediately so the line geometry used by HeaderHeight
					// and hourLineHeight reflects the new zoom before the scroll position is
					// restored.
					LayoutRebuilder.ForceRebuildLayoutImmediate(_zoomScrolls[i].content);
				}
			}
			if (hourlyTab)
			{
				for (int i = 0; i < _zoomPages.Length; i++)
				{
					RestoreHoursAtTop(i, hoursAtTop[i]);
				}
			}
			PlayerPrefs.SetFloat(PREF_ZOOM_PREFIX + _currentPeriod.ToString(), zoom);
		}

		// Hourly periods push the current zoom as hour zoom to every page, the others as grid zoom.
		void PushZoomToPages()
		{
			EnsureZoomPages();
			float zoom = CurrentZoom();
			bool hourlyTab = IsHourlyPeriod(_currentPeriod);
			for (int i = 0; i < _zoomPages.Length; i++)
			{
				if (_zoomPages[i] == null)
				{
					continue;
				}
				if (hourlyTab)
				{
					_zoomPages[i].SetHourZoom(zoom);
				}
				else
				{
					_zoomPages[i].SetGridZoom(zoom);
				}
			}
		}

		void LoadZoom()
		{
			// The legacy value is only the default for Day and Week, so a saved per-period key
			// always wins.
			float legacy = QuantiseZoom(PlayerPrefs.GetFloat(PREF_ZOOM_LEGACY, MIN_ZOOM));
			foreach (CalendarManager.Period period in Enum.GetValues(typeof(CalendarManager.Period)))
			{
				float fallback = IsHourlyPeriod(period) ? legacy : MIN_ZOOM;
				// Each value goes through QuantiseZoom, so stored values outside [1, 2.5] can't
				// reach the pages.
				_zoomByPeriod[(int)period] = QuantiseZoom(PlayerPrefs.GetFloat(PREF_ZOOM_PREFIX + period.ToString(), fallback));
			}
			PushZoomToPages();
		}

		// Zoom of the period whose tab is showing — what the pinch captures.
		float CurrentZoom()
		{
			return _zoomByPeriod[(int)_currentPeriod];
		}

		static bool IsHourlyPeriod(CalendarManager.Period period)
		{
			return period == CalendarManager.Period.Day || period == CalendarManager.Period.Week;
		}

		static float QuantiseZoom(float rawZoom)
		{
			// Rounds to the nearest 0.25 step, then clamps. Example: 1.37 becomes 1.25, 3.1
			// becomes 2.5, and 0.6 becomes 1.0. This also sanitises out-of-range values read from
			// PlayerPrefs.
			return Mathf.Clamp(Mathf.Round(rawZoom / ZOOM_STEP) * ZOOM_STEP, MIN_ZOOM, MAX_ZOOM);
		}

		// Resolved lazily (zoom can only happen after Awake); parents resolved once.
		void EnsureZoomPages()
		{
			// Built once. The order prev, active, next is the page index used by the hour and
			// scroll arrays.
			if (_zoomPages != null)
			{
				return;
			}
			_zoomPages = new AgendaContainer[] { _agendaPrev, _agenda, _agendaNext };
			_zoomScrolls = new ScrollRect[_zoomPages.Length];
			for (int i = 0; i < _zoomPages.Length; i++)
			{
				// The ScrollRect is looked up on each container's parents. A missing one leaves
				// null, which the zoom helpers skip.
				_zoomScrolls[i] = _zoomPages[i] != null ? _zoomPages[i].GetComponentInParent<ScrollRect>() : null;
			}
		}

		// Time (in hours) at the top of a page's viewport, measured below the header.
		float HoursAtTop(int page)
		{
			ScrollRect scroll = _zoomScrolls[page];
			AgendaContainer container = _zoomPages[page];
			if (scroll == null || scroll.content == null || container == null)
			{
				return 0f;
			}
			float lineHeight = container.hourLineHeight;
			// Example: content scrolled to y = 520, header 40, line height 60 gives 8 hours at the
			// top.
			return lineHeight > 0f ? (scroll.content.anchoredPosition.y - HeaderHeight(page)) / lineHeight : 0f;
		}

		void RestoreHoursAtTop(int page, float hours)
		{
			ScrollRect scroll = _zoomScrolls[page];
			AgendaContainer container = _zoomPages[page];
			if (scroll == null || scroll.content == null || container == null)
			{
				return;
			}
			// Inverse of HoursAtTop, using the new line height. Example: 8 hours at height 90 with
			// header 40 gives y = 760. Negative results are clamped to 0.
			float y = HeaderHeight(page) + hours * container.hourLineHeight;
			Vector2 position = scroll.content.anchoredPosition;
			scroll.content.anchoredPosition = new Vector2(position.x, Mathf.Max(0f, y));
		}

		// Distance from the top of the content RT to the top of the hour lines — derived from the
		// linesRT's own geometry.
		float HeaderHeight(int page)
		{
			RectTransform content = _zoomScrolls[page].content;
			RectTransform lines = _zoomPages[page].linesRT;
			if (content == null || lines == null)
			{
				return 0f;
			}
			// The grid top is taken in world space and brought into content space. The y value is
			// negated because it lies below the content's top pivot.
			Vector3 gridTop = lines.TransformPoint(new Vector3(0f, lines.rect.yMax, 0f));
			return -content.InverseTransformPoint(gridTop).y;
		}

		#endregion

		#region MENU ACTIONS =================================================================================

		void OnPrevClicked()
		{
			switch (_currentPeriod)
			{
				case CalendarManager.Period.Day:
					_currentDate = _currentDate.AddDays(-1);
					break;
				case CalendarManager.Period.Week:
					_currentDate = _currentDate.AddDays(-7);
					break;
				case CalendarManager.Period.Month:
					_currentDate = _currentDate.AddMonths(-1);
					break;
				case CalendarManager.Period.Year:
					_currentDate = _currentDate.AddYears(-1);
					break;
			}
			_agenda.ShowDate(_currentDate, _currentPeriod);
			StartCoroutine(FetchEvents());
			UpdateTitle();
		}

		void OnNextClicked()
		{
			switch (_currentPeriod)
			{
				case CalendarManager.Period.Day:
					_currentDate = _currentDate.AddDays(1);
					break;
				case CalendarManager.Period.Week:
					_currentDate = _currentDate.AddDays(7);
					break;
				case CalendarManager.Period.Month:
					_currentDate = _currentDate.AddMonths(1);
					break;
				case CalendarManager.Period.Year:
					_currentDate = _currentDate.AddYears(1);
					break;
			}
			_agenda.ShowDate(_currentDate, _currentPeriod);
			StartCoroutine(FetchEvents());
			UpdateTitle();
		}

		void OnAddClicked()
		{
			AppManager.instance.popupManager.OpenPopup<PopupAgendaEvent>(PopupManager.PopupId.AgendaEvent).Init(_currentDate.Date, 28800f, 32400f);	// default bounds: 8 AM to 9 AM
		}

		void OnParamClicked()
		{
			AppManager.instance.popupManager.OpenPopup<PopupAgendaParam>(PopupManager.PopupId.AgendaParam).onSourceChanged.AddListener(OnAgendaSourceChanged);
		}
		private void OnEnergyClicked()
		{
			UserEnergySettings settings = AppManager.instance.userManager.energySettings;
			DateTime first = AppManager.instance.calendarManager.GetFirstDate(_currentDate, _currentPeriod);
			List<Vector2> values = AppManager.instance.calendarManager.GetValuesForGraphicFromItems(_currentDate, _currentPeriod, settings);
			PopupGraphEnergy popup = AppManager.instance.popupManager.OpenPopup<PopupGraphEnergy>(PopupManager.PopupId.GraphEnergy);
			popup.InitValues(first, values, _currentPeriod);
			popup.ToggleFullScreen(true);
		}

		#endregion

		#region INIT =========================================================================================

		void InitPeriodTab()
		{
			List<CalendarManager.Period> filteredPeriods = new List<CalendarManager.Period>();
			if (!AppManager.instance.configManager.features.HasAgendaMonthView) filteredPeriods.Add(CalendarManager.Period.Month);
			if (!AppManager.instance.configManager.features.HasAgendaYearView) filteredPeriods.Add(CalendarManager.Period.Year);

			List<IScrollElem> elems = new List<IScrollElem>();
			foreach (CalendarManager.Period enumP in Enum.GetValues(typeof(CalendarManager.Period)))
			{
				if (filteredPeriods.Contains(enumP)) continue;
				ScrollTabElem elem = new ScrollTabElem(enumP.ToString(), L.Get("MenuAgenda_Tab_" + enumP.ToString()));
				elems.Add(elem);
			}

			_periodTab.InitElems(elems, OnClickTabElem);

			// A period hidden by features falls back to Week so the selected tab always exists.
			if (filteredPeriods.Contains(_currentPeriod)) _currentPeriod = CalendarManager.Period.Week;
						_periodTab.SetElemSelected(_currentPeriod.ToString(), false);
		}

		void OnClickTabElem(IScrollElem elem)
		{
			// If the id doesn't parse, TryParse leaves the enum's default value in _currentPeriod.
			Enum.TryParse<CalendarManager.Period>(elem.id, out _currentPeriod);
			RefreshSidePagesParking();
			PushZoomToPages();
			_agenda.ShowDate(_currentDate, _currentPeriod);
			StartCoroutine(FetchEvents());
			UpdateTitle();
		}

		// Starts from the day (or week) energy budget, adds the effective energy of each item in
		// start-date order, and flags each item whose running total falls below the daily threshold.
		int GetTotalEnergy(DateTime date, CalendarManager.Period period)
		{
			int dayLimit = AppManager.instance.userManager.energySettings.maxPerDay;
			int threshold = AppManager.instance.userManager.energySettings.thresholdPerDay;
			int accumulated = 0;
			// Only Day and Week start from a budget.
			switch (period)
			{
				case CalendarManager.Period.Day:
					// Day starts from the full daily budget and Week from seven times it; Month
					// and Year start at 0.
					accumulated = dayLimit;
					break;
				case CalendarManager.Period.Week:
					accumulated = dayLimit * 7;
					break;
			}
			List<List<CalendarItem>> itemsPerDay = AppManager.instance.calendarManager.GetItems(date, period);
			if (itemsPerDay != null)
			{
				foreach (List<CalendarItem> items in itemsPerDay)
				{
					if (items == null || items.Count == 0)
					{
						continue;
					}
					// Sorting by start date orders the running total, so each alert reflects the
					// energy left at that point of the day.
					items.Sort((a, b) => a.startDateWithOverride.CompareTo(b.startDateWithOverride));

					foreach (CalendarItem item in items)
					{
						if (item == null)
						{
							continue;
						}
						accumulated += item.effectiveEnergy;
						// An item is flagged when the running total after it is below the daily
						// threshold, even in week view.
						item.energyAlert = accumulated < threshold;
					}
				}
			}
			return accumulated;
		}

		void UpdateTitle()
		{
			// Only English uses en-US; every other language formats dates as fr-FR.
			var culture = new System.Globalization.CultureInfo(Singleton<LanguageManager>.instance.currentLanguage.m_eLang == SystemLanguage.English ? "en-US" : "fr-FR");
			var titleLabel = Unity.Samples.ScreenReader.AccessibleElement.Ensure<Unity.Samples.ScreenReader.AccessibleText>(_title);

			// The runtime label is reset first so a week label doesn't stay on after switching to
			// another period.
			titleLabel.runtimeLabel = null;			// the "from X to Y" label is only set on the WEEK-range case below
			switch (_currentPeriod)
			{
				case CalendarManager.Period.Day:
					_title.text = _currentDate.ToString("D", culture);
					break;
				case CalendarManager.Period.Week:
					DateTime firstWeekDay = AppManager.instance.calendarManager.GetFirstDayOfWeek(_currentDate).Date;
					DateTime lastWeekDay = firstWeekDay.AddDays(6);
					_title.text = string.Format(culture, "{0:d} - {1:d}", firstWeekDay, lastWeekDay);
					titleLabel.runtimeLabel = Unity.Samples.ScreenReader.AccessibilityLabels.Localize("Accessibility_WeekRange")?
						.Replace("%START%", Unity.Samples.ScreenReader.AccessibilityLabels.SpokenDay(firstWeekDay))
						.Replace("%END%", Unity.Samples.ScreenReader.AccessibilityLabels.SpokenDay(lastWeekDay));

					DateTime computeStart = firstWeekDay;
					DateTime today = DateTime.Today;
					// One label per weekday starting from the first day of the week. The today
					// markers are optional and may be fewer.
					for (int i = 0; i < _weekDayList.Count; i++)
					{
						_weekDayList[i].text = computeStart.Day.ToString();
						var weekDayButton = _weekDayList[i].GetComponentInParent<Selectable>(true);
						if (weekDayButton != null)
						{
							Unity.Samples.ScreenReader.AccessibleElement.Ensure<Unity.Samples.ScreenReader.AccessibleButton>(weekDayButton).runtimeLabel =
								Unity.Samples.ScreenReader.AccessibilityLabels.SpokenDay(computeStart);
						}
						if (_weekDayTodayMarkers != null && i < _weekDayTodayMarkers.Count && _weekDayTodayMarkers[i] != null)
						{
							_weekDayTodayMarkers[i].SetActive(computeStart.Date == today);
						}
						computeStart = computeStart.AddDays(1);
					}
					break;
				case CalendarManager.Period.Month:
					_title.text = string.Format(culture, "{0:MMMM yyyy}", _currentDate);
					break;
				case CalendarManager.Period.Year:
					_title.text = string.Format(culture, "{0:yyyy}", _currentDate);
					break;
			}

			_weekDaysRoot.SetActive(_currentPeriod == CalendarManager.Period.Week);
		}

		void OnAgendaSourceChanged(CalendarSource source, PopupAgendaSources.AgendaEvent agendaEvent)
		{
			StartCoroutine(FetchEvents());
		}

		#endregion

		#region NET ==========================================================================================

		int _fetchSerial;		// incremented per fetch; only the latest response is applied

		IEnumerator FetchEvents()
		{
			string token = AppManager.instance.userManager.token;

			// Each period fetches a window wider than the visible page so the prev and next pages
			// also have data.
			DateTime startTime = _currentDate;
			DateTime endTime = _currentDate;
			switch (_currentPeriod)
			{
				case CalendarManager.Period.Day:
					startTime = _currentDate.AddDays(-7);
					endTime = _currentDate.AddDays(7);
					_prevDate = _currentDate.AddDays(-1);
					_nextDate = _currentDate.AddDays(1);
					break;
				case CalendarManager.Period.Week:
					// Extend range to cover 2 weeks before and 2 weeks after the current week
					// This ensures WEEK view pages have enough data for prev/next pages
					startTime = _currentDate.AddDays(-14);
					endTime = _currentDate.AddDays(14);
					_prevDate = _currentDate.AddDays(-7);
					_nextDate = _currentDate.AddDays(7);
					break;
				case CalendarManager.Period.Month:
					startTime = _currentDate.AddMonths(-1);
					endTime = _currentDate.AddMonths(1);
					_prevDate = _currentDate.AddMonths(-1);
					_nextDate = _currentDate.AddMonths(1);
					break;
				case CalendarManager.Period.Year:
					// Subtracting DayOfYear lands on the last day of the previous year; the window
					// then spans one year from there.
					startTime = _currentDate.AddDays(-_currentDate.DayOfYear);
					endTime = startTime.AddYears(1);
					_prevDate = _currentDate.AddYears(-1);
					_nextDate = _currentDate.AddYears(1);
					break;
			}

			int fetchSerial = ++_fetchSerial;
			WebServiceApiCalendarGetEvents wsEvents = new WebServiceApiCalendarGetEvents(token, startTime, endTime);
			yield return wsEvents.Run();

			if (!wsEvents.hasFailed && fetchSerial == _fetchSerial)
			{
				// Only a successful fetch replaces the items and redraws the three pages; on
				// failure the current view is left unchanged.
				AppManager.instance.calendarManager.InitItems(wsEvents.GetResultAsList(), startTime, endTime, true);
				RefreshSidePagesParking();
				_agenda.ShowDate(_currentDate, _currentPeriod);
				_agendaPrev.ShowDate(_prevDate, _currentPeriod);
				_agendaNext.ShowDate(_nextDate, _currentPeriod);
				UpdateTotalEnergyDisplay();
			}
		}

		void UpdateTotalEnergyDisplay()
		{
			if (!AppManager.instance.userManager.energySettings.displayInAgenda)
			{
				_totalEnergyRoot.SetActive(false);
				return;
			}

			int totalEnergy = GetTotalEnergy(_currentDate, _currentPeriod);
			bool underThreshold = false;
			switch (_currentPeriod)
			{
				case CalendarManager.Period.Day:
					_totalEnergyLabel.text = string.Format("{0} {1}/{2}",
							L.Get("MenuAgenda_TotalEnergy_Day"),
							totalEnergy,
							AppManager.instance.userManager.energySettings.maxPerDay);
					_totalEnergyRoot.SetActive(true);
					// Day compares against thresholdPerDay and Week against thresholdPerWeek; both
					// use the budget-based totals.
					underThreshold = totalEnergy <= AppManager.instance.userManager.energySettings.thresholdPerDay;
					break;
				case CalendarManager.Period.Week:
					_totalEnergyLabel.text = string.Format("{0} {1}/{2}",
							L.Get("MenuAgenda_TotalEnergy_Week"),
							totalEnergy,
							AppManager.instance.userManager.energySettings.maxPerDay * 7);
					_totalEnergyRoot.SetActive(true);
					underThreshold = totalEnergy <= AppManager.instance.userManager.energySettings.thresholdPerWeek;
					break;
				case CalendarManager.Period.Month:
					_totalEnergyRoot.SetActive(false);
					break;
				case CalendarManager.Period.Year:
					_totalEnergyRoot.SetActive(false);
					break;
			}

			UISkinDefinition.SkinColorDefinitions index;
			// A total of 0 or less uses the empty colour before the threshold check, so it wins
			// over low.
			if (totalEnergy <= 0)
			{
				index = UISkinDefinition.SkinColorDefinitions.agenda_energy_empty;
			}
			else if (underThreshold)
			{
				index = UISkinDefinition.SkinColorDefinitions.agenda_energy_low;
			}
			else
			{
				index = UISkinDefinition.SkinColorDefinitions.agenda_energy_normal;
			}
			_totalEnergyBkg.skin = index;

			if (_totalEnergyLabel is SkinnedTMProUGUI skinnedEnergyText)
			{
				// The text colour flips by background darkness to stay readable.
				skinnedEnergyText.skin = UISkinManager.currentModel.GetColor(index).IsDark() ? UISkinDefinition.SkinColorDefinitions.banking_loans_money_text : UISkinDefinition.SkinColorDefinitions.agenda_text;
			}

			_agenda.ShowDate(_currentDate, _currentPeriod);
		}
		#endregion

		void OnCalendarEvents(CalendarManager.CalendarEvent calendarEvent, CalendarItem item)
		{
			switch (calendarEvent)
			{
				case CalendarManager.CalendarEvent.ITEM_INIT_DONE:
					_agenda.ShowDate(_currentDate, _currentPeriod);
					UpdateTotalEnergyDisplay();
					break;
				case CalendarManager.CalendarEvent.ITEM_ADDED:
					_agenda.ShowDate(_currentDate, _currentPeriod);
					UpdateTotalEnergyDisplay();
					break;
				case CalendarManager.CalendarEvent.ITEM_REMOVED:
					_agenda.ShowDate(_currentDate, _currentPeriod);
					UpdateTotalEnergyDisplay();
					break;
				case CalendarManager.CalendarEvent.ITEM_UPDATED:
					_agenda.ShowDate(_currentDate, _currentPeriod);
					UpdateTotalEnergyDisplay();
					break;
				case CalendarManager.CalendarEvent.ANNOTATION_UPDATED:
					_agenda.ShowDate(_currentDate, _currentPeriod);
					UpdateTotalEnergyDisplay();
					break;
				case CalendarManager.CalendarEvent.NEED_UPDATED_VIEWS:
					_agenda.ShowDate(_currentDate, _currentPeriod);
					UpdateTotalEnergyDisplay();
					StartCoroutine(FetchEvents());
					break;
			}
		}

		void OnOrientationChanged(bool isLandscape)
		{
			_bottomPart.SetActive(!isLandscape);

			_contentRT.anchoredPosition = new Vector2(isLandscape ? 60 : 0, 0.0f);
			_contentRT.sizeDelta = new Vector2(isLandscape ? -120 : 0, 0.0f);

			RectTransform horizontalRT = _horizontalScroll.transform as RectTransform;
			var offsetMin = horizontalRT.offsetMin;
			offsetMin.y = isLandscape ? 0 : 360;
			horizontalRT.offsetMin = offsetMin;
		}

		// A click or long click on the slideable button opens the new-event popup at the clicked day and
		// half-hour of the current page's grid; starting a horizontal drag hands it over to the
		// horizontal scroll.
		void OnSlideableButtonEvents(SlideableButton sb, SlideableButton.EventType eventType, PointerEventData pointerEvent, float value)
		{
			if (_pinchActive)
			{
				return;
			}
			switch (eventType)
			{
				case SlideableButton.EventType.CLICK:
				case SlideableButton.EventType.LONG_CLICK:
					RectTransform gridRT = _agenda.gridRT;
					if (RectTransformUtility.ScreenPointToLocalPointInRectangle(gridRT, pointerEvent.position, pointerEvent.pressEventCamera, out Vector2 localPoint))
					{
						// Snaps the pressed time to the nearest half hour. Example: 9:14 gives
						// 9:00 and 9:16 gives 9:30. The value is in seconds despite the variable
						// name.
						int minute = Mathf.RoundToInt(_agenda.GetTimeInSecondOf(-localPoint.y, gridRT) / 1800f) * 1800;
						DateTime dayDate = _currentDate;
						if (_currentPeriod == CalendarManager.Period.Week)
						{
							DateTime week1Date = AppManager.instance.calendarManager.GetFirstDayOfWeek(_currentDate);
							// The grid width is split into seven columns. Example: at x = 350 in a
							// 700 px grid, the column is 3. Points outside the grid are clamped to
							// 0 to 6.
							int day = Mathf.Clamp(Mathf.FloorToInt(localPoint.x / (gridRT.rect.width / 7f)), 0, 6);
							dayDate = week1Date.AddDays(day);
						}
						PopupAgendaEvent popup = AppManager.instance.popupManager.OpenPopup<PopupAgendaEvent>(PopupManager.PopupId.AgendaEvent);
						Color defaultColor = AppManager.instance.calendarManager.GetDefaultColorFromMinute(minute / 60);
						// The default length is one hour, capped at 86399 so the end stays within
						// the same day.
						popup.Init(dayDate.Date, minute, Mathf.Min(minute + 3600, 86399), null, null, null, false, defaultColor);
					}
					break;
				case SlideableButton.EventType.INIT_SCROLL_X:
					// The side pages are shown before the drag starts, so a swipe in Year view
					// also has neighbours.
					SetSidePagesParked(false);
					if (pointerEvent != null)
					{
						// Redirecting pointerDrag hands the rest of the gesture to the horizontal
						// scroll.
						pointerEvent.pointerDrag = _horizontalScroll.gameObject;
						ExecuteEvents.Execute(pointerEvent.pointerDrag, pointerEvent, ExecuteEvents.beginDragHandler);
					}
					break;
			}
		}

		void OnSlideableButtonScrollEvents(SlideableButton sb, SlideableButton.EventType eventType, PointerEventData pointerEvent, float value)
		{
			if (_pinchActive)
			{
				return;
			}
			if (eventType == SlideableButton.EventType.END_SCROLL_X)
			{
				// Past 60% the view goes to the next page, under 40% to the previous one;
				// otherwise it snaps back to the centre.
				if (_horizontalScroll.normalizedPosition.x > 0.6f)
				{
					_horizontalScroll.DOHorizontalNormalizedPos(1f, 0.2f).OnComplete(OnRightScroll);
				}
				else if (_horizontalScroll.normalizedPosition.x < 0.4f)
				{
					_horizontalScroll.DOHorizontalNormalizedPos(0f, 0.2f).OnComplete(OnLeftScroll);
				}
				else
				{
					_horizontalScroll.DOHorizontalNormalizedPos(0.5f, 0.2f).OnComplete(RefreshSidePagesParking);
				}
			}
		}

		void OnRightScroll()
		{
			OnNextClicked();
			// After the content changes, the scroll jumps back to the centre so the active page is
			// in view again.
			_horizontalScroll.normalizedPosition = new Vector2(0.5f, 0f);
			RefreshSidePagesParking();
		}

		void OnLeftScroll()
		{
			OnPrevClicked();
			_horizontalScroll.normalizedPosition = new Vector2(0.5f, 0f);
			RefreshSidePagesParking();
		}
	}
}
