using System;
using System.Collections;
using System.Collections.Generic;
using App.Guides;
using App.Managers;
using App.Menus;
using App.Menus.Widgets;
using App.Menus.Widgets.Reflective;
using App.Reflective;
using App.UI;
using App.Wellness;
using App.WebServices;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.App.Menus;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lists the student's reflective sessions and starts new ones. The period picker and anchor date
/// only define the window of the next new session. The list always shows every period.
/// </summary>
public class MenuWidgetReflexiveTime : MenuWidgetBase
{
    // Sessions are fetched page by page, up to (PAGE_SIZE * HARD_CAP_PAGES)
    // sessions; anything beyond is not shown.
    private const int PAGE_SIZE = 100;
    private const int HARD_CAP_PAGES = 5;

    // Height of a row and spacing between rows, used to compute the
    // preferredHeight of the list LayoutElements.
    private const float ROW_HEIGHT = 160f;
    private const float ROW_SPACING = 12f;

    [Header("Header")]
    [SerializeField] TextMeshProUGUI _titleLabel;
    [SerializeField] Button _reviewSynthesesButton;

    [Header("New session form — period picker (bilan-style)")]
    [SerializeField] ScrollBase _periodScrollBase;
    [SerializeField] Button _anchorPrevButton;
    [SerializeField] Button _anchorNextButton;
    [SerializeField] Button _anchorLabelButton;
    [SerializeField] TextMeshProUGUI _anchorLabel;
    [SerializeField] FieldLabeledDate _anchorDatePicker;
    [SerializeField] Button _startButton;

    [Header("Sessions list")]
    [SerializeField] Transform _sessionsListParent;
    // We own this LayoutElement and explicitly set
    // preferredHeight = n * ROW_HEIGHT + (n - 1) * ROW_SPACING after each
    // spawn / wipe.
    [SerializeField] LayoutElement _sessionsListParentLayout;
    [SerializeField] ReflectiveSessionRow _sessionRowPrefab;
    [SerializeField] TextMeshProUGUI _emptyLabel;

    [Header("Closed sessions — collapsible section at the bottom")]
    [SerializeField] GameObject _closedSectionRoot;
    [SerializeField] CampusInfoSectionHeader _closedSectionHeader;
    [SerializeField] Transform _closedSessionsListParent;
    [SerializeField] LayoutElement _closedSessionsListParentLayout;

    // State ---------------------------------------------------------
    // Default initialised so the form has a sensible starting point even
    // before the prefs ws returns; the prefs response then refines it.
    private ReflectivePeriod _selectedPeriod = ReflectivePeriod.Week;
    private DateTime _anchorDate = DateTime.Today;

    // Optional caller override for the bilan-style period picker. When
    // `_hasInitialOverride` is true, the prefs fetch on Start is skipped
    // and the picker boots on these values instead.
    private ReflectivePeriod _initialPeriod = ReflectivePeriod.Week;
    private DateTime _initialAnchor = DateTime.Today;
    private bool _hasInitialOverride = false;

    // Set to true the moment the student explicitly picks a period strip. Any
    // in-flight prefs GET that resolves afterwards must NOT overwrite their
    // choice with the default.
    private bool _periodPicked = false;

    private readonly List<ReflectiveSessionRow> _spawnedOpenRows = new List<ReflectiveSessionRow>();
    private readonly List<ReflectiveSessionRow> _spawnedClosedRows = new List<ReflectiveSessionRow>();

    private Coroutine _refreshRoutine;

    // Set once Start() finishes wiring everything. Activation() reads it to
    // skip the initial refresh (Start already runs InitEnum which fires the
    // first refresh) and only refresh on subsequent activations.
    private bool _started = false;

    // Public configuration entry — callable BEFORE Start runs. The menu then
    // opens straight on the supplied (period, anchor) instead of the prefs.
    public void SetInitialPeriod(ReflectivePeriod period, DateTime anchor)
    {
        _hasInitialOverride = true;
        _initialPeriod = period;
        _initialAnchor = anchor;
    }

    protected override void Awake()
    {
        base.Awake();
        GuideAnchors.Register(this, "Period", _periodScrollBase);
        GuideAnchors.Register(this, "StartButton", _startButton);

        if (_titleLabel != null) _titleLabel.text = LangManager.L.Get("MenuReflectiveSessions_Title");
        if (_emptyLabel != null) _emptyLabel.gameObject.SetActive(false);

        if (_closedSectionHeader != null)
            _closedSectionHeader.Init("MenuReflectiveSessions_ClosedSessions_Title", null,
                false, OnClosedSectionToggle);
        if (_closedSectionRoot != null) _closedSectionRoot.SetActive(false);

        if (_anchorPrevButton != null) _anchorPrevButton.onClick.AddListener(OnAnchorPrev);
        if (_anchorNextButton != null) _anchorNextButton.onClick.AddListener(OnAnchorNext);
        if (_anchorLabelButton != null) _anchorLabelButton.onClick.AddListener(OnAnchorLabelClicked);
        if (_anchorDatePicker != null)
        {
            // Seeds the picker with today's date so the picker and the label agree before any
            // prefs or override apply.
            _anchorDatePicker.SetValue(_anchorDate.Day, _anchorDate.Month, _anchorDate.Year);
            _anchorDatePicker.onValueChanged.AddListener(OnAnchorDatePicked);
        }
        if (_startButton != null) _startButton.onClick.AddListener(OnStartClicked);
        if (_reviewSynthesesButton != null) _reviewSynthesesButton.onClick.AddListener(OnReviewSynthesesClicked);
    }

    protected override void OnDestroy()
    {
        if (_periodScrollBase != null) _periodScrollBase.ResetZones();
        if (_anchorPrevButton != null) _anchorPrevButton.onClick.RemoveListener(OnAnchorPrev);
        if (_anchorNextButton != null) _anchorNextButton.onClick.RemoveListener(OnAnchorNext);
        if (_anchorLabelButton != null) _anchorLabelButton.onClick.RemoveListener(OnAnchorLabelClicked);
        if (_anchorDatePicker != null && _anchorDatePicker.onValueChanged != null)
            _anchorDatePicker.onValueChanged.RemoveListener(OnAnchorDatePicked);
        if (_startButton != null) _startButton.onClick.RemoveListener(OnStartClicked);
        if (_reviewSynthesesButton != null) _reviewSynthesesButton.onClick.RemoveListener(OnReviewSynthesesClicked);
        base.OnDestroy();
    }

    protected override void Start()
    {
        base.Start();
        InitPeriodTabs();
        UpdateAnchorLabel();
        _started = true;
        StartCoroutine(InitEnum());
    }

    // Activation() may fire before Start; the first refresh is done by
    // InitEnum, so skip until Start has finished the first init.
    protected override void Activation()
    {
        base.Activation();
        // Activation can run before Start. The first refresh belongs to InitEnum, so it is skipped
        // here to avoid two parallel loads.
        if (!_started) return;
        if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
        _refreshRoutine = StartCoroutine(RefreshSessionsEnum());
    }

    IEnumerator InitEnum()
    {
        // With an override from SetInitialPeriod, the prefs request is never sent. The caller's
        // period and anchor apply as given, future dates included.
        if (_hasInitialOverride)
        {
            // Caller pre-set the period + anchor. Skip the prefs GET entirely.
            _selectedPeriod = _initialPeriod;
            _anchorDate = _initialAnchor;
            if (_periodScrollBase != null) _periodScrollBase.SetElemSelected(_selectedPeriod.ToApiString(), false);
            if (_anchorDatePicker != null) _anchorDatePicker.SetValue(_anchorDate.Day, _anchorDate.Month, _anchorDate.Year);
            UpdateAnchorLabel();
        }
        else
        {
            yield return FetchPrefsEnum();
        }
        yield return RefreshSessionsEnum();
    }

    /// <summary>
    /// Loads the student's default period and applies it to the picker. Any failure, empty result
    /// or parse error leaves the current selection as it is. It only touches the period; the anchor
    /// date is not changed.
    /// </summary>
    IEnumerator FetchPrefsEnum()
    {
        // Reset the guard at the beginning of every fetch so the next pick still wins.
        _periodPicked = false;

        WebServiceApiReflectivePrefsGet ws = new WebServiceApiReflectivePrefsGet(AppManager.instance.userManager.token);
        yield return ws.Run();

        // Checked after the request returns, not before it is sent. If the student tapped a period
        // tab while the request was running, their pick stands and the stored default is dropped.
        if (_periodPicked) yield break;     // Student already picked something — don't clobber.
        if (ws.hasFailed) yield break;

        Dictionary<string, object> dic = null;
        try { dic = ws.GetResultAsDic(); }
        catch { dic = null; }
        if (dic == null) yield break;

        ReflectivePrefs prefs = new ReflectivePrefs(dic);
        _selectedPeriod = prefs.defaultPeriod;
        if (_periodScrollBase != null) _periodScrollBase.SetElemSelected(_selectedPeriod.ToApiString(), false);
        UpdateAnchorLabel();
    }

    void InitPeriodTabs()
    {
        if (_periodScrollBase == null) return;

        // One tab per period; the tab id is the period's api string.
        List<IScrollElem> elems = new List<IScrollElem>
        {
            new ScrollTabElem(ReflectivePeriod.Day.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.Day.ToLocKey()), null),
            new ScrollTabElem(ReflectivePeriod.Week.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.Week.ToLocKey()), null),
            new ScrollTabElem(ReflectivePeriod.Month.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.Month.ToLocKey()), null),
            new ScrollTabElem(ReflectivePeriod.SixMonths.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.SixMonths.ToLocKey()), null),
            new ScrollTabElem(ReflectivePeriod.Year.ToApiString(),
                LangManager.L.Get(ReflectivePeriod.Year.ToLocKey()), null),
        };
        _periodScrollBase.InitElems(elems, OnPeriodElemClicked);
        _periodScrollBase.SetElemSelected(_selectedPeriod.ToApiString(), false);
    }

    void OnPeriodElemClicked(IScrollElem elem)
    {
        ReflectivePeriod newPeriod = ReflectivePeriodExtensions.FromApiString(elem.id);
        // Set even when the same tab is tapped again, so re-confirming the current period still
        // blocks the prefs response.
        _periodPicked = true;       // Lock out the in-flight prefs response.
        if (newPeriod == _selectedPeriod) return;
        _selectedPeriod = newPeriod;
        // Reset the anchor to "today" whenever the period changes — the student
        // expects the new period to surface the most recent window.
        _anchorDate = DateTime.Today;
        if (_anchorDatePicker != null) _anchorDatePicker.SetValue(_anchorDate.Day, _anchorDate.Month, _anchorDate.Year);
        UpdateAnchorLabel();
        // No refresh — the list shows ALL sessions regardless of period, so
        // changing the period only affects what the NEXT new session covers.
    }

    void OnAnchorPrev() => ShiftAnchor(-1);
    void OnAnchorNext() => ShiftAnchor(+1);

    /// <summary>
    /// Moves the anchor one period back or forward and never past today. AddMonths clamps to the
    /// end of the month: Mar 31 minus one month gives Feb 28, or Feb 29 in a leap year. Moving
    /// forward again then gives Mar 28, not Mar 31.
    /// </summary>
    void ShiftAnchor(int direction)
    {
        DateTime next;
        switch (_selectedPeriod)
        {
            case ReflectivePeriod.Day: next = _anchorDate.AddDays(direction); break;
            case ReflectivePeriod.Week: next = _anchorDate.AddDays(7 * direction); break;
            case ReflectivePeriod.Month: next = _anchorDate.AddMonths(direction); break;
            case ReflectivePeriod.SixMonths: next = _anchorDate.AddMonths(6 * direction); break;
            case ReflectivePeriod.Year: next = _anchorDate.AddYears(direction); break;
            default: next = _anchorDate; break;
        }
        _anchorDate = next;
        // Example: with Week selected and the anchor at today minus 3 days, Next would land 4 days
        // ahead. The anchor is clamped back to today.
        if (_anchorDate > DateTime.Today) _anchorDate = DateTime.Today;
        if (_anchorDatePicker != null) _anchorDatePicker.SetValue(_anchorDate.Day, _anchorDate.Month, _anchorDate.Year);
        UpdateAnchorLabel();
    }

    void OnAnchorLabelClicked()
    {
        if (_anchorDatePicker == null) return;
        _anchorDatePicker.OnDateButtonClicked(_anchorDatePicker.input);
    }

    void OnAnchorDatePicked(FieldLabeledDate picker, int day, int month, int year)
    {
        // A zero or negative part is ignored, which covers a picker that has no full date yet.
        // Only values of 1 or more reach the DateTime constructor.
        if (day < 1 || month < 1 || year < 1) return;
        DateTime picked = new DateTime(year, month, day);
        // Future dates are clamped to today, the same rule ShiftAnchor keeps.
        if (picked > DateTime.Today) picked = DateTime.Today;
        // Re-picking the current anchor does nothing, so the label is not rebuilt.
        if (picked == _anchorDate) return;
        _anchorDate = picked;
        UpdateAnchorLabel();
    }

    void UpdateAnchorLabel()
    {
        if (_anchorLabel != null)
        {
            // Reuse the bilan formatter; the period is cast to WellnessPeriod.
            WellnessPeriod wp = (WellnessPeriod)_selectedPeriod;
            _anchorLabel.text = MenuWidgetActivityReport.FormatPeriodRange(wp, _anchorDate);
        }
        if (_anchorNextButton != null)
            _anchorNextButton.gameObject.SetActive(_anchorDate < DateTime.Today);
    }

    void OnStartClicked()
    {
        // One field holds whichever routine runs last, refresh or session creation. A later
        // Activation or Start tap stops it before starting its own.
        if (_refreshRoutine != null) StopCoroutine(_refreshRoutine);
        _refreshRoutine = StartCoroutine(StartSessionEnum());
    }

    IEnumerator StartSessionEnum()
    {
        AppManager.instance.Lock(this);
        (DateTime start, DateTime end) range = _selectedPeriod.PeriodRange(_anchorDate);
        WebServiceApiReflectiveSessionCreate ws = new WebServiceApiReflectiveSessionCreate(
            AppManager.instance.userManager.token, range.start, range.end);
        yield return ws.Run();
        // Unlocked before any result check, so each early exit below leaves the app unlocked.
        AppManager.instance.Unlock(this);

        if (ws.hasFailed) yield break;
        Dictionary<string, object> dic = null;
        try { dic = ws.GetResultAsDic(); }
        catch { dic = null; }
        if (dic == null) yield break;

        ReflectiveSessionCreated created = new ReflectiveSessionCreated(dic);
        // A response with no session opens nothing. The student stays on this screen.
        if (created.session == null) yield break;

        MenuReflectiveChat chatMenu = AppManager.instance.menuManager.CreateMenu<MenuReflectiveChat>(MenuId.MenuReflectiveChat);
        if (chatMenu == null) yield break;
        chatMenu.SetSession(created.session, created.greeting);
        chatMenu.Open(this);
    }

    // --- List loading ----------------------------------------------------------------

    IEnumerator RefreshSessionsEnum()
    {
        AppManager.instance.Lock(this);

        // Fetch every page (capped at HARD_CAP_PAGES) with NO period filter:
        // the list is GLOBAL across all periods for the student. The main list
        // holds OPEN sessions and the COLLAPSIBLE bottom section holds
        // CLOSED + ARCHIVED.
        List<ReflectiveSession> all = new List<ReflectiveSession>();
        string token = AppManager.instance.userManager.token;
        bool failed = false;
        // At most 5 pages of 100 are requested, which is 500 sessions. Pages use offsets 0, 100,
        // 200 and so on.
        for (int page = 0; page < HARD_CAP_PAGES; page++)
        {
            WebServiceApiReflectiveSessionList ws = new WebServiceApiReflectiveSessionList(
                token, null, PAGE_SIZE, page * PAGE_SIZE);
            yield return ws.Run();
            if (ws.hasFailed) { failed = true; break; }

            Dictionary<string, object> dic = null;
            try { dic = ws.GetResultAsDic(); }
            catch { dic = null; }
            ReflectiveSessionList parsed = dic != null ? new ReflectiveSessionList(dic) : null;
            // A page that cannot be parsed ends the loop but keeps the pages already gathered.
            // Only a request failure discards everything.
            if (parsed == null || parsed.items == null) break;
            all.AddRange(parsed.items);
            // A short page means the server has nothing more. Example: with 250 sessions, page 2
            // (offset 200) returns 50 items and the loop stops without a fourth request.
            if (parsed.items.Count < PAGE_SIZE) break;
        }

        // Unlocked before the failure check, so a failed page still releases the lock.
        AppManager.instance.Unlock(this);
        // On failure the rows from the last successful load stay on screen. They are only cleared
        // once new data is in hand.
        if (failed) yield break;

        ClearRows();
        List<ReflectiveSession> open = new List<ReflectiveSession>();
        List<ReflectiveSession> closed = new List<ReflectiveSession>();
        foreach (ReflectiveSession s in all)
        {
            if (s == null) continue;
            // Any status other than Closed or Archived counts as open, including statuses this
            // enum may add later.
            if (s.status == ReflectiveStatus.Closed || s.status == ReflectiveStatus.Archived)
                closed.Add(s);
            else
                open.Add(s);
        }
        // Closed box: most recent first (by closedAt).
        closed.Sort((a, b) => Nullable.Compare(b.closedAt, a.closedAt));

        foreach (ReflectiveSession s in open) SpawnRow(s, _sessionsListParent, _spawnedOpenRows);
        foreach (ReflectiveSession s in closed) SpawnRow(s, _closedSessionsListParent, _spawnedClosedRows);

        // The empty label shows only when both lists are empty. It does not show when just the
        // open list is empty.
        if (_emptyLabel != null)
            _emptyLabel.gameObject.SetActive(_spawnedOpenRows.Count == 0 && _spawnedClosedRows.Count == 0);
        if (_closedSectionRoot != null)
            _closedSectionRoot.SetActive(_spawnedClosedRows.Count > 0);
    }

    void ClearRows()
    {
        foreach (ReflectiveSessionRow row in _spawnedOpenRows)
            if (row != null) Destroy(row.gameObject);
        _spawnedOpenRows.Clear();
        foreach (ReflectiveSessionRow row in _spawnedClosedRows)
            if (row != null) Destroy(row.gameObject);
        _spawnedClosedRows.Clear();
        // Heights drop to 0 here, so the lists collapse until new rows are spawned.
        RefreshListLayout();
    }

    // Instantiate a row, wire its tap, register it in the given tracker, then
    // recompute the list heights.
    void SpawnRow(ReflectiveSession session, Transform parent, List<ReflectiveSessionRow> tracker)
    {
        // A missing prefab or parent skips the row without error. The row is then absent from the
        // tracker and from the height count.
        if (_sessionRowPrefab == null || parent == null) return;
        ReflectiveSessionRow row = Instantiate(_sessionRowPrefab, parent);
        row.SetSession(session, OnSessionTapped);
        tracker.Add(row);
        // Heights are recomputed after each row, so they stay right even if spawning stops
        // partway.
        RefreshListLayout();
    }

    // Sizes the open list and the closed list from their row counts.
    void RefreshListLayout()
    {
        int n = _spawnedOpenRows.Count;
        // Example: 3 rows give 3 × 160 + 2 × 12 = 504. One row gives 160, and no rows give 0
        // rather than -12.
        float h = n > 0 ? n * ROW_HEIGHT + Mathf.Max(0, n - 1) * ROW_SPACING : 0f;
        if (_sessionsListParentLayout != null) _sessionsListParentLayout.preferredHeight = h;

        // Same math for the closed list — it lives inside the collapsible
        // section.
        int nClosed = _spawnedClosedRows.Count;
        float hClosed = nClosed > 0
            ? nClosed * ROW_HEIGHT + Mathf.Max(0, nClosed - 1) * ROW_SPACING
            : 0f;
        if (_closedSessionsListParentLayout != null) _closedSessionsListParentLayout.preferredHeight = hClosed;
    }

    void OnClosedSectionToggle(bool expanded)
    {
        // Collapsing hides the list parent but keeps its rows and preferred height. Expanding
        // shows them again without a refresh.
        if (_closedSessionsListParent != null)
            _closedSessionsListParent.gameObject.SetActive(expanded);
        RefreshListLayout();
    }


    void OnReviewSynthesesClicked()
    {
        MenuReflectiveSynthesesAll menu = AppManager.instance.menuManager
            .CreateMenu<MenuReflectiveSynthesesAll>(MenuId.MenuReflectiveSynthesesAll);
        if (menu == null) return;
        menu.Open(this);
    }

    void OnSessionTapped(ReflectiveSession session)
    {
        if (session == null) return;
        MenuReflectiveChat menu = AppManager.instance.menuManager
            .CreateMenu<MenuReflectiveChat>(MenuId.MenuReflectiveChat);
        if (menu == null) return;
        // No greeting on this entry point.
        menu.SetSession(session, null);
        menu.Open(this);
    }
}
