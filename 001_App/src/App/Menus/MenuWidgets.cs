/*
 * Builds a catalogue of home-screen widgets once, in Awake. It first creates one category
 * container per non-None category, then one 2x1 view per view type that the asset table maps to a
 * category, placing each view in its category's content and showing the favourite state stored in
 * the favourites manager. When a view raises onFavoriteChanged, the new visibility goes back to
 * the favourites manager. After building, only the first category in enum order is extended, and
 * its first view is registered as the "FirstWidget" guide anchor. OnDestroy detaches every view's
 * handler before dropping the dictionaries.
 */
namespace App.Menus
{
    using App.Guides;
    using App.Managers;
    using App.Popups;
    using App.UI;
    using App.Views;
    using ExternalTools.Common.Tools;
    using System;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class MenuWidgets : Menu
    {
        /// <summary>
        /// Lets the inspector hold one category prefab per category value; InitViews reads it with
        /// the category as the index.
        /// </summary>
        [Serializable]
        public class CategoriesVisualPrefab : EnumArray<MenuHomeViewAssets.EViewCategory, MenuHomeCategories> { }

        [Header("MenuWidgets")]
        [SerializeField] private Transform _root;
        [SerializeField] private CategoriesVisualPrefab _categoryPrefabs;
        [SerializeField] private MenuHomeViewAssets _views;

        /// <summary>
        /// Holds every category except None, filled once in InitViews; the lookups when placing
        /// views and extending categories rely on that.
        /// </summary>
        private Dictionary<MenuHomeViewAssets.EViewCategory, MenuHomeCategories> _categories;
        /// <summary>
        /// Views of each category in creation order, which follows EViewType order; the first entry
        /// of the first category becomes the guide anchor, and OnDestroy walks all of them to
        /// unsubscribe.
        /// </summary>
        private Dictionary<MenuHomeViewAssets.EViewCategory, List<MenuHomeView>> _dicViews;


        //================================================================================
        // VIEWS
        //================================================================================
        private void InitViews()
        {
            _categories = new Dictionary<MenuHomeViewAssets.EViewCategory, MenuHomeCategories>();
            _dicViews = new Dictionary<MenuHomeViewAssets.EViewCategory, List<MenuHomeView>>();
            // Enum.GetValues yields values in ascending order, which fixes both the order of the
            // containers and which category counts as first.
            foreach (MenuHomeViewAssets.EViewCategory viewCategory in Enum.GetValues(typeof(MenuHomeViewAssets.EViewCategory)))
            {
                if (viewCategory != MenuHomeViewAssets.EViewCategory.None)
                {
                    var viewCat = GameObject.Instantiate(_categoryPrefabs[viewCategory], _root);
                    _categories.Add(viewCategory, viewCat);
                    _dicViews.Add(viewCategory, new List<MenuHomeView>());
                }
            }
            foreach (MenuHomeViewAssets.EViewType viewType in Enum.GetValues(typeof(MenuHomeViewAssets.EViewType)))
            {
                // A type mapped to None gets no view at all; any other category was added in the
                // first loop, so the dictionary lookup below cannot miss.
                MenuHomeViewAssets.EViewCategory viewCategory = _views.GetCategory(viewType);
                if (viewCategory != MenuHomeViewAssets.EViewCategory.None)
                {
                    // Every view is built at Size_2x1, whatever sizes the asset table offers.
                    MenuHomeView view = InstantiateView(_categories[viewCategory].content, viewType, MenuHomeViewAssets.EViewSize.Size_2x1);
                    view.onFavoriteChanged += OnFavoriteChanged;
                    _dicViews[viewCategory].Add(view);
                }
            }
            // Counts the non-None categories seen so far; only the first has offset 0. With None,
            // A, B in enum order, A is extended and B is collapsed.
            int offset = 0;
            foreach (MenuHomeViewAssets.EViewCategory viewCategory in Enum.GetValues(typeof(MenuHomeViewAssets.EViewCategory)))
            {
                if (viewCategory != MenuHomeViewAssets.EViewCategory.None)
                {
                    _categories[viewCategory].SetExtended(offset == 0);
                    // The first widget of the first category serves as the
                    // guide anchor.
                    if (offset == 0 && _dicViews[viewCategory].Count > 0)
                        GuideAnchors.Register(this, "FirstWidget", _dicViews[viewCategory][0]);
                    offset++;
                }
            }
        }

        private void OnFavoriteChanged(MenuHomeView view, bool visible)
            => AppManager.instance.favoritesManager.SetVisibility(view.viewType, visible, true);

        private MenuHomeView InstantiateView(Transform rt, MenuHomeViewAssets.EViewType viewType, MenuHomeViewAssets.EViewSize defaultSize)
        {
            // The view's id is the enum member's name.
            string id = viewType.ToString();
            MenuHomeViewAssets.EViewSize viewSize = defaultSize;
            MenuHomeView viewPrefab = _views.GetView(viewType, viewSize);
            if (viewPrefab == null)
                viewPrefab = _views.GetView(viewType, defaultSize);
            return InstantiateView(id, viewPrefab, rt, viewType, viewSize);
        }

        private MenuHomeView InstantiateView(string id, MenuHomeView viewPrefab, Transform rt, MenuHomeViewAssets.EViewType viewType, MenuHomeViewAssets.EViewSize size)
        {
            // Spawned without a parent and attached through its RectTransform below.
            MenuHomeView view = GameObject.Instantiate(viewPrefab);
            view.SetID(id);
            view.SetSize(size);
            view.SetViewType(viewType);
            view.SetFavorite(AppManager.instance.favoritesManager.GetVisibility(viewType));

            RectTransform rectTransform = view.GetComponent<RectTransform>();
            // SetParent keeps world position by default, so localPosition and localScale are reset
            // afterwards to put the view at the container's origin at unit scale.
            rectTransform.SetParent(rt);
            // Appended last, so views keep their creation order inside a container.
            rectTransform.SetAsLastSibling();
            rectTransform.localPosition = Vector3.zero;
            rectTransform.localScale = Vector3.one;
            return view;
        }


        //================================================================================
        // MONOBEHAVIOR
        //================================================================================
        protected override void Awake()
        {
            base.Awake();
            // Runs after base.Awake, so the widgets exist before any Start runs.
            InitViews();
        }

        protected override void OnDestroy()
        {
            // Detaches the handler from every view built in InitViews, so a later
            // onFavoriteChanged from a view no longer reaches this menu.
            foreach (var viewsInCategory in _dicViews)
            {
                foreach (var view in viewsInCategory.Value)
                    view.onFavoriteChanged -= OnFavoriteChanged;
            }
            _categories = null;
            _dicViews = null;
            _root = null;
            base.OnDestroy();
        }
    }
}
