/*
 * Builds the home screen's widget grid and lets the user reorder its widgets by dragging. The
 * widgets come from a categories prefab: one view for each widget type that has a category and is
 * visible in the favorites manager. Each view's size and order are kept in a dictionary keyed by
 * the view type name. That dictionary is read from PlayerPrefs as JSON in Awake and written back
 * when position editing ends. During a drag, OnPositionChanged moves the view, Update scrolls near
 * the screen edges, and UpdateAllWidgetsPositions swaps and renumbers orders before recalculating
 * the layout. The screen also shows the avatar, pseudo, mood and talk state, refreshed through
 * profile and favorites events, and opens the mood popup automatically on the first activation of
 * each local day.
 */
using App.Guides;
using App.Managers;
using App.Popups;
using App.UI;
using App.Views;
using DG.Tweening;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI.BoxSizing;
using ExternalTools.LangManager;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Unity.Samples.ScreenReader;

namespace App.Menus
{
	/// <summary>
	/// Implements ITextLocalizer so a language change re-applies the localized talk label through
	/// OnLanguageChanged.
	/// </summary>
	public class MenuHome : Menu, ITextLocalizer
	{
        /* member variables */
        [Header("MenuHome")]
        [Header(" - Instantiation MenuHomeView")]
        [SerializeField]
        private RectTransform panelCategory = null;
        /// <summary>
        /// A fresh copy is instantiated on every InstantiatePrefabs call, after the previous copy
        /// is destroyed, so _currentCategories holds one entry once widgets have been built.
        /// </summary>
        [SerializeField][Space(5)]
        private MenuHomeCategories _categoriesPrefab = null;
        /// <summary>
        /// Asset table queried for a category and a prefab per view type and size, plus the
        /// emptyView prefab used for background cells.
        /// </summary>
        [SerializeField]
        private MenuHomeViewAssets _views = null;

        [SerializeField][Space(5)]
		private SlideableButton _slideableBtn = null;

        /// <summary>
        /// Placeholder instantiated next to the dragged view while a drag is in progress, so its
        /// slot stays reserved in the layout.
        /// </summary>
        [SerializeField][Space(5)]
        private GameObject _ghostPrefab = null;
        [SerializeField]
        private GameObject _saveWidgetsRoot = null;
        [SerializeField]
        private Button _saveWidgetsBtn = null;
        [SerializeField]
        private Transform _editWidgetsBkgTr = null;
        [SerializeField]
        private ScrollRect _scrollRect = null;

        [SerializeField]
        private Button _parametersButton = null;
        [SerializeField]
        private Button _feedbackButton = null;
        [SerializeField]
        private Button _profileButton = null;
        [SerializeField]
        private RawImage _profileRawImage = null;
        [SerializeField]
        private GameObject _noFavorites = null;
        [SerializeField]
        private Button _chooseWidgetsBtn = null;
        [SerializeField]
        private EmotionListButton _emotionButton = null;
        [SerializeField]
        private Button _talkButton = null;
        [SerializeField]
        private TextMeshProUGUI _TalkLabel = null;
        [SerializeField]
        private Image _talkImage = null;
        [SerializeField]
        private SpriteLabelAssets _talkAssets = null;

        [SerializeField]
        private TextMeshProUGUI _pseudo = null;
        [SerializeField]
        private HomeEnergyGauge _energyGauge = null;

        /// <summary>
        /// Static, so the value survives across MenuHome instances; Activation sets it to false
        /// after the first automatic daily mood popup.
        /// </summary>
        public static bool s_firstOpening = true;

        public bool InstantiateDone { get { return instantiateDone; } }
		private bool instantiateDone = false;
        /// <summary>
        /// Running counter that hands out orders to views with no stored order; InstantiatePrefabs
        /// and UpdateAllWidgetsPositions reset it to 0.
        /// </summary>
        private int _order = 0;

        /// <summary>
        /// Holds every instantiated widget view, but not the empty background cells;
        /// UpdateAllWidgetsPositions keeps it sorted by order.
        /// </summary>
        private List<MenuHomeView> _currentViews = new List<MenuHomeView>();
		private List<MenuHomeCategories> _currentCategories = new List<MenuHomeCategories>();

        private bool _isEditingWidgetPositions = false;
        /// <summary>
        /// _ghostView and _ghostBst are non-null only between the start and the end of a drag.
        /// </summary>
        private GameObject _ghostView = null;
        private BoxSizingTransform _ghostBst = null;

        /// <summary>
        /// PlayerPrefs key holding a JSON array with one dictionary per ViewUserPref.
        /// </summary>
        private const string PP_VIEW_USER_PREFS = "VIEW_USER_PREFS_";

        /// <summary>
        /// Added to both the top strip height and the widgets layout's top padding, or subtracted
        /// from both, so the widgets shift by exactly this amount.
        /// </summary>
        private const int ENERGY_ROW_HEIGHT = 128; // taille physique fixe du bandeau Énergie
        private RectTransform _topPart = null; // bande transparente au-dessus du rectangle des widgets
        private VerticalLayoutGroup _widgetsLayout = null;
        /// <summary>
        /// Starts true, so a ShowEnergyRow(true) call on first activation changes nothing and only
        /// hiding the gauge alters the layout.
        /// </summary>
        private bool _energyRowShown = true;

        private Dictionary<string, ViewUserPref> _viewUserPref = null;

        /// <summary>
        /// Non-null only while a widget is being dragged; its presence turns on edge scrolling in
        /// Update and drives swap checks.
        /// </summary>
        private MenuHomeView _movingView = null;
        /// <summary>
        /// Last pointer position received during a drag, used to turn absolute positions into
        /// per-event deltas.
        /// </summary>
        private Vector2 _startChangingPosition = Vector2.zero;

        /// <summary>
        /// Sprite label name for the talk state; "None" is the fallback and also leaves the label
        /// text empty.
        /// </summary>
        private string _canTalk = "None";
		/* ------------------------------------------------ */

		public void OnLanguageChanged()
        {
            UpdateTalkState();
        }

        protected override void Awake()
        {
            base.Awake();

            // The mood button is registered first and needs no null check, unlike the optional
            // energy gauge below.
            GuideAnchors.Register(this, "Mood", _emotionButton);

            if (_energyGauge != null)
            {
                GuideAnchors.Register(this, "Energy", _energyGauge.visual);
                // The gauge's parent is the strip that ShowEnergyRow resizes; without a gauge,
                // _topPart and _widgetsLayout stay null and ShowEnergyRow returns early.
                _topPart = _energyGauge.transform.parent as RectTransform;
                _widgetsLayout = panelCategory.GetComponent<VerticalLayoutGroup>();
            }

            L.AddTextLocalizerListener(this);
            // Preferences must be loaded before Start instantiates widgets, because
            // InstantiateView indexes _viewUserPref without a null check.
            InitUserPrefs();

            _parametersButton.onClick.AddListener(OnParametersClicked);
            _feedbackButton.onClick.AddListener(OnFeedbackClicked);
            _profileButton.onClick.AddListener(OnProfileClicked);
            _saveWidgetsBtn.onClick.AddListener(OnSaveWidgetsClicked);
            _chooseWidgetsBtn.onClick.AddListener(OnChooseWidgetsClicked);
            _talkButton.onClick.AddListener(OnVoiceClicked);
            _slideableBtn.SetCallback(OnBkgEvent);

            // These subscriptions are undone in OnDestroy behind null-conditional checks, which
            // cover AppManager.instance or its managers being null at teardown.
            AppManager.instance.userManager.onProfileUpdated += OnProfileUpdated;
            AppManager.instance.favoritesManager.onFavoritesChanged += OnFavoritesChanged;
            // Stays hidden until InstantiatePrefabs knows how many widgets were created.
            _noFavorites.SetActive(false);
            _pseudo.text = string.Empty;

        }
        protected override void OnDestroy()
        {
            L.RemoveTextLocalizerListener(this);

            if (AppManager.instance?.userManager != null)
            {
                AppManager.instance.userManager.onProfileUpdated -= OnProfileUpdated;
            }

            if (AppManager.instance?.favoritesManager != null)
            {
                AppManager.instance.favoritesManager.onFavoritesChanged -= OnFavoritesChanged;
            }

            _parametersButton.onClick.RemoveListener(OnParametersClicked);
            _feedbackButton.onClick.RemoveListener(OnFeedbackClicked);
            _profileButton.onClick.RemoveListener(OnProfileClicked);
            _saveWidgetsBtn.onClick.RemoveListener(OnSaveWidgetsClicked);
            _chooseWidgetsBtn.onClick.RemoveListener(OnChooseWidgetsClicked);
            _talkButton.onClick.RemoveListener(OnVoiceClicked);
            // Callback cleared before the reference is dropped, so the button no longer calls back
            // into a destroyed menu.
            if (_slideableBtn != null)
            {
                _slideableBtn.SetCallback(null);
            }
            _slideableBtn = null;

            panelCategory = null;
            _viewUserPref = null;
            _movingView = null;
            _ghostView = null;
            _ghostBst = null;

            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();


            // Le font size du label "Parler" est défini dans le style et écrase le font size
            // d'instance : keepDesignSize + re-apply rétablit le style.
            var talkLabel = _TalkLabel as SkinnedTMProUGUI;
            if (talkLabel != null)
            {
                talkLabel.keepDesignSize = true;
                talkLabel.ApplyTextStyle();
            }


            // Edit mode starts off, so the save controls are hidden and the nav bar is shown.
            _saveWidgetsRoot.SetActive(false);
            AppManager.instance.menuManager.ShowNavBar(true);
            // Widgets are built first; OnProfileUpdated then fills in the avatar, mood button,
            // pseudo and talk state.
            InstantiatePrefabs();
            OnProfileUpdated();
        }

        protected override void Activation()
        {
            base.Activation();

            if (_energyGauge != null)
            {
                _energyGauge.Refresh();
                // Reads the gauge's active state after Refresh has run, and hides or shows the
                // energy row to match it.
                ShowEnergyRow(_energyGauge.gameObject.activeSelf);
            }

            // Popup émotion pas encore ouvert aujourd'hui : on l'ouvre
            var currentDate = DateTime.Now.ToString("yyyy-MM-dd");
            if (PlayerPrefs.GetString("last_emotion_auto_open_date", string.Empty) != currentDate)
            {
                OnEmotionClickedAuto();
                // Refreshes the avatar, mood button and talk state right after the popup opens.
                OnProfileUpdated();
                PlayerPrefs.SetString("last_emotion_auto_open_date", currentDate);
                PlayerPrefsExt.SetDirty();
                s_firstOpening = false;
            }
        }

        /// <summary>
        /// Edge scrolling during a drag: the nearer the dragged view is to the top or bottom of the
        /// viewport, the faster the list scrolls in that direction.
        /// </summary>
        private void Update()
        {
            if(_movingView != null)
            {
                // Maps viewport height 0..1 to -1..1, so the center gives 0, the top edge 1 and
                // the bottom edge -1.
                var factor = (_bkgCamera.WorldToViewportPoint(_movingView.visual.position).y - 0.5f) * 2f;
                factor = Mathf.Clamp(factor, -1, 1); 
                // Cubing keeps the sign and flattens the middle: a factor of 0.5 gives 0.125 × 5 =
                // 0.625 normalized units per second, while the edge gives 5.
                var moveAmount = factor * factor * factor * Time.deltaTime * 5f;

                // The view's world position is saved and restored around the scroll, so it stays
                // under the finger while the content moves beneath it.
                var prevPos = _movingView.rectTransform.position;
                var pos = _scrollRect.normalizedPosition;
                pos.y = Mathf.Clamp01(pos.y + moveAmount);
                _scrollRect.normalizedPosition = pos;
                _movingView.rectTransform.position = prevPos;
                UpdateAllWidgetsPositions();
            }
        }
        
        /// <summary>
        /// Affiche ou masque le bandeau "Énergie" : ajuste la hauteur de la bande du haut
        /// et le padding de la layout des widgets, sans toucher aux widgets.
        /// </summary>
        private void ShowEnergyRow(bool show)
        {
            // Returns when there is no gauge or the state is unchanged, so the height delta is
            // never applied twice in the same direction.
            if (_topPart == null || _widgetsLayout == null || show == _energyRowShown)
            {
                return;
            }
            _energyRowShown = show;

            // Hiding gives -128, which shrinks the top strip by 128 and lowers the layout's top
            // padding by 128; showing again restores both.
            int delta = show ? ENERGY_ROW_HEIGHT : -ENERGY_ROW_HEIGHT;

            _topPart.sizeDelta += new Vector2(0, delta);

            RectOffset pad = _widgetsLayout.padding;
            // A new RectOffset is assigned rather than mutating the existing one, so the padding
            // setter runs.
            _widgetsLayout.padding = new RectOffset(pad.left, pad.right, pad.top + delta, pad.bottom);

            // Rebuilds the layout of the widgets panel so the changed padding takes effect.
            LayoutRebuilder.MarkLayoutForRebuild(panelCategory);
        }

        private void OnProfileUpdated()
        {
            UserAvatar avatar = AppManager.instance.userManager.avatar;
            if (avatar != null)
            {
                // The avatar's UpdatedAt is passed to the sprite manager together with the URL.
                LoadTextureFromUrl(avatar.AvatarUrl, avatar.UpdatedAt);
            }
            UpdateEmotionOnProfile();
            UpdateTalkState();
        }

        private void OnFavoritesChanged()
        {
            // Any favorites change rebuilds the whole grid, so visibility changes add or remove
            // widgets.
            InstantiatePrefabs();
        }

        private void InitUserPrefs()
        {
            // Always a new dictionary, so it is non-null after Awake even when nothing is stored.
            _viewUserPref = new Dictionary<string, ViewUserPref>();
            string str = PlayerPrefs.GetString(PP_VIEW_USER_PREFS);
            if (!string.IsNullOrEmpty(str))
            {
                // Anything that is not a JSON array yields null here, and the preferences then
                // stay empty.
                var array = JSON.Deserialize(str) as List<object>;
                if(array != null)
                {
                    foreach (object obj in array)
                    {
                        var viewUserPref = new ViewUserPref(obj as Dictionary<string, object>);
                        // Dictionary.Add throws on a repeated id, so the stored array must hold
                        // each id once; SaveUserPrefs writes one entry per dictionary key.
                        _viewUserPref.Add(viewUserPref.id, viewUserPref);
                    }
                }
            }
        }

        private void SaveUserPrefs()
        {
            // An empty dictionary writes nothing, so the previously stored value stays in place.
            if (this._viewUserPref != null && this._viewUserPref.Count > 0)
            {
                List<object> list = new List<object>();
                foreach (KeyValuePair<string, ViewUserPref> keyValuePair in this._viewUserPref)
                {
                    list.Add(keyValuePair.Value.GetDataAsDic());
                }
                string value = JSON.Serialize(list, false);
                PlayerPrefs.SetString(PP_VIEW_USER_PREFS, value);
            }
        }

        private async void LoadTextureFromUrl(string url, DateTime updatedAt)
        {
            // Skips the load when there is no target image or the avatar URL is empty; otherwise
            // the texture is assigned once the await completes.
            if (_profileRawImage != null && !string.IsNullOrEmpty(url))
            {
                _profileRawImage.texture = await AppManager.instance.spriteManager.LoadTexture("https://api.service.example" + url, updatedAt);
            }
        }

        private void InstantiatePrefabs()
        {
            // Reset so views without a stored order are numbered 0, 1, 2… in enum order.
            _order = 0;
            if (_categoriesPrefab != null)
            {
                // Views live under the destroyed category's content, so they go with it, and
                // _currentViews is cleared to match.
                ClearInstantiatedPrefabs();
                _currentViews.Clear();

                var mhc = GameObject.Instantiate(_categoriesPrefab);
                var cat = mhc.GetComponent<RectTransform>();
                cat.SetParent(panelCategory);
                cat.SetAsLastSibling();
                cat.localScale = Vector3.one;
                // The z position is reset to 0 after SetParent, so the category keeps no depth
                // offset.
                cat.anchoredPosition3D = new Vector3(cat.anchoredPosition3D.x, cat.anchoredPosition3D.y, 0);
                _currentCategories.Add(mhc);
                // The background grid stays hidden until edit mode turns it on in
                // ToggleEditingWidgetPositions.
                mhc.boxSizingBkg.gameObject.SetActive(false);

                RectTransform bkgRt = mhc.boxSizingBkg.GetRT();
                // A fixed count of 30 empty cells is created, whatever the number of widgets.
                for(int i = 0; i < 30; i++)
                {
                    InstantiateBkgView(_views.emptyView, bkgRt);
                }
                    
                foreach (MenuHomeViewAssets.EViewType viewType in Enum.GetValues(typeof(MenuHomeViewAssets.EViewType)))
                {
                    // Only types that have a category other than None and are visible in favorites
                    // get a view; each starts at size 2x1 unless a stored size overrides it.
                    if (_views.GetCategory(viewType) != MenuHomeViewAssets.EViewCategory.None && AppManager.instance.favoritesManager.GetVisibility(viewType))
                    {
                        InstantiateView(mhc.content, viewType, MenuHomeViewAssets.EViewSize.Size_2x1);
                    }
                }
                // Set before InitCategories; UpdateMenuHomeViews does nothing until this flag is
                // true.
                instantiateDone = true;

                foreach(var c in _currentCategories)
                {
                    c.InitCategories();
                }

                // The screen reader hierarchy is refreshed after the rebuild so it sees the new
                // widgets.
                AccessibilityManager.RefreshHierarchy();

                _noFavorites.SetActive(_currentViews.Count == 0);
            }
        }

        /// <summary>
        /// Looks up the stored size and order for this type by its enum name, then picks the prefab
        /// for that size.
        /// </summary>
        private MenuHomeView InstantiateView(RectTransform rt, MenuHomeViewAssets.EViewType viewType, MenuHomeViewAssets.EViewSize defaultSize)
        {
            string id = viewType.ToString();
            MenuHomeViewAssets.EViewSize size = defaultSize;
            // -1 means no stored order, in which case the next value of _order is used.
            int order = -1;
            if(this._viewUserPref.ContainsKey(id))
            {
                size = this._viewUserPref[id].size;
                order = this._viewUserPref[id].order;
            }
            MenuHomeView viewPrefab = this._views.GetView(viewType, size);
            // Falls back to the default-size prefab when the asset table has no prefab for the
            // stored size.
            if(viewPrefab == null)//si il n'y a pas de vue pour cette taille
            {
                viewPrefab = this._views.GetView(viewType, defaultSize);
            }

            return this.InstantiateView(id, viewPrefab, rt, viewType, size, order);
        }

        private MenuHomeView InstantiateView(string id, MenuHomeView viewPrefab, RectTransform rt, MenuHomeViewAssets.EViewType viewType, MenuHomeViewAssets.EViewSize size, int order = -1)
        {
            var mhv = GameObject.Instantiate(viewPrefab);
            mhv.SetOnPositionChangedCallback(OnPositionChanged);
            mhv.SetOnMoveAskedCallback(OnMoveAsked);
            mhv.SetID(id);
            mhv.SetSize(size);
            mhv.SetViewType(viewType);
            // Example: three views with no stored order get 0, 1 and 2; a stored order of 5 is
            // used as is and does not advance _order.
            mhv.SetOrder(order < 0 ? _order++ : order);
            mhv.HideFavorite();
            // The preference entry is created or updated at once, so the next SaveUserPrefs
            // includes this view.
            this.UpdateUserPrefOnView(mhv);

            _currentViews.Add(mhv);
            var recTr = mhv.GetComponent<RectTransform>();
            recTr.SetParent(rt);
            recTr.SetAsLastSibling();
            // Reset after SetParent so the view starts at its parent's origin at unit scale.
            recTr.localPosition = Vector3.zero;
            recTr.localScale = Vector3.one;

            return mhv;
        }

        /// <summary>
        /// Background cells are not added to _currentViews, so they are never ordered or saved, and
        /// they are destroyed with their category.
        /// </summary>
        private void InstantiateBkgView(MenuHomeView viewPrefab, RectTransform rt)
        {
            var recTr = GameObject.Instantiate(viewPrefab).GetComponent<RectTransform>();
            recTr.SetParent(rt);
            recTr.SetAsLastSibling();
            recTr.localPosition = Vector3.zero;
            recTr.localScale = Vector3.one;
        }

        private void ClearInstantiatedPrefabs()
        {
            for(int i = 0; i < _currentCategories.Count; ++i)
            {
                // Destroy is deferred to the end of the frame, so the old category still exists
                // for the rest of this frame.
                GameObject.Destroy(_currentCategories[i].gameObject);
            }
            _currentCategories.Clear();
        }

        /// <summary>
        /// Handles the three drag phases reported for one widget: start, move and end.
        /// </summary>
        private void OnPositionChanged(MenuHomeView view, SlideableButton.EventType evt, Vector2 pos)
        {
            Vector2 posDelta = Vector2.zero;
            switch (evt)
            {
                case SlideableButton.EventType.INIT_SCROLL_X:
                case SlideableButton.EventType.INIT_SCROLL_Y:

                    // Bringing the view to the last sibling draws it above the other widgets while
                    // it is dragged.
                    _startChangingPosition = pos;
                    _movingView = view;
                    view.transform.SetAsLastSibling();

                    // The view is locked and its moveTarget set to the ghost, and the ghost copies
                    // the view's pivot, anchors, position and size.
                    view.BoxSizingTransform.LockPosition = true;
                    _ghostView = GameObject.Instantiate(_ghostPrefab, view.transform.parent);
                    var ghostRt = _ghostView.GetRT();
                    ghostRt.localPosition = Vector3.zero;
                    ghostRt.pivot = view.rectTransform.pivot;
                    ghostRt.anchorMin = view.rectTransform.anchorMin;
                    ghostRt.anchorMax = view.rectTransform.anchorMax;
                    ghostRt.anchoredPosition = view.rectTransform.anchoredPosition;
                    ghostRt.sizeDelta = view.rectTransform.sizeDelta;
                    // First sibling, so the ghost draws behind the other widgets.
                    ghostRt.SetAsFirstSibling();
                    view.BoxSizingTransform.moveTarget = ghostRt;
                    // The ghost gets its own BoxSizingTransform that mirrors the view's horizontal
                    // fit, height and order.
                    _ghostBst = _ghostView.AddComponent<BoxSizingTransform>();
                    _ghostBst.horizontalFit = view.BoxSizingTransform.horizontalFit;
                    _ghostBst.Height = view.BoxSizingTransform.Height;
                    _ghostBst.Order = view.BoxSizingTransform.Order;
                    break;

                case SlideableButton.EventType.SCROLL_X:
                case SlideableButton.EventType.SCROLL_Y:
                    // Delta since the previous event, after which the baseline moves on; events at
                    // y 100, 110 and 125 give deltas of 10 and then 15.
                    posDelta = pos - _startChangingPosition;
                    _startChangingPosition = pos;
                    break;

                case SlideableButton.EventType.END_SCROLL_X:
                case SlideableButton.EventType.END_SCROLL_Y:
                    view.BoxSizingTransform.LockPosition = false;
                    view.BoxSizingTransform.moveTarget = null;
                    // The local position is captured before the forced relayout and handed to
                    // SetLastLocalPos afterwards.
                    var prevLocPos = view.transform.localPosition;
                    // Cleared before the forced update: force true short-circuits CheckOverView,
                    // which must not run while _movingView is null.
                    _movingView = null;
                    if (_ghostView != null)
                    {
                        // DestroyImmediate removes the ghost before the relayout that follows in
                        // this same call.
                        GameObject.DestroyImmediate(_ghostView); 
                    }
                    _ghostView = null;
                    _ghostBst = null;
                    UpdateAllWidgetsPositions(true);
                    view.SetLastLocalPos(prevLocPos);
                    
                    break;
            }

            // Skipped once a drag ends; on drag start the delta is zero, but the swap check still
            // runs.
            if (_movingView != null)
            {
                var canvasSize = gameObject.GetRT().GetCanvas().GetRT().rect.size;
                // Screen pixels are converted to canvas units; on a canvas 1080 wide over a
                // 2160-pixel screen, a 20-pixel drag moves the view 10 units.
                var x = posDelta.x / Screen.width * canvasSize.x;
                var y = posDelta.y / Screen.height * canvasSize.y;
                view.rectTransform.anchoredPosition += new Vector2(x, y);
                UpdateAllWidgetsPositions();
            }
        }

        /// <summary>
        /// Applies at most one swap, then renumbers every view densely and recalculates the layout
        /// only when something changed. Without force, _movingView must be non-null.
        /// </summary>
        private void UpdateAllWidgetsPositions(bool force = false)
        {
            var hasChanged = force || CheckOverView(_movingView);
            // List.Sort is unstable, so views with equal orders can end up in either sequence
            // before they are renumbered.
            _currentViews.Sort(delegate (MenuHomeView a, MenuHomeView b)
            {
                return a.order.CompareTo(b.order);
            });
            _order = 0;
            foreach (var v in _currentViews)
            {
                // Example: orders 0, 3, 3, 7 become 0, 1, 2, 3, which marks the layout as changed.
                var newOrder = _order++; 
                if (newOrder != v.order)
                {
                    hasChanged = true;
                }
                v.SetOrder(newOrder);
                // Preferences are updated in memory on every pass, but they reach PlayerPrefs only
                // through SaveUserPrefs.
                UpdateUserPrefOnView(v);
            }

            if(hasChanged)
            {
                if(_ghostBst != null)
                {
                    // Keeps the ghost's order in step with the dragged view.
                    _ghostBst.Order = _movingView.BoxSizingTransform.Order;
                }
                // Only the first category is recalculated and resized.
                _currentCategories[0].boxSizing.Recalculate();
                _currentCategories[0].UpdateLayoutHeight();
            }
        }

        /// <summary>
        /// Compares the dragged view with every other view and swaps orders with the first one
        /// whose rectangle contains the other's center under the rules below.
        /// </summary>
        private bool CheckOverView(MenuHomeView a)
        {
            bool overlaps = false;
            var aRect = a.GetWorldRect();
            foreach (MenuHomeView b in this._currentViews)
            {
                if(a != b)
                {
                    var bRect = b.GetWorldRect();
                    // Counts as an overlap only when one rectangle contains the other's center, so
                    // a slight edge contact never swaps.
                    if (aRect.Contains(bRect.center) || bRect.Contains(aRect.center))
                    {
                        // Both orders are captured before the swap because SetOrder overwrites
                        // them.
                        var o = a.order;
                        var oTo = b.order;

                        //horizontalement align
                        if (a.BoxSizingTransform.Width == b.BoxSizingTransform.Width && a.BoxSizingTransform.Width < 12 && aRect.yMin < bRect.yMax && aRect.yMax > bRect.yMin)
                        {
                            // Same width below 12 with overlapping heights: the two views swap
                            // regardless of their current orders.
                            overlaps = true;
                        }
                        else if (a.BoxSizingTransform.Width < 12 && b.BoxSizingTransform.Width == 12)
                        {
                            // A narrower view over a width-12 view swaps when it sits above it yet
                            // comes later, or below it yet comes earlier.
                            if (aRect.center.y > bRect.center.y && a.order > b.order)
                            {
                                overlaps = true;
                            }
                            else if(aRect.center.y < bRect.center.y && a.order < b.order)
                            {
                                overlaps = true;
                            }
                        }
                        else if (aRect.yMax > bRect.center.y && a.order > b.order)
                        {
                            overlaps = true;
                        }
                        else if (aRect.yMin < bRect.center.y && a.order < b.order)
                        {
                            overlaps = true;
                        }

                        if (overlaps)
                        {
                            a.SetOrder(oTo);
                            b.SetOrder(o);
                            if(_ghostBst != null)
                            {
                                _ghostBst.Order = a.order;
                            }
                            // Returns after the first swap, so a call performs at most one swap.
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the view's current size and order into its preference entry, creating the entry
        /// on first sight.
        /// </summary>
        private void UpdateUserPrefOnView(MenuHomeView view)
        {
            string id = view.GetID();
            if (this._viewUserPref.ContainsKey(id))
            {
                this._viewUserPref[id].size = view.currentSize;
                this._viewUserPref[id].order = view.order;
            }
            else
            {
                this._viewUserPref.Add(id, new ViewUserPref(id, view.currentSize, view.order));
            }
        }

        /// <summary>
        /// Toggles edit mode from a widget's own move request and, when entering edit mode,
        /// simulates a pointer-down on that widget.
        /// </summary>
        private void OnMoveAsked(MenuHomeView askedView)
        {
            ToggleEditingWidgetPositions();
            if (_isEditingWidgetPositions && askedView != null)
            {
                PointerEventData pointerData = new PointerEventData(EventSystem.current);
                ExecuteEvents.Execute(askedView.gameObject, pointerData, ExecuteEvents.pointerDownHandler);
            }
        }

        private void OnBkgEvent(SlideableButton sb, SlideableButton.EventType evt, PointerEventData pointerEvent, float value)
        {
            if (evt == SlideableButton.EventType.LONG_CLICK)
            {
                // A long press on the background toggles edit mode, and leaving it saves the
                // layout.
                ToggleEditingWidgetPositions();
                if (!_isEditingWidgetPositions)
                {
                    SaveUserPrefs();
                }
            }
        }

        /// <summary>
        /// Does nothing until InstantiatePrefabs has run at least once.
        /// </summary>
        public virtual void UpdateMenuHomeViews()
        {
            if (InstantiateDone)
            {
                foreach (MenuHomeView v in _currentViews)
                {
                    v.OnDisplayed();
                }
            }
        }

        private void OnEmotionSaved(PopupEmotion popup)
        {
            // The listener is removed before the refresh, so each popup opening's handler fires at
            // most once.
            popup.onValidPopup.RemoveListener(OnEmotionSaved);
            UpdateEmotionOnProfile();
        }

        private void UpdateEmotionOnProfile()
        {
            var profile = AppManager.instance.userManager.profile;
            if (profile != null)
            {
                // The mood button is initialized with the profile's emotions and the manual popup
                // callback; a null profile leaves it unchanged.
                _emotionButton.Init(profile.EmotionAsArray, OnEmotionClicked);
            }
        }

        private void OnTalkSaved(PopupTalk popup)
        {
            popup.onValidPopup.RemoveListener(OnTalkSaved);
            UpdateTalkState();
        }

        /// <summary>
        /// A null profile keeps the previous _canTalk value, and an empty one falls back to "None".
        /// </summary>
        private void UpdateTalkState()
        {
            var profile = AppManager.instance.userManager.profile;
            if (profile != null)
            {
                _canTalk = profile.CanTalk;
                _pseudo.text = profile.Pseudo;
            }

            if(string.IsNullOrEmpty(_canTalk))
            {
                _canTalk = "None";
            }

            var sl = _talkAssets.GetSpriteLabelFromName(_canTalk);
            if (sl != null)
            {
                _talkImage.sprite = sl.sprite;
                _talkImage.color = sl.color;
                // With "None", the sprite and color are still applied but the label is left empty;
                // otherwise the sprite label's key goes through L.Get.
                _TalkLabel.text = _canTalk == "None" ? string.Empty : L.Get(sl.label);
            }
        }

        private void OnSaveWidgetsClicked()
        {
            // Toggles edit mode and saves the layout in one step.
            ToggleEditingWidgetPositions();
            SaveUserPrefs();
        }

        private void OnChooseWidgetsClicked()
        {
            // Switches the nav bar to its Widgets element.
            AppManager.instance.menuManager.SelectNavBarElem(NavBar.NavBarElemType.Widgets, false);
        }

        private void OnEmotionClicked()
        {
            // The manual popup asks the state question and keeps the current selection, unlike the
            // automatic daily version.
            var popup = AppManager.instance.popupManager.OpenPopup<PopupEmotion>(Popups.PopupManager.PopupId.Emotion, true);
            popup.ShowQuestion(L.Get("PopupEmotion_State"));
            popup.onValidPopup.AddListener(OnEmotionSaved);
        }
        
        private void OnEmotionClickedAuto()
        {
            var popup = AppManager.instance.popupManager.OpenPopup<PopupEmotion>(Popups.PopupManager.PopupId.Emotion, true);
            // The question contains a placeholder that is replaced with the user's pseudo, or
            // with an empty string while the profile is not loaded yet.
            popup.ShowQuestion( L.Get("PopupEmotion_Question").Replace("%PSEUDO%", AppManager.instance.userManager.profile?.Pseudo ?? string.Empty) );
            // The automatic version clears any previous selection.
            popup.ClearSelection();

            popup.onValidPopup.AddListener(OnEmotionSaved);
        }

        private void OnVoiceClicked()
        {
            var popup = AppManager.instance.popupManager.OpenPopup<PopupTalk>(Popups.PopupManager.PopupId.Talk, true);
            popup.onValidPopup.AddListener(OnTalkSaved);
        }

        private void OnParametersClicked()
        {
            AppManager.instance.popupManager.OpenPopup(Popups.PopupManager.PopupId.Parameters, true);
        }

        private void OnFeedbackClicked()
        {
            // Opens the feedback form in the external browser.
            Application.OpenURL("https://docs.google.com/forms/d/e/FEEDBACK_FORM_ID/viewform");
        }

        private void OnProfileClicked()
        {
            AppManager.instance.popupManager.OpenPopup(Popups.PopupManager.PopupId.Profile, true);
        }

        /// <summary>
        /// Switches edit mode on or off, updates every widget and the edit controls, and tweens the
        /// layout offset.
        /// </summary>
        private void ToggleEditingWidgetPositions()
        {
            _isEditingWidgetPositions = !_isEditingWidgetPositions;
            //change les button pour sauvegarder
            foreach (MenuHomeView v in _currentViews)
            {
                v.SetInPositionEdition(_isEditingWidgetPositions);
            }
            _saveWidgetsRoot.SetActive(_isEditingWidgetPositions);
            // The nav bar is hidden while editing and shown again when editing ends.
            AppManager.instance.menuManager.ShowNavBar(!_isEditingWidgetPositions);
            _editWidgetsBkgTr.gameObject.SetActive(_isEditingWidgetPositions);
            // Guarded in case no category has been built yet.
            if(_currentCategories.Count > 0)
            {
                _currentCategories[0].boxSizingBkg.gameObject.SetActive(_isEditingWidgetPositions);
            }

            var duration = MotionSettings.Duration(0.25f);
            if (_isEditingWidgetPositions)
            {
                // Tweens the box sizing offset to (12, -12) on entering edit mode and back to zero
                // on leaving, with an OutBack overshoot.
                DOTween.To(GetWidgetsOffset, SetWidgetsOffset, new Vector2(12, -12), duration).SetEase(Ease.OutBack);
            }
            else
            {
                DOTween.To(GetWidgetsOffset, SetWidgetsOffset, Vector2.zero, duration).SetEase(Ease.OutBack);
            }
        }

        /// <summary>
        /// Getter and setter used by the DOTween tween; both read or write the first category's box
        /// sizing offset.
        /// </summary>
        private Vector2 GetWidgetsOffset()
        {
            return _currentCategories[0].boxSizing.Offset;
        }

        private void SetWidgetsOffset(Vector2 offset)
        {
            _currentCategories[0].boxSizing.Offset = offset;
        }

        /// <summary>
        /// Persisted size and order of one widget, keyed by the widget type's enum name.
        /// </summary>
        public class ViewUserPref
        {
            public ViewUserPref(string pId, MenuHomeViewAssets.EViewSize pSize, int pOrder)
            {
                id = pId;
                size = pSize;
                order = pOrder;
            }

            public ViewUserPref(Dictionary<string, object> dic)
            {
                id = DicTools.GetValueString(dic, "id");
                // A missing or unreadable size defaults to 2x1, and a missing order to -1, which
                // lets InstantiateView assign the next order.
                size = DicTools.GetValueStringAsEnum<MenuHomeViewAssets.EViewSize>(dic, "size", MenuHomeViewAssets.EViewSize.Size_2x1);
                order = DicTools.GetValueInt32(dic, "order", -1);
            }

            public Dictionary<string, object> GetDataAsDic()
            {
                var dic = new Dictionary<string, object>();
                dic.Add("id", id);
                // Size is stored as its enum name so it can be read back with
                // GetValueStringAsEnum.
                dic.Add("size", size.ToString());
                dic.Add("order", order);
                return dic;
            }

            public string id;
            public MenuHomeViewAssets.EViewSize size;
            public int order;
        }
    }
}
