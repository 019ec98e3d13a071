/*
 * Base for paged menus. Inspector pages are numbered 1 to N and report next or previous taps
 * through onNavigationAction, while the SimpleScrollSnap reports swipes through OnPanelSelected.
 * Both routes end in ActivatePage, which stores the zero-based current page and sets the
 * visibility of the scroll's previous and next buttons. Subclasses may override both the
 * navigation rule and ActivatePage.
 */
using DanielLochner.Assets.SimpleScrollSnap;
using System.Collections.Generic;
using UnityEngine;

namespace App.Menus
{
    public abstract class MenuWithPages : Menu
    {
        [Header("MenuWithPages")]
        [SerializeField] private List<MenuPage> _pages;
        [SerializeField] private SimpleScrollSnap _scroll;

        private int _currentPage;
        private int _pageCount;

        public int currentPage => _currentPage;
        public int pageCount => _pageCount;


        //================================================================================
        // MONOBEHAVIOR
        //================================================================================
        protected override void Awake()
        {
            base.Awake();
            if (_pages != null)
            {
                // With no page list, _pageCount stays 0, so ActivatePage(0) below hides both
                // buttons.
                _pageCount = _pages.Count;
                for (int p = 0; p < _pageCount; p++)
                {
                    // Pages receive a 1-based number and the total, matching the 1-based numPage
                    // that OnNavigationPage expects.
                    _pages[p].InitPage(p + 1, _pageCount);
                    _pages[p].onNavigationAction += OnNavigationPage;
                }
                _scroll.OnPanelSelected.AddListener(OnPanelSelected);
            }
            ActivatePage(0);
        }

        protected override void OnDestroy()
        {
            _scroll.OnPanelSelected.RemoveListener(OnPanelSelected);
            // Bounded by _pageCount, which is 0 when no page list was set.
            for (int p = 0; p < _pageCount; p++)
            {
                if (_pages != null && _pages[p] != null)
                    _pages[p].onNavigationAction -= OnNavigationPage;
            }
            _pageCount = 0;
            base.OnDestroy();
        }


        //================================================================================
        // PAGES
        //================================================================================
        protected virtual void OnNavigationPage(int numPage, bool next)
        {
            // numPage is 1-based: moving back from page 2 passes index 0 to ActivatePage.
            if (numPage > 1 && next == false)
                ActivatePage(numPage - 2);
            else if (numPage < _pageCount)
                ActivatePage(numPage);
        }

        /// <summary>
        /// The selected panel's index: the scroll centres it only after this event.
        /// </summary>
        private void OnPanelSelected(int numPage) => ActivatePage(numPage);

        /// <summary>
        /// Takes a zero-based index. With 3 pages, index 2 shows previous (2 &gt; 0) and hides next
        /// (2 &lt; 2 is false).
        /// </summary>
        protected virtual void ActivatePage(int numPage)
        {
            _currentPage = numPage;
            _scroll.PreviousButton.gameObject.SetActive(numPage > 0);
            _scroll.NextButton.gameObject.SetActive(numPage < _pageCount - 1);
        }
    }
}
