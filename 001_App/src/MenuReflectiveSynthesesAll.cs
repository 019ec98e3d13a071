/*
 * Pages through all of the user's syntheses, 20 per request, adding one card per item. A load-more
 * button stays visible while fewer items have been received than the server's total. Start loads
 * the first page, and each load uses _loaded as the offset and advances it by the number of items
 * received. Tapping a card fetches that synthesis again by id and hands it to a newly created
 * editor menu.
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

/// <summary>
/// Menu: list of ALL syntheses no matter the period.
/// Pager of 20 (limit/offset); "load more" button to fetch the next page.
/// </summary>
public class MenuReflectiveSynthesesAll : Menu
{
    //----------------------------------------------------------------
    #region Fields

    private const int PAGE_SIZE = 20;

    [Header("Header")]
    [SerializeField] private TextMeshProUGUI _titleLabel;

    [Header("List")]
    [SerializeField] private TextMeshProUGUI                    _emptyLabel;
    [SerializeField] private Transform                          _cardParent;
    [SerializeField] private ReflectiveSynthesisCard            _cardPrefab;
    [SerializeField] private Button                             _loadMoreButton;

    /// <summary>
    /// Cards are never removed, so this list grows with each page that loads.
    /// </summary>
    private readonly List<ReflectiveSynthesisCard> _spawnedCards =
        new List<ReflectiveSynthesisCard>();
    private MenuWidget_Top _top;

    /// <summary>
    /// Count of items received so far, which is also the offset of the next request.
    /// </summary>
    private int _loaded = 0;
    /// <summary>
    /// Total reported by the server in the most recent page.
    /// </summary>
    private int _total = 0;

    #endregion

    //----------------------------------------------------------------
    #region Inherited

    protected override void Awake()
    {
        base.Awake();
        _top = this.GetComponentInChildren<MenuWidget_Top>(true);
        if (_top != null)
        {
            _top.onBackClicked += OnBackClicked;
        }

        if (_titleLabel != null) _titleLabel.text = LangManager.L.Get("MenuReflectiveSyntheses_Title");
        if (_emptyLabel != null) _emptyLabel.text = LangManager.L.Get("MenuReflectiveSyntheses_Empty");
        if (_loadMoreButton != null)
        {
            _loadMoreButton.onClick.AddListener(OnLoadMoreClicked);
            TextMeshProUGUI btnLabel =
                _loadMoreButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (btnLabel != null)
            {
                btnLabel.text = LangManager.L.Get("MenuReflectiveSyntheses_LoadMore");
            }
        }
        // Both stay hidden until the first successful page decides whether they apply.
        if (_emptyLabel != null) _emptyLabel.gameObject.SetActive(false);
        if (_loadMoreButton != null) _loadMoreButton.gameObject.SetActive(false);
    }

    protected override void OnDestroy()
    {
        if (_top != null)
        {
            _top.onBackClicked -= OnBackClicked;
        }
        if (_loadMoreButton != null)
        {
            _loadMoreButton.onClick.RemoveListener(OnLoadMoreClicked);
        }
        base.OnDestroy();
    }

    #endregion

    //----------------------------------------------------------------
    #region Data

    protected override void Start()
    {
        base.Start();
        StartCoroutine(LoadPageEnum());
    }

    private IEnumerator LoadPageEnum()
    {
        AppManager.instance.Lock(this, false, 1.5f);
        // After two full pages _loaded is 40, so this asks for limit 20 at offset 40.
        WebServiceApiReflectiveSynthesisListAll ws =
            new WebServiceApiReflectiveSynthesisListAll(
                AppManager.instance.userManager.token, PAGE_SIZE, _loaded);
        yield return ws.Run(0);
        AppManager.instance.Unlock(this);

        // A failed or unreadable page changes nothing, so load more retries the same offset.
        if (ws.hasFailed)
        {
            yield break;
        }

        Dictionary<string, object> data = null;
        try { data = ws.GetResultAsDic(); } catch { data = null; }
        ReflectiveSynthesisList list = data != null ? new ReflectiveSynthesisList(data) : null;
        if (list == null)
        {
            yield break;
        }

        // Refreshed from every page, so the button follows the server's latest count.
        _total = list.total;
        foreach (ReflectiveSynthesis syn in list.items)
        {
            SpawnCard(syn);
        }
        // Advances by the items actually returned rather than PAGE_SIZE, so a short page does not
        // skip an offset.
        _loaded += list.items.Count;

        if (_emptyLabel != null)
        {
            _emptyLabel.gameObject.SetActive(_loaded == 0);
        }
        if (_loadMoreButton != null)
        {
            // With a total of 45, pages of 20, 20 and 5 bring _loaded to 45, and the button hides.
            _loadMoreButton.gameObject.SetActive(_loaded < _total);
        }
    }

    #endregion

    //----------------------------------------------------------------
    #region Events

    private void OnLoadMoreClicked()
    {
        StartCoroutine(LoadPageEnum());
    }

    private void SpawnCard(ReflectiveSynthesis syn)
    {
        // Without a prefab or parent, items still count toward _loaded but no card appears.
        if (_cardPrefab == null || _cardParent == null) return;
        ReflectiveSynthesisCard card = Instantiate(_cardPrefab, _cardParent);
        // The card calls back OnCardTapped with its own synthesis.
        card.SetSynthesis(syn, OnCardTapped);
        _spawnedCards.Add(card);
    }

    private void OnCardTapped(ReflectiveSynthesis syn)
    {
        if (syn == null) return;
        // Re-fetch the full synthesis before opening the editor.
        StartCoroutine(OpenDetailEnum(syn.id));
    }

    private IEnumerator OpenDetailEnum(int synthesisId)
    {
        // A failed request or unreadable response opens nothing.
        AppManager.instance.Lock(this, false, 1.5f);
        WebServiceApiReflectiveSynthesisGet ws =
            new WebServiceApiReflectiveSynthesisGet(
                AppManager.instance.userManager.token, synthesisId);
        yield return ws.Run(0);
        AppManager.instance.Unlock(this);

        if (ws.hasFailed)
        {
            yield break;
        }

        Dictionary<string, object> data = null;
        try { data = ws.GetResultAsDic(); } catch { data = null; }
        ReflectiveSynthesis syn = data != null ? new ReflectiveSynthesis(data) : null;
        if (syn == null)
        {
            yield break;
        }

        // The synthesis is set on the editor before Open, which is given this menu.
        MenuReflectiveSynthesisEditor m =
            AppManager.instance.menuManager.CreateMenu<MenuReflectiveSynthesisEditor>(
                MenuId.MenuReflectiveSynthesisEditor);
        if (m == null) yield break;
        m.SetViewSynthesis(syn);
        m.Open(this);
    }

    private void OnBackClicked()
    {
        Back();
    }

    #endregion
}
