using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Report screen. Keeps two periods: the selected one, which the tabs set at once, and the shown
/// one, which the last successful fetch set. Bar drill-down reads only the shown period.
/// </summary>
public class MenuWidgetActivityReport : MenuWidgetBase
{
    [SerializeField] Transform _cardsParent;
    [SerializeField] App.Wellness.BilanIndicatorCard _cardPrefab;
    [SerializeField] TextMeshProUGUI _emptyLabel;

    [Header("Tabs — reuses ScrollBase + ScrollBaseElem like MenuAgenda")]
    [SerializeField] ExternalTools.App.Menus.ScrollBase _periodScrollBase;
    [SerializeField] ExternalTools.App.Menus.ScrollBase _indicatorScrollBase;

    [Header("Sub-toggle — activity_type grouping (tag vs category)")]
    [SerializeField] GameObject _activityGroupingContainer;
    [SerializeField] ExternalTools.App.Menus.ScrollBase _activityGroupingScrollBase;

    [Header("Landscape padding")]
    [SerializeField] RectTransform _contentRoot;

    [Header("Anchor navigation (Phase 11A)")]
    [SerializeField] Button _anchorPrevButton;
    [SerializeField] Button _anchorNextButton;
    [SerializeField] Button _anchorLabelButton;             // whole label tap → open picker
    [SerializeField] TextMeshProUGUI _anchorLabel;
    [SerializeField] App.UI.FieldLabeledDate _anchorDatePicker;

    public App.Wellness.WellnessPeriod selectedPeriod => _selectedPeriod;
    public DateTime anchorDate => _anchorDate;

    /// <summary>
    /// UI-state plumbing: charts hang a listener here so they can
    /// re-render their bars as the anchor/period shifts.
    /// </summary>
    public event Action onPeriodChanged;

    App.Wellness.WellnessPeriod _selectedPeriod = App.Wellness.WellnessPeriod.Week;
    /// <summary>Period the CURRENTLY shown data actually corresponds to.
    /// Distinct from <see cref="_selectedPeriod"/>, which updates the
    /// instant the user switches tabs (well before the new bucket fetch
    /// returns). Anything reading from a fetched snapshot — bar-click
    /// zoom-in, chart bucket regeneration — must use this so a tab-flip
    /// + immediate click can't compute against the wrong period.</summary>
    App.Wellness.WellnessPeriod _shownPeriod = App.Wellness.WellnessPeriod.Week;
    /// <summary>
    /// The anchor is never later than today. Every path that sets it clamps to DateTime.Today, and
    /// the next arrow hides once it reaches today.
    /// </summary>
    DateTime _anchorDate = DateTime.Today;
    /// <summary>
    /// Must be one of the ids built in InitActivityGroupingTabs ("tag" or "category"). It is sent
    /// as-is with every summary fetch.
    /// </summary>
    string _activityGrouping = "tag";
    /// <summary>
    /// Stays null until ShowEmpty first captures the label's prefab text. ApplyCardVisibility
    /// restores it only after that capture.
    /// </summary>
    string _emptyDefaultText;

    /// <summary>
    /// Null or empty means no tab has been chosen yet. RefreshEnum then falls back to the first
    /// indicator the server returned.
    /// </summary>
    string _selectedIndicatorName;
    Coroutine _refreshRoutine;
    /// <summary>
    /// Set only by InitIndicatorTabs. Until Start has run it, OnEnable skips its refresh and
    /// RefreshEnum does not push a selection into the tab strip.
    /// </summary>
    bool _indicatorInit;

    /// <summary>
    /// One card per indicator name. A destroyed card can linger as a Unity-null value, so readers
    /// skip it and EnsureCard replaces it.
    /// </summary>
    readonly Dictionary<string, App.Wellness.BilanIndicatorCard> _cards
        = new Dictionary<string, App.Wellness.BilanIndicatorCard>();

    protected override void Awake()
    {
        base.Awake();

        // Guide anchors are registered in Awake so they exist before Start builds the tab
        // contents.
        App.Guides.GuideAnchors.Register(this, "Period", new Component[] { _periodScrollBase });
        App.Guides.GuideAnchors.Register(this, "Indicators", new Component[] { _indicatorScrollBase });
        App.Guides.GuideAnchors.RegisterList(this, "Chart", _cardsParent);

        if (_emptyLabel != null) _emptyLabel.gameObject.SetActive(false);
        if (_anchorPrevButton != null) _anchorPrevButton.onClick.AddListener(OnAnchorPrev);
        if (_anchorNextButton != null) _anchorNextButton.onClick.AddListener(OnAnchorNext);
        if (_anchorLabelButton != null) _anchorLabelButton.onClick.AddListener(OnAnchorLabelClicked);
        if (_anchorDatePicker != null)
        {
            // Seed the picker with the initial anchor (today) so its first display matches the
            // label.
            _anchorDatePicker.SetValue(_anchorDate.Day, _anchorDate.Month, _anchorDate.Year);
            _anchorDatePicker.onValueChanged.AddListener(OnAnchorDatePicked);
        }

        // Re-filter indicator tabs + active card whenever the parent's
        // licence changes — otherwise toggling activity in the Profil
        // menu leaves the report showing tabs/cards for an indicator
        // the user has just opted out of.
        if (AppManager.instance != null && AppManager.instance.userManager != null)
            AppManager.instance.userManager.onWellnessConsentChanged += OnConsentChanged;

        if (AppManager.instance?.menuManager?.rotator != null)
            AppManager.instance.menuManager.rotator.onOrientationChanged += OnOrientationChanged;
    }
    protected override void OnDestroy()
    {
        // Clear the tab zones before teardown. Each unsubscribe below mirrors a subscription made
        // in Awake, so a destroyed widget never receives manager events.
        if (_periodScrollBase != null) _periodScrollBase.ResetZones();
        if (_indicatorScrollBase != null) _indicatorScrollBase.ResetZones();
        if (_activityGroupingScrollBase != null) _activityGroupingScrollBase.ResetZones();
        if (AppManager.instance != null && AppManager.instance.userManager != null)
            AppManager.instance.userManager.onWellnessConsentChanged -= OnConsentChanged;
        if (AppManager.instance?.menuManager?.rotator != null)
            AppManager.instance.menuManager.rotator.onOrientationChanged -= OnOrientationChanged;
        if (_anchorPrevButton != null) _anchorPrevButton.onClick.RemoveListener(OnAnchorPrev);
        if (_anchorNextButton != null) _anchorNextButton.onClick.RemoveListener(OnAnchorNext);
        if (_anchorLabelButton != null) _anchorLabelButton.onClick.RemoveListener(OnAnchorLabelClicked);
        if (_anchorDatePicker != null && _anchorDatePicker.onValueChanged != null)
            _anchorDatePicker.onValueChanged.RemoveListener(OnAnchorDatePicked);
        base.OnDestroy();
    }

    protected override void Activation()
    {
        base.Activation();
        // Force landscape for the lifetime of the screen — Bilan Bien-être
        // is wide-data-friendly (Hinge-style timelines, per-hour bars) and
        // the dashboard layout assumes ~1280px width. Reverts in OnDisable.
        if (AppManager.instance != null && AppManager.instance.orientationManager != null)
            AppManager.instance.orientationManager.EnableLandscapeOrientation();
    }

    void OnEnable()
    {
        // Re-fetch on every activation so a just-saved answer shows up
        // the moment the user returns from NoteStaff. Guarded by
        // _indicatorInit so the first-ever call doesn't race Start() —
        // Unity fires OnEnable before Start, and at that point the
        // indicator tabs / period / grouping are still unset, which
        // would fetch a stale wrong-period bucket and leave the zoom
        // state inconsistent.
        if (_indicatorInit)
        {
            // Stop any fetch still in flight so only the newest request writes into the cards.
            if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
            _refreshRoutine = StartCoroutine(RefreshEnum());
        }
    }
    void OnDisable()
    {
        // Pairs with EnableLandscapeOrientation in Activation, so leaving the screen always gives
        // orientation back.
        if (AppManager.instance != null && AppManager.instance.orientationManager != null)
            AppManager.instance.orientationManager.DisableLandscapeOrientation();
    }

    void Start()
    {
        // Tabs must exist before the first refresh. InitIndicatorTabs also sets _indicatorInit,
        // which RefreshEnum checks before selecting a tab.
        InitPeriodTabs();
        InitIndicatorTabs();
        InitActivityGroupingTabs();
        UpdateActivityGroupingVisibility();
        UpdateAnchorLabel();
        // Apply the current orientation once, since the rotator event only fires on later changes.
        OnOrientationChanged(Screen.width > Screen.height);

        _refreshRoutine = StartCoroutine(RefreshEnum());
    }

    void OnOrientationChanged(bool isLandscape)
    {
        if (_contentRoot == null) return;
        // Landscape insets the content 60 px from the left and shrinks its width by 120, which is
        // 60 px on each side. Portrait resets both to 0.
        _contentRoot.anchoredPosition = new Vector2(isLandscape ? 60 : 0, _contentRoot.anchoredPosition.y);
        _contentRoot.sizeDelta = new Vector2(isLandscape ? -120 : 0, _contentRoot.sizeDelta.y);
    }

    void InitPeriodTabs()
    {
        if (_periodScrollBase == null) return;

        var elems = new List<IScrollElem>
        {
            new ScrollTabElem(App.Wellness.WellnessPeriodExtensions.ToApiString(App.Wellness.WellnessPeriod.Day),        ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Period_Day")),
            new ScrollTabElem(App.Wellness.WellnessPeriodExtensions.ToApiString(App.Wellness.WellnessPeriod.Week),       ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Period_Week")),
            new ScrollTabElem(App.Wellness.WellnessPeriodExtensions.ToApiString(App.Wellness.WellnessPeriod.Month),      ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Period_Month")),
            new ScrollTabElem(App.Wellness.WellnessPeriodExtensions.ToApiString(App.Wellness.WellnessPeriod.SixMonths),  ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Period_SixMonths")),
            new ScrollTabElem(App.Wellness.WellnessPeriodExtensions.ToApiString(App.Wellness.WellnessPeriod.Year),       ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Period_Year")),
        };

        _periodScrollBase.InitElems(elems, OnPeriodElemClicked);
        // Select silently (false) so building the strip does not trigger OnPeriodElemClicked and a
        // second fetch.
        _periodScrollBase.SetElemSelected(App.Wellness.WellnessPeriodExtensions.ToApiString(_selectedPeriod), false);
    }

    void InitIndicatorTabs()
    {
        if (_indicatorScrollBase == null) return;

        // Filter the tab list down to indicators the user has opted
        // into. Without this the tab ribbon shows "Activité · Qualité ·
        // Feelings · Énergie · Usage · Tâches" regardless of licence,
        // and a brand-new install would fetch all six on the first
        // load — defeats the whole point of the snap-to-feelings rule.
        var consent = AppManager.instance?.userManager?.wellnessConsent;
        var elems = new List<IScrollElem>();
        // Tab order follows AllNames. A null consent (no user manager yet) lets every indicator
        // through.
        foreach (var name in App.Wellness.WellnessIndicator.AllNames)
        {
            if (consent != null && !consent.IsEnabled(name)) continue;
            elems.Add(new ScrollTabElem(name, ExternalTools.LangManager.L.Get(IndicatorLocKey(name))));
        }
        _indicatorScrollBase.InitElems(elems, OnIndicatorElemClicked);
        // Set before the reselect below so later RefreshEnum runs may drive the selection.
        _indicatorInit = true;
        // Re-select a previously-active indicator if it's still in the
        // available list — Init wipes any earlier selection, so without
        // this the user's tab pick is lost every time licence flips.
        if (!string.IsNullOrEmpty(_selectedIndicatorName))
        {
            // Only reselect an indicator still allowed. Otherwise the strip is left with no
            // selection, and RefreshEnum picks the first available indicator.
            if (consent == null || consent.IsEnabled(_selectedIndicatorName))
                _indicatorScrollBase.SetElemSelected(_selectedIndicatorName, false);
        }
    }

    static string IndicatorLocKey(string name)
    {
        switch (name)
        {
            case "activity_type":     return "MenuWidgetActivityReport_Indicator_ActivityType";
            case "activity_quality":  return "MenuWidgetActivityReport_Indicator_ActivityQuality";
            case "feelings":          return "MenuWidgetActivityReport_Indicator_Feelings";
            case "energy":            return "MenuWidgetActivityReport_Indicator_Energy";
            case "usage":             return "MenuWidgetActivityReport_Indicator_Usage";
            case "tasks_completion":  return "MenuWidgetActivityReport_Indicator_TasksCompletion";
            // Unknown names fall back to the raw name as the lookup key.
            default:                  return name;
        }
    }

    void OnConsentChanged(App.Wellness.WellnessConsent consent)
    {
        // Re-init the tab strip so any newly-disabled indicator drops out
        // immediately (the active card stays visible until the user
        // clicks another tab — the RefreshEnum below re-fetches the
        // bucket).
        InitIndicatorTabs();
        // Consent changes which indicators the server returns, so the bundle is fetched again.
        if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
        _refreshRoutine = StartCoroutine(RefreshEnum());
    }

    void InitActivityGroupingTabs()
    {
        if (_activityGroupingScrollBase == null) return;

        var elems = new List<IScrollElem>
        {
            new ScrollTabElem("tag",      ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_ActivityGrouping_Tag")),
            new ScrollTabElem("category", ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_ActivityGrouping_Category")),
        };

        _activityGroupingScrollBase.InitElems(elems, OnActivityGroupingElemClicked);
        _activityGroupingScrollBase.SetElemSelected(_activityGrouping, false);
    }

    void UpdateActivityGroupingVisibility()
    {
        if (_activityGroupingContainer == null) return;
        // The tag/category toggle only affects activity_type, so it is hidden for every other
        // indicator.
        bool show = _selectedIndicatorName == "activity_type";
        _activityGroupingContainer.SetActive(show);
    }

    void OnPeriodElemClicked(IScrollElem elem)
    {
        // An unrecognised id parses as Week. See ParsePeriod.
        var newPeriod = ParsePeriod(elem.id);
        if (newPeriod == _selectedPeriod) return;
        _selectedPeriod = newPeriod;
        // Changing period always resets the anchor to today, not to the previous anchor.
        _anchorDate = DateTime.Today;
        UpdateAnchorLabel();
        // Charts are told before the fetch starts, so they can clear bars that belong to the old
        // period.
        onPeriodChanged?.Invoke();
        if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
        _refreshRoutine = StartCoroutine(RefreshEnum());
    }

    // ── Anchor navigation ──────────────────────────────────────────
    // Day period  → ±1 day
    // Week period → ±7 days
    // Month period → ±1 month (calendar)
    // 6months     → ±6 months
    // Year        → ±1 year
    //
    // Clicking past "today" trips back to today; the next arrow is
    // hidden when we're already at the current anchor, since
    // navigating into the future has no data to show.

    void OnAnchorPrev() => ShiftAnchor(-1);
    /// <summary>
    /// Moves the anchor one period step back or forward.
    /// </summary>
    void OnAnchorNext() => ShiftAnchor(+1);

    void ShiftAnchor(int direction)
    {
        DateTime candidate;
        switch (_selectedPeriod)
        {
            // Calendar arithmetic clamps to the last valid day. Month +1 from 31 Jan gives 28 or
            // 29 Feb, and stepping back later does not return to the 31st.
            case App.Wellness.WellnessPeriod.Day:       candidate = _anchorDate.AddDays(direction);      break;
            case App.Wellness.WellnessPeriod.Week:      candidate = _anchorDate.AddDays(7 * direction);  break;
            case App.Wellness.WellnessPeriod.Month:     candidate = _anchorDate.AddMonths(direction);    break;
            case App.Wellness.WellnessPeriod.SixMonths: candidate = _anchorDate.AddMonths(6 * direction);break;
            case App.Wellness.WellnessPeriod.Year:      candidate = _anchorDate.AddYears(direction);     break;
            default:                                     candidate = _anchorDate; break;
        }

        _anchorDate = candidate;
        // Stepping forward past today lands exactly on today, not on a future date.
        if (_anchorDate > DateTime.Today) _anchorDate = DateTime.Today;

        // Keep picker + label in sync. SetValue is silent (no
        // onValueChanged fire) so we don't recurse.
        if (_anchorDatePicker != null)
            _anchorDatePicker.SetValue(_anchorDate.Day, _anchorDate.Month, _anchorDate.Year);

        UpdateAnchorLabel();
        onPeriodChanged?.Invoke();
        Debug.Log($"[ActivityReport] ShiftAnchor dir={direction} period={_selectedPeriod} anchor={_anchorDate:yyyy-MM-dd} → starting refresh");
        if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
        _refreshRoutine = StartCoroutine(RefreshEnum());
    }

    void OnAnchorLabelClicked()
    {
        if (_anchorDatePicker == null) return;
        // Tapping the label opens the picker's own date dialog.
        _anchorDatePicker.OnDateButtonClicked(_anchorDatePicker.input);
    }

    void OnAnchorDatePicked(App.UI.FieldLabeledDate picker, int day, int month, int year)
    {
        // A cleared or partial picker reports zeros. Those are dropped here, before DateTime's
        // constructor, which throws on values below 1.
        if (day < 1 || month < 1 || year < 1) return;
        var picked = new DateTime(year, month, day);
        if (picked > DateTime.Today) picked = DateTime.Today;
        // Re-picking the current anchor (after clamping) does nothing, so it triggers no fetch.
        if (picked == _anchorDate) return;
        _anchorDate = picked;
        UpdateAnchorLabel();
        // Tell charts to clear stale bars BEFORE the fetch resolves —
        // same UX rationale as ShiftAnchor.
        onPeriodChanged?.Invoke();
        if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
        _refreshRoutine = StartCoroutine(RefreshEnum());
    }

    void UpdateAnchorLabel()
    {
        if (_anchorLabel != null)
            _anchorLabel.text = FormatPeriodRange(_selectedPeriod, _anchorDate);

        // Always show prev arrow (every period looks back freely).
        // Show next arrow only if the next anchor would still be in
        // the past/today — never navigate into the future.
        if (_anchorNextButton != null)
            _anchorNextButton.gameObject.SetActive(_anchorDate < DateTime.Today);
    }

    /// <summary>
    /// Human-friendly text for the current period + anchor:
    /// <br/>• day    → "5 mai 2026"
    /// <br/>• week   → Monday .. Sunday of the anchor's ISO week,
    /// rendered "5 mai – 11 mai 2026" or "29 avr – 5 mai 2026"
    /// (the year only on the end date).
    /// <br/>• month       → "Mai 2026"
    /// <br/>• 6months     → "Nov 2025 – Avr 2026" (anchor - 5 months..anchor)
    /// <br/>• year        → "2026"
    /// French month names so the report reads naturally regardless
    /// of the device's culture.
    /// </summary>
    public static string FormatPeriodRange(App.Wellness.WellnessPeriod period, DateTime anchor)
    {
        // Always French formatting, whatever the device culture, so labels match the French copy.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        switch (period)
        {
            case App.Wellness.WellnessPeriod.Day:
                return anchor.ToString("d MMMM yyyy", culture);
            case App.Wellness.WellnessPeriod.Week:
                return FormatWeekRange(anchor, culture);
            case App.Wellness.WellnessPeriod.Month:
                // Title-cased because French month names are lower case ("mai 2026" → "Mai 2026").
                return culture.TextInfo.ToTitleCase(anchor.ToString("MMMM yyyy", culture));
            case App.Wellness.WellnessPeriod.SixMonths:
                // Six-month label spans the anchor month and the five before it. Anchor April 2026
                // gives "nov. 2025 – avr. 2026" in fr-FR abbreviated form.
                return $"{anchor.AddMonths(-5).ToString("MMM yyyy", culture)} – {anchor.ToString("MMM yyyy", culture)}";
            case App.Wellness.WellnessPeriod.Year:
                // Year uses the plain integer, with no culture formatting.
                return anchor.Year.ToString();
            default:
                return anchor.ToString("d", culture);
        }
    }

    /// <summary>
    /// Weekly anchor renders Monday..Sunday of the anchor's ISO week,
    /// formatted as "5 mai – 11 mai 2026" (same month) or
    /// "29 avr – 5 mai 2026" (crossing a month boundary). The year
    /// only appears once at the end so we don't double-stamp it.
    /// Single-day anchors still get the full week range — that matches
    /// the data the chart shows (the backend buckets by ISO week).
    /// </summary>
    static string FormatWeekRange(DateTime anchor, System.Globalization.CultureInfo culture)
    {
        // Offset back to Monday, in 0..-6. Wednesday: 1 - 3 = -2. Sunday: 1 - 0 = 1, which is
        // positive, so it becomes -6, the previous Monday.
        int offset = (int)DayOfWeek.Monday - (int)anchor.DayOfWeek;
        if (offset > 0) offset -= 7;
        var monday = anchor.AddDays(offset);
        var sunday = monday.AddDays(6);
        // Only the end date carries the year, so a week across New Year reads "29 déc. – 4 janv.
        // 2027".
        return $"{monday.ToString("d MMM", culture)} – {sunday.ToString("d MMM yyyy", culture)}";
    }

    void OnIndicatorElemClicked(IScrollElem elem)
    {
        // Switching indicator only changes which card is visible. All indicators already come in
        // one bundle, so no fetch is needed.
        if (elem == null || string.IsNullOrEmpty(elem.id)) return;
        _selectedIndicatorName = elem.id;
        ApplyCardVisibility();
        UpdateActivityGroupingVisibility();
    }

    void OnActivityGroupingElemClicked(IScrollElem elem)
    {
        if (elem == null || string.IsNullOrEmpty(elem.id)) return;
        // Re-clicking the active grouping does not refetch.
        if (elem.id == _activityGrouping) return;
        _activityGrouping = elem.id;
        if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
        _refreshRoutine = StartCoroutine(RefreshEnum());
    }

    /// <summary>
    /// Fetches the summary bundle and pushes each indicator into its
    /// dedicated card (spawning cards on demand). The currently selected
    /// tab's card stays visible; the rest are hidden until the user
    /// switches tabs.
    /// </summary>
    IEnumerator RefreshEnum()
    {
        // The UI stays locked for the duration of the request and is unlocked right after Run,
        // before any result handling, including on failure.
        AppManager.instance.Lock(this, false, 1.5f);

        // Snapshot which period this fetch is FOR so when the response
        // lands we know exactly which bucket the data corresponds to —
        // the user may have toggled tabs / clicked a bar in the
        // meantime, but this fetch was scheduled for an earlier
        // (period, anchor) pair.
        var requested = _selectedPeriod;

        var ws = new App.WebServices.WebServiceApiWellnessSummary(
            AppManager.instance.userManager.token,
            _anchorDate,
            App.Wellness.WellnessPeriodExtensions.ToApiString(_selectedPeriod),
            _activityGrouping
        );
        yield return ws.Run();

        AppManager.instance.Unlock(this);

        // On failure every card is destroyed and the generic error text is shown. _shownPeriod
        // keeps its previous value.
        if (ws.hasFailed)
        {
            ShowEmpty(ExternalTools.LangManager.L.Get("Social_Error_Generic"));
            yield break;
        }

        Dictionary<string, object> dic = null;
        // A malformed result is treated like an empty one rather than ending the coroutine with an
        // exception.
        try { dic = ws.GetResultAsDic(); } catch { dic = null; }

        var summary = dic != null ? new App.Wellness.WellnessSummary(dic) : null;
        if (summary == null || summary.indicators.Count == 0)
        {
            Debug.Log($"[ActivityReport] RefreshEnum: empty summary for date={_anchorDate:yyyy-MM-dd} period={_selectedPeriod}");
            ShowEmpty();
            yield break;
        }

        // Successful fetch — record that these bars correspond to
        // `requested`, not whatever _selectedPeriod happens to be now
        // (could've moved on if the user clicked another tab during
        // the in-flight request). Without this anchor, a quick
        // tab-flip + bar-click feeds Month-period runs into a
        // Week/Day zoom-in path, drilling at the wrong resolution.
        _shownPeriod = requested;

        Debug.Log($"[ActivityReport] RefreshEnum: got {summary.indicators.Count} indicators for date={_anchorDate:yyyy-MM-dd} period={_selectedPeriod} grouping={_activityGrouping}");

        // Render every indicator into its own card; hide cards for
        // indicators that came back absent (e.g. an unknown name).
        foreach (var name in App.Wellness.WellnessIndicator.AllNames)
        {
            // Cards are created only for indicators present in the response. An absent one keeps
            // its instance but is cleared and hidden.
            if (summary.indicators.TryGetValue(name, out var ind))
                EnsureCard(name).SetIndicator(ind);
            else
                HideCard(name);
        }

        // First-time selection / we have no chosen indicator yet —
        // default to the first one the server actually populated.
        if (string.IsNullOrEmpty(_selectedIndicatorName) || !summary.indicators.ContainsKey(_selectedIndicatorName))
        {
            // Chosen in AllNames order. Null only if the summary has none of the known names.
            _selectedIndicatorName = FirstAvailable(summary);
            // Silent select, so no click handler runs. It is skipped before InitIndicatorTabs has
            // run.
            if (_indicatorScrollBase != null && _indicatorInit && !string.IsNullOrEmpty(_selectedIndicatorName))
                _indicatorScrollBase.SetElemSelected(_selectedIndicatorName, false);
        }

        ApplyCardVisibility();
        UpdateActivityGroupingVisibility();
    }

    static string FirstAvailable(App.Wellness.WellnessSummary summary)
    {
        foreach (var name in App.Wellness.WellnessIndicator.AllNames)
            if (summary.indicators.ContainsKey(name)) return name;
        return null;
    }

    /// <summary>
    /// Show only the card matching the currently selected indicator (and
    /// only if that card has any data — otherwise the "no data" empty
    /// label takes over).
    /// </summary>
    void ApplyCardVisibility()
    {
        bool anyVisible = false;
        foreach (var kvp in _cards)
        {
            // Skips cards Unity has already destroyed.
            if (kvp.Value == null) continue;
            bool isSelected = kvp.Key == _selectedIndicatorName;
            bool show = isSelected && kvp.Value.HasData;
            kvp.Value.gameObject.SetActive(show);
            // Only the selected card decides emptiness. With no selection, or a selected card
            // without data, the empty label shows.
            if (isSelected) anyVisible = kvp.Value.HasData;
        }

        if (_emptyLabel != null)
        {
            // Puts back the default copy in case ShowEmpty last displayed an error message.
            if (_emptyDefaultText != null) _emptyLabel.text = _emptyDefaultText;
            _emptyLabel.gameObject.SetActive(!anyVisible);
        }
    }

    /// <summary>
    /// Wipes every indicator card and shows the empty label. Called when
    /// the server has nothing to surface for the period (no logs yet).
    /// Optional override text — defaults to the prefab-set copy.
    /// </summary>
    void ShowEmpty(string message = null)
    {
        foreach (var card in _cards.Values)
        {
            if (card == null) continue;
            // Unsubscribe before destroying so the card's event no longer holds this widget.
            card.onBarClicked -= ZoomInToBar;
            UnityEngine.Object.Destroy(card.gameObject);
        }
        // Cleared so the next successful fetch spawns fresh cards through EnsureCard.
        _cards.Clear();

        if (_emptyLabel == null) return;
        _emptyLabel.gameObject.SetActive(true);
        // The prefab text is captured the first time only, before any override replaces it.
        if (_emptyDefaultText == null) _emptyDefaultText = _emptyLabel.text;
        _emptyLabel.text = message ?? _emptyDefaultText;
    }

    /// <summary>
    /// Lazily spawn (or fetch from cache) the per-indicator card. Cached
    /// in <see cref="_cards"/> so switching between indicators keeps the
    /// instantiated UI alive — only the data binding refreshes.
    /// </summary>
    App.Wellness.BilanIndicatorCard EnsureCard(string indicatorName)
    {
        // A Unity-destroyed entry fails the null check and is replaced below.
        if (_cards.TryGetValue(indicatorName, out var existing) && existing != null)
            return existing;

        var card = Instantiate(_cardPrefab, _cardsParent);
        // Each card is subscribed once, when it is spawned. Cached cards are returned without
        // subscribing again.
        card.onBarClicked += ZoomInToBar;
        _cards[indicatorName] = card;
        return card;
    }

    /// <summary>
    /// Period drill-down: clicking a bar narrows the view one level —
    /// Year→Month, SixMonths→Week, Month→Day, Week→Day. Anchor goes to
    /// the bucket's own date so the new period's range starts at the
    /// clicked bar. Day-period doesn't drill (it has no finer level).
    /// </summary>
    /// <param name="bucket">
    /// The bar's date as labeled by the server: month-long for
    /// Year/SixMonths period, the actual date for Month-period,
    /// start-of-week for Week-period. Feed that date into the new
    /// (lower-or-equal) period's range and you naturally get back
    /// the bucket the user was looking at.
    /// </param>
    public void ZoomInToBar(DateTime bucket)
    {
        // Normalise the bucket back onto its container: Year/SixMonths
        // bar carries the 1st of its month, but the new Month period
        // wants any date INSIDE that month — using the 1st is fine
        // because the server's Month range is "1st .. last day" and
        // matches the bar's own bucket.

        // Drill ONLY from the period the currently-shown data was
        // actually fetched at. Reading `_selectedPeriod` directly races
        // tab-flip-then-bar-click: the instant the user changes tabs
        // we set `_selectedPeriod` to the new value, but the new
        // bucket's fetch hasn't returned yet — the chart's bucket
        // array still anchors on the old period.
        // When the imatient user clicks a bar during that window
        // (most often: a tab-flip + immediate bar click to drill back
        // to the period they were just on), `_selectedPeriod` would
        // then point at the OLD provenance, the drill-down logic
        // would compute a Day anchor off the Week-shown bar and the
        // user lands on a per-day view (= looks like the period
        // toggle just sent them back to the daily level).
        var newPeriod = _shownPeriod switch
        {
            App.Wellness.WellnessPeriod.Year      => App.Wellness.WellnessPeriod.Month,
            App.Wellness.WellnessPeriod.SixMonths => App.Wellness.WellnessPeriod.Week,
            App.Wellness.WellnessPeriod.Month     => App.Wellness.WellnessPeriod.Day,
            App.Wellness.WellnessPeriod.Week      => App.Wellness.WellnessPeriod.Day,
            _                                     => _shownPeriod,   // Day: no finer.
        };
        // Shown-period Day (or any unmapped value) has no finer level, so the click is ignored.
        if (newPeriod == _shownPeriod) return;

        // Both the selected and the target period change here. _shownPeriod follows only when the
        // new fetch succeeds.
        _selectedPeriod = newPeriod;
        _anchorDate = NormalizeAnchor(newPeriod, bucket);
        // A bucket that starts in the future, for example the current week's Monday-based bucket,
        // is clamped to today.
        if (_anchorDate > DateTime.Today) _anchorDate = DateTime.Today;

        if (_periodScrollBase != null)
            _periodScrollBase.SetElemSelected(
                App.Wellness.WellnessPeriodExtensions.ToApiString(_selectedPeriod),
                false);
        if (_anchorDatePicker != null)
            _anchorDatePicker.SetValue(_anchorDate.Day, _anchorDate.Month, _anchorDate.Year);

        UpdateAnchorLabel();
        onPeriodChanged?.Invoke();

        if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
        _refreshRoutine = StartCoroutine(RefreshEnum());
    }

    static DateTime NormalizeAnchor(
        App.Wellness.WellnessPeriod period,
        DateTime bucket)
    {
        // Drill targets are Month, Week or Day. Day keeps the bucket date unchanged.
        switch (period)
        {
            case App.Wellness.WellnessPeriod.Week:
                // Snap to Monday of bucket's week — server then renders
                // Mon..Sun for that week.
                return SnapToMonday(bucket);
            case App.Wellness.WellnessPeriod.Month:
                // Snap to 1st of bucket's month so the rendered slice
                // is the whole month even if the bar's date was
                // already the 1st (server tolerates either).
                return new DateTime(bucket.Year, bucket.Month, 1);
            default:
                return bucket;
        }
    }

    static DateTime SnapToMonday(DateTime d)
    {
        // Same Monday arithmetic as FormatWeekRange. Sunday steps back 6 days and Monday stays
        // put.
        int offset = (int)DayOfWeek.Monday - (int)d.DayOfWeek;
        if (offset > 0) offset -= 7;
        return d.AddDays(offset);
    }

    void HideCard(string indicatorName)
    {
        if (_cards.TryGetValue(indicatorName, out var card) && card != null)
        {
            // The card instance is kept for reuse. Only its data is cleared and it is hidden.
            card.SetIndicator(null);
            card.gameObject.SetActive(false);
        }
    }

    static App.Wellness.WellnessPeriod ParsePeriod(string apiString)
    {
        switch (apiString)
        {
            case "day":    return App.Wellness.WellnessPeriod.Day;
            case "week":   return App.Wellness.WellnessPeriod.Week;
            case "month":  return App.Wellness.WellnessPeriod.Month;
            case "6months":return App.Wellness.WellnessPeriod.SixMonths;
            case "year":   return App.Wellness.WellnessPeriod.Year;
            // Any unknown id falls back to Week, the screen's initial period. The cases must match
            // the ids that InitPeriodTabs passes in.
            default:       return App.Wellness.WellnessPeriod.Week;
        }
    }
}
