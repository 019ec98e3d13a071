/*
 * Shows the reflective synthesis for a session in one of two modes: compose, which opens the
 * newest saved version or asks the server to generate a draft and then lets the user edit and save
 * it as a new version, and view, which shows a given synthesis read-only. A caller picks the mode
 * with SetSession or SetViewSynthesis before Start runs. Coroutines call the web services while
 * the app is locked, parse the result into _draft, and ApplyDraftToFields copies it into the
 * inputs and chip lists. Failures show a banner whose retry button repeats the failed step, and
 * history rows load older versions into the editor.
 */
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Menus;
using App.Menus.Widgets.Reflective;
using App.Reflective;
using App.WebServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MenuReflectiveSynthesisEditor : Menu
{
    /// <summary>
    /// This cap is used twice: as the body field's characterLimit and as the upper bound in
    /// OnBodyChanged's check on the save button.
    /// </summary>
    private const int BODY_MAX_LENGTH = 16000;

    private enum Mode
    {
        Compose = 0,
        View = 1
    };

    [Header("Header")]
    [SerializeField]
    private TextMeshProUGUI _titleLabel;

    [SerializeField]
    private TextMeshProUGUI _versionedNoticeLabel;

    [Header("Editor")]
    [SerializeField]
    private TMP_InputField _titleField;

    [SerializeField]
    private TextMeshProUGUI _periodLabel;

    [SerializeField]
    private TMP_InputField _bodyField;

    [SerializeField]
    private TextMeshProUGUI _charCountLabel;

    [SerializeField]
    private Button _saveButton;

    [SerializeField]
    private Button _eraseButton;

    [Header("Structured chips")]
    [SerializeField]
    private GameObject _topicsSection;

    [SerializeField]
    private Transform _topicsParent;

    [SerializeField]
    private GameObject _requestsSection;

    [SerializeField]
    private Transform _requestsParent;

    [SerializeField]
    private GameObject _conclusionsSection;

    [SerializeField]
    private Transform _conclusionsParent;

    [SerializeField]
    private ReflectiveSynthesisChip _chipPrefab;

    [Header("Generation error")]
    [SerializeField]
    private GameObject _errorBanner;

    [SerializeField]
    private TextMeshProUGUI _errorLabel;

    [SerializeField]
    private Button _retryButton;

    [Header("History")]
    [SerializeField]
    private TextMeshProUGUI _historyTitleLabel;

    [SerializeField]
    private Button _historyButton;

    [SerializeField]
    private GameObject _historySection;

    [SerializeField]
    private GameObject _historyListContainer;

    [SerializeField]
    private Transform _historyParent;

    [SerializeField]
    private ReflectiveSynthesisHistoryRow _historyRowPrefab;

    /// <summary>
    /// Defaults to Compose (0), so a menu that gets neither setter call runs Start in compose mode;
    /// with no session, nothing is loaded.
    /// </summary>
    private Mode _mode;
    private ReflectiveSession _session;
    /// <summary>
    /// Holds the synthesis on screen, whether generated, loaded or passed in for viewing; SaveEnum
    /// writes the edited title and body back into it before sending it.
    /// </summary>
    private ReflectiveSynthesis _draft;
    private readonly List<ReflectiveSynthesisHistoryRow> _spawnedRows = new List<ReflectiveSynthesisHistoryRow>();
    private readonly List<ReflectiveSynthesisChip> _spawnedChips = new List<ReflectiveSynthesisChip>();

    /// <summary>
    /// Chooses what retry runs when _retryVersion is null: true after a failed save, false after a
    /// failed generation.
    /// </summary>
    private bool _retryIsSave;
    /// <summary>
    /// When set, the retry button reloads this version instead of replaying the save or the
    /// generation.
    /// </summary>
    private ReflectiveSynthesis _retryVersion;
    private MenuWidget_Top _top;
    /// <summary>
    /// Tracks the version load in progress, so tapping another history row stops it before starting
    /// a new one.
    /// </summary>
    private Coroutine _historyLoad;

    /// <summary>
    /// Localizes the fixed labels and wires every listener that OnDestroy later removes; HideError
    /// makes sure the menu opens without a banner.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        _top = GetComponentInChildren<MenuWidget_Top>(true);
        if (_top != null)
        {
            _top.onBackClicked += OnBackClicked;
        }

        if (_titleLabel != null)
        {
            _titleLabel.text = LangManager.L.Get("MenuReflectiveSynthesis_Title");
        }
        if (_versionedNoticeLabel != null)
        {
            _versionedNoticeLabel.text = LangManager.L.Get("MenuReflectiveSynthesis_Versioned");
        }
        if (_historyTitleLabel != null)
        {
            _historyTitleLabel.text = LangManager.L.Get("MenuReflectiveSynthesis_History");
        }

        if (_bodyField != null)
        {
            _bodyField.characterLimit = BODY_MAX_LENGTH;
            _bodyField.onValueChanged.AddListener(OnBodyChanged);
        }

        if (_saveButton != null)
        {
            _saveButton.onClick.AddListener(OnSaveClicked);
        }
        if (_eraseButton != null)
        {
            _eraseButton.onClick.AddListener(OnEraseClicked);
        }
        if (_retryButton != null)
        {
            _retryButton.onClick.AddListener(OnRetryClicked);
        }
        if (_historyButton != null)
        {
            _historyButton.onClick.AddListener(OnHistoryButtonClicked);
        }

        HideError();
    }

    protected override void OnDestroy()
    {
        if (_top != null)
        {
            _top.onBackClicked -= OnBackClicked;
        }

        if (_bodyField != null)
        {
            _bodyField.onValueChanged.RemoveListener(OnBodyChanged);
        }
        if (_saveButton != null)
        {
            _saveButton.onClick.RemoveListener(OnSaveClicked);
        }
        if (_eraseButton != null)
        {
            _eraseButton.onClick.RemoveListener(OnEraseClicked);
        }
        if (_retryButton != null)
        {
            _retryButton.onClick.RemoveListener(OnRetryClicked);
        }
        if (_historyButton != null)
        {
            _historyButton.onClick.RemoveListener(OnHistoryButtonClicked);
        }

        base.OnDestroy();
    }

    /// <summary>
    /// Start reads _mode and _session only once, so this must be called before the menu's Start.
    /// </summary>
    public void SetSession(ReflectiveSession session)
    {
        _mode = Mode.Compose;
        _session = session;
    }

    /// <summary>
    /// View mode needs no network call; _session stays null, so retry does nothing and the period
    /// label is never taken from a session.
    /// </summary>
    public void SetViewSynthesis(ReflectiveSynthesis synthesis)
    {
        _mode = Mode.View;
        _draft = synthesis;
    }

    protected override void Start()
    {
        base.Start();

        // In view mode editing is switched off before the fields are filled, and the compose load
        // is skipped.
        if (_mode == Mode.View)
        {
            ApplyViewMode();
            ApplyDraftToFields();
            return;
        }

        if (_session != null)
        {
            StartCoroutine(LoadExistingOrGenerateEnum());
        }
    }

    /// <summary>
    /// The history button is not hidden here, so the full history menu can still be opened while
    /// viewing.
    /// </summary>
    private void ApplyViewMode()
    {
        if (_titleField != null)
        {
            _titleField.interactable = false;
        }
        if (_bodyField != null)
        {
            _bodyField.interactable = false;
        }
        if (_saveButton != null)
        {
            _saveButton.gameObject.SetActive(false);
        }
        if (_eraseButton != null)
        {
            _eraseButton.gameObject.SetActive(false);
        }
        if (_historySection != null)
        {
            _historySection.SetActive(false);
        }
    }

    /// <summary>
    /// Asks the server to suggest a synthesis for the session, then shows it. A failed request arms
    /// retry to generate again.
    /// </summary>
    private IEnumerator GenerateDraftEnum()
    {
        HideError();
        AppManager.instance.Lock(this, false, 1.5f);

        WebServiceApiReflectiveSynthesisGenerate ws = new WebServiceApiReflectiveSynthesisGenerate(
            AppManager.instance.userManager.token,
            _session.id);

        yield return ws.Run();

        AppManager.instance.Unlock(this);

        if (ws.hasFailed)
        {
            _retryIsSave = false;
            _retryVersion = null;
            ShowError(LangManager.L.Get("MenuReflectiveSynthesis_GenerateFailed"));
            yield break;
        }

        Dictionary<string, object> dic = null;
        try { dic = ws.GetResultAsDic(); }
        catch { dic = null; }
        // A reply that cannot be parsed is not an error here: an empty ReflectiveSynthesis is
        // shown, which clears the fields and hides all chip sections.
        _draft = dic != null ? new ReflectiveSynthesis(dic) : new ReflectiveSynthesis();

        // The server suggestion doesn't carry periodLabel; the session does.
        if (string.IsNullOrEmpty(_draft.periodLabel) && _session != null)
        {
            _draft.periodLabel = _session.periodLabel;
        }

        ApplyDraftToFields();
    }

    /// <summary>
    /// Lists the session's saved versions, fills the history rows, and opens the version at index 0
    /// of the list. A failed or unparsable list is handled like an empty one and leads to
    /// generation.
    /// </summary>
    private IEnumerator LoadExistingOrGenerateEnum()
    {
        HideError();
        AppManager.instance.Lock(this, false, 1.5f);

        WebServiceApiReflectiveSynthesisListForSession listWs =
            new WebServiceApiReflectiveSynthesisListForSession(
                AppManager.instance.userManager.token,
                _session.id);

        yield return listWs.Run();

        ReflectiveSynthesisList list = null;
        if (!listWs.hasFailed)
        {
            Dictionary<string, object> listDic = null;
            try { listDic = listWs.GetResultAsDic(); }
            catch { listDic = null; }
            list = listDic != null ? new ReflectiveSynthesisList(listDic) : null;
        }

        // A null list clears the rows and hides the history container.
        PopulateHistory(list);

        // Without an existing version, a fresh draft is generated.
        if (list == null || list.items.Count == 0)
        {
            // GenerateDraftEnum takes its own lock, so this one is released before handing over.
            AppManager.instance.Unlock(this);
            yield return GenerateDraftEnum();
            yield break;
        }

        WebServiceApiReflectiveSynthesisGet getWs =
            new WebServiceApiReflectiveSynthesisGet(
                AppManager.instance.userManager.token,
                list.items[0].id);

        yield return getWs.Run();

        AppManager.instance.Unlock(this);

        // A failed fetch of the existing version shows the generic banner, and retry reloads that
        // version.
        if (getWs.hasFailed)
        {
            _retryVersion = list.items[0];
            ShowError(LangManager.L.Get("ReflectiveError_Generic"));
            yield break;
        }

        Dictionary<string, object> dic = null;
        try { dic = getWs.GetResultAsDic(); }
        catch { dic = null; }

        // Both a failed fetch and an unparsable reply arm retry to reload items[0] rather than
        // generate.
        ReflectiveSynthesis loaded = dic != null ? new ReflectiveSynthesis(dic) : null;
        if (loaded == null)
        {
            _retryVersion = list.items[0];
            ShowError(LangManager.L.Get("ReflectiveError_Generic"));
            yield break;
        }

        // Saved versions may lack a period label, so the session's label is used as a fallback,
        // just as after generation.
        if (string.IsNullOrEmpty(loaded.periodLabel) && _session != null)
        {
            loaded.periodLabel = _session.periodLabel;
        }

        _draft = loaded;
        ApplyDraftToFields();
    }

    /// <summary>
    /// Retry does nothing without a session, for example in view mode. A pending version reload
    /// takes precedence over the save-or-generate choice.
    /// </summary>
    private void OnRetryClicked()
    {
        if (_session == null)
        {
            return;
        }

        if (_retryVersion != null)
        {
            HideError();
            OnHistoryRowTapped(_retryVersion);
            return;
        }

        StartCoroutine(_retryIsSave ? SaveEnum() : GenerateDraftEnum());
    }

    /// <summary>
    /// SetTextWithoutNotify does not fire onValueChanged, so OnBodyChanged is called by hand to
    /// refresh the counter and the save button. For a 120-character body the label reads "120 /
    /// 16000" and save is enabled.
    /// </summary>
    private void ApplyDraftToFields()
    {
        if (_draft == null)
        {
            return;
        }

        if (_titleField != null)
        {
            _titleField.SetTextWithoutNotify(_draft.title ?? string.Empty);
        }
        if (_periodLabel != null)
        {
            _periodLabel.text = _draft.periodLabel ?? string.Empty;
        }
        if (_bodyField != null)
        {
            _bodyField.SetTextWithoutNotify(_draft.body ?? string.Empty);
            OnBodyChanged(_bodyField.text);
        }

        RebuildChips();
    }

    /// <summary>
    /// Previous chips are destroyed first so repeated loads do not stack chips. A single list
    /// tracks the chips of all three sections.
    /// </summary>
    private void RebuildChips()
    {
        foreach (ReflectiveSynthesisChip chip in _spawnedChips)
        {
            if (chip != null)
            {
                Destroy(chip.gameObject);
            }
        }
        _spawnedChips.Clear();

        SpawnChips(_draft != null ? _draft.topics : null, _topicsParent, _topicsSection);
        SpawnChips(_draft != null ? _draft.requests : null, _requestsParent, _requestsSection);
        SpawnChips(_draft != null ? _draft.conclusions : null, _conclusionsParent, _conclusionsSection);
    }

    /// <summary>
    /// The section is shown whenever the list has entries, even if every entry is blank; blank
    /// entries are skipped. For ["a", " "] the section is active with one chip.
    /// </summary>
    private void SpawnChips(List<string> values, Transform parent, GameObject section)
    {
        bool has = values != null && values.Count > 0;
        if (section != null)
        {
            section.SetActive(has);
        }
        if (!has || _chipPrefab == null || parent == null)
        {
            return;
        }

        foreach (string value in values)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            ReflectiveSynthesisChip chip = Instantiate(_chipPrefab, parent);
            chip.SetText(value);
            _spawnedChips.Add(chip);
        }
    }

    /// <summary>
    /// Reloads only the history rows, without locking the app. On failure it returns silently and
    /// the current rows stay as they were.
    /// </summary>
    private IEnumerator LoadHistoryEnum()
    {
        WebServiceApiReflectiveSynthesisListForSession ws =
            new WebServiceApiReflectiveSynthesisListForSession(
                AppManager.instance.userManager.token,
                _session.id);

        yield return ws.Run();

        if (ws.hasFailed)
        {
            yield break;
        }

        Dictionary<string, object> dic = null;
        try { dic = ws.GetResultAsDic(); }
        catch { dic = null; }

        ReflectiveSynthesisList list = dic != null ? new ReflectiveSynthesisList(dic) : null;
        if (list == null)
        {
            yield break;
        }

        PopulateHistory(list);
    }

    /// <summary>
    /// The container is shown only if at least one row was actually spawned; without a prefab or
    /// parent it stays hidden even for a non-empty list.
    /// </summary>
    private void PopulateHistory(ReflectiveSynthesisList list)
    {
        ClearHistory();

        if (list != null)
        {
            foreach (ReflectiveSynthesis syn in list.items)
            {
                SpawnHistoryRow(syn);
            }
        }

        if (_historyListContainer != null)
        {
            _historyListContainer.SetActive(_spawnedRows.Count > 0);
        }
    }

    private void OnHistoryButtonClicked()
    {
        // Opens the full list of syntheses and passes this menu to Open.
        MenuReflectiveSynthesesAll menu = AppManager.instance.menuManager.CreateMenu<MenuReflectiveSynthesesAll>(MenuId.MenuReflectiveSynthesesAll);
        if (menu == null)
        {
            return;
        }

        menu.Open(this);
    }

    /// <summary>
    /// Save is enabled for 1 to 16000 characters; an empty body disables it. Whitespace counts
    /// here, so a whitespace-only body is rejected later, in OnSaveClicked.
    /// </summary>
    private void OnBodyChanged(string text)
    {
        int length = text != null ? text.Length : 0;

        if (_charCountLabel != null)
        {
            _charCountLabel.text = string.Format("{0} / {1}", length, BODY_MAX_LENGTH);
        }

        if (_saveButton != null)
        {
            _saveButton.interactable = length > 0 && length <= BODY_MAX_LENGTH;
        }
    }

    private void OnEraseClicked()
    {
        if (_bodyField == null)
        {
            return;
        }

        // Assigning text fires onValueChanged, so the counter drops to 0 and save is disabled.
        _bodyField.text = string.Empty;
    }

    private void OnSaveClicked()
    {
        // Saving needs a draft, so it is refused until generation or loading has produced one.
        if (_session == null || _draft == null)
        {
            return;
        }
        if (_bodyField == null || string.IsNullOrWhiteSpace(_bodyField.text))
        {
            return;
        }

        StartCoroutine(SaveEnum());
    }

    /// <summary>
    /// Sends the whole draft, chips included, as a new version of the session. The edited title and
    /// body are copied into it first, and a field that is not assigned keeps the draft's own value.
    /// </summary>
    private IEnumerator SaveEnum()
    {
        _draft.title = _titleField != null ? _titleField.text : _draft.title;
        _draft.body = _bodyField != null ? _bodyField.text : _draft.body;

        HideError();
        AppManager.instance.Lock(this, false, 1.5f);

        WebServiceApiReflectiveSynthesisCreate ws = new WebServiceApiReflectiveSynthesisCreate(
            AppManager.instance.userManager.token,
            _session.id,
            _draft);

        yield return ws.Run();

        AppManager.instance.Unlock(this);

        if (ws.hasFailed)
        {
            _retryIsSave = true;
            _retryVersion = null;
            ShowError(LangManager.L.Get("MenuReflectiveSynthesis_SaveFailed"));
            yield break;
        }

        // Re-pull the version list so the new entry shows up.
        yield return LoadHistoryEnum();
    }

    private void SpawnHistoryRow(ReflectiveSynthesis syn)
    {
        if (_historyRowPrefab == null || _historyParent == null)
        {
            return;
        }

        ReflectiveSynthesisHistoryRow row = Instantiate(_historyRowPrefab, _historyParent);
        // The row hands its synthesis back to OnHistoryRowTapped when it is tapped.
        row.SetSynthesis(syn, OnHistoryRowTapped);
        _spawnedRows.Add(row);
    }

    private void ClearHistory()
    {
        foreach (ReflectiveSynthesisHistoryRow row in _spawnedRows)
        {
            if (row != null)
            {
                Destroy(row.gameObject);
            }
        }
        _spawnedRows.Clear();
    }

    private void OnHistoryRowTapped(ReflectiveSynthesis syn)
    {
        if (syn == null)
        {
            return;
        }

        if (_historyLoad != null)
        {
            StopCoroutine(_historyLoad);
        }

        // Only the most recent tap is allowed to finish loading.
        _historyLoad = StartCoroutine(LoadHistoryVersionEnum(syn));
    }

    /// <summary>
    /// Fetches the full version by id, because a history list entry is used only for its id here.
    /// </summary>
    private IEnumerator LoadHistoryVersionEnum(ReflectiveSynthesis syn)
    {
        AppManager.instance.Lock(this, false, 1.5f);

        WebServiceApiReflectiveSynthesisGet ws = new WebServiceApiReflectiveSynthesisGet(
            AppManager.instance.userManager.token,
            syn.id);

        yield return ws.Run();

        AppManager.instance.Unlock(this);
        // Cleared once the request returns, so a later tap does not try to stop a finished
        // coroutine.
        _historyLoad = null;

        Dictionary<string, object> dic = null;
        if (!ws.hasFailed)
        {
            try { dic = ws.GetResultAsDic(); }
            catch { dic = null; }
        }

        ReflectiveSynthesis loaded = dic != null ? new ReflectiveSynthesis(dic) : null;
        // A failed request and an unparsable reply look the same here; both show the generic error
        // and arm retry to fetch this version again.
        if (loaded == null)
        {
            _retryVersion = syn;
            ShowError(LangManager.L.Get("ReflectiveError_Generic"));
            yield break;
        }

        if (string.IsNullOrEmpty(loaded.periodLabel) && _session != null)
        {
            loaded.periodLabel = _session.periodLabel;
        }

        _draft = loaded;
        ApplyDraftToFields();
    }

    private void ShowError(string message)
    {
        if (_errorLabel != null)
        {
            _errorLabel.text = message;
        }
        if (_errorBanner != null)
        {
            _errorBanner.SetActive(true);
        }
    }

    /// <summary>
    /// Only the banner is hidden; the label keeps its last message until ShowError replaces it.
    /// </summary>
    private void HideError()
    {
        if (_errorBanner != null)
        {
            _errorBanner.SetActive(false);
        }
    }

    private void OnBackClicked()
    {
        Back();
    }
}
