/*
 * Keeps a stack of open menus and moves the UI between them. Menus are instantiated from a prefab
 * table indexed by MenuId, parented under MenuList and tracked in createdMenus. Each menu reports
 * Open and Close back through onMenuEvent, and OnMenuEvent routes these to ManageOpen or
 * ManageClose. Non-root menus slide in on top of currentMenus, while a root menu cross-fades in
 * and makes every other menu close and be destroyed; closing pops the stack and reactivates the
 * menu below. Menus pass through deletedMenus before DestroyMenu removes them from every list.
 * _isInTransition is set while a transition animates, and WaitForTransition and the
 * back-navigation coroutines poll it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using DG.Tweening;
using ExternalTools.Common.Tools;
using UnityEngine;

namespace App.Menus
{
    public class MenuManager : MonoBehaviour
    {
        // Member data
        public const float TRANSITION_DURATION = 0.2f;

        /// <summary>
        /// Closed subclass of the generic EnumArray, marked serializable so the MenuId-to-prefab
        /// table can be stored and edited on the component.
        /// </summary>
        [Serializable]
        public class MenuArray : EnumArray<MenuId, Menu> { }

        [Header("MenuManager")]
        // Hierarchy management
        public Canvas MainCanvas;
        public RectTransform MenuList;
        public Camera BackgroundCamera;
        [SerializeField] private NavBar _navBar;
        [SerializeField] private NavBar _navBarLeft;

        [SerializeField]
        private MenuArray _prefabMenus;
        [SerializeField]
        private CanvasScalerRotator _rotator;

        // menu management
        private Menu currentMenu;
        private Menu previousMenu;
        public CanvasScalerRotator rotator { get { return _rotator; } }
        /// <summary>
        /// Returns the bottom bar if it is active in the hierarchy, otherwise the left bar if
        /// active, otherwise null when neither is shown.
        /// </summary>
        public NavBar visibleNavBar
        {
            get
            {
                if (_navBar != null && _navBar.gameObject.activeInHierarchy)
                    return _navBar;
                if (_navBarLeft != null && _navBarLeft.gameObject.activeInHierarchy)
                    return _navBarLeft;
                return null;
            }
        }

        /// <summary>
        /// Static, so subscribers hear from every MenuManager. Raised after a menu finishes
        /// opening, and after a close for whichever menu is then current.
        /// </summary>
        public static event System.Action<Menu> onMenuReady = null;
        public Menu CurrentMenu { get { return currentMenu; } }
        public Menu PreviousMenu { get { return previousMenu; } }
        /// <summary>
        /// Falls back to MenuIntro when no menu is current.
        /// </summary>
        public MenuId CurrentMenuId
        {
            get
            {
                if (currentMenu != null)
                    return currentMenu.MenuId;
                return MenuId.MenuIntro;
            }
        }
        /// <summary>
        /// The open stack, oldest first and topmost last. Slide opens append here only after their
        /// animation, and closes remove from it.
        /// </summary>
        private List<Menu> currentMenus = new List<Menu>();
        /// <summary>
        /// Every instantiated menu that has been finalized and not yet closed or destroyed,
        /// including menus created but never opened.
        /// </summary>
        private List<Menu> createdMenus = new List<Menu>();
        /// <summary>
        /// Menus queued for destruction; DestroyMenu acts only on menus found in this list.
        /// </summary>
        private List<Menu> deletedMenus = new List<Menu>();
        public bool IsInTransitionCrossFade { get { return m_bIsInTransitionCrossFade; } }
        /// <summary>
        /// Serializes cross-fades: a second OpenWithCrossFade waits until this clears.
        /// </summary>
        private bool m_bIsInTransitionCrossFade = false;
        private bool hideSpinnerOnNextLoad = false;

        public bool HideSpinnerOnNextLoad { set { hideSpinnerOnNextLoad = value; } }

        private bool _allowMenuMain = true;
        public bool allowMenuMain { get { return _allowMenuMain; } }

        /// <summary>
        /// True while a slide or cross-fade runs. OnMenuEvent rejects Open requests while it is
        /// set, and WaitForTransition polls it.
        /// </summary>
        private bool _isInTransition;
        public bool isInTransition { get { return _isInTransition; } }

        /// <summary>
        /// Decides which of the two nav bars ShowNavBar and OnOrientationChanged activate.
        /// </summary>
        private bool _isInLandscape = false;
        //====================================================================================
        // UNITY FUNCTIONS
        //====================================================================================
        private void Awake()
        {
            // Starts with both bars hidden. OnOrientationChanged later keeps whichever shown state
            // the bars have when the device rotates.
            ShowNavBar(false);
            _rotator.onOrientationChanged += OnOrientationChanged;
        }


        protected void OnDestroy()
        {
            _rotator.onOrientationChanged -= OnOrientationChanged;
            MainCanvas = null;
            MenuList = null;
            BackgroundCamera = null;
            currentMenus = null;
            createdMenus = null;
            deletedMenus = null;
            currentMenu = null;
            previousMenu = null;
            _navBar = null;
            _navBarLeft = null;
            _rotator = null;
        }
        //====================================================================================
        // MENU MANAGEMENT
        //====================================================================================

        public T CreateMenu<T>(MenuId menuId) where T : Menu, new()
        {
            // If the prefab's component is not a T, this logs a warning and returns null, but the
            // menu has still been instantiated and registered by CreateMenu.
            Menu menu = CreateMenu(menuId);
            T menuTyped = menu.GetComponent<T>();
            if (menuTyped == null)
            {
                ExternalTools.Common.Debug.DevLogWarning("CreateMenu failed! Menu isn't type '" + typeof(T) + "'!");
            }
            return menuTyped;
        }

        /// <summary>
        /// Instantiates the prefab and gives it its id and the background camera. It then
        /// subscribes to the menu's events, schedules an asset unload, parents and registers the
        /// menu, and finally shows or hides the nav bar according to the new menu's ShowNavBar.
        /// </summary>
        public Menu CreateMenu(MenuId menuId)
        {
            Menu menuPrefab = _prefabMenus[menuId];
            if (menuPrefab == null)
            {
                Debug.Log(string.Format("CreateMenu failed! {0} prefab not found!", menuId));
                return null;
            }

            Menu menu = (Menu)Instantiate(menuPrefab);
            menu.SetMenuId(menuId);
            menu.SetBkgCamera(this.BackgroundCamera);
            menu.onMenuEvent += OnMenuEvent;

            UnloadUnusedAssets();

            FinalizeCreateMenu(menu);
            ShowNavBar(menu.ShowNavBar);
            return menu;
        }

        /// <summary>
        /// For Open, data is taken as the parent menu (null if it is not a Menu). For Close, data
        /// is unboxed to bool, so a null or non-bool value throws an InvalidCastException.
        /// </summary>
        private void OnMenuEvent(Menu menu, Menu.MenuEvent menuEvent, object data)
        {
            switch(menuEvent)
            {
                case Menu.MenuEvent.Open:
                {
                    if (isInTransition == false)
                        ManageOpen(menu, data as Menu);
                    else
                    {
                        Debug.LogWarning("[MenuManager] Open of " + menu.name + " dropped: a transition is running");
                        // The request is rejected rather than queued, and the menu is told to
                        // cancel its own opening.
                        menu.CancelStartOpening();
                    }
                    break;
                }
                case Menu.MenuEvent.Close:
                {
                    // Unsubscribing before the close coroutine starts means later events from the
                    // closing menu no longer reach the manager.
                    menu.onMenuEvent -= OnMenuEvent;
                    StartCoroutine(ManageClose(menu, false, (bool)data));
                    break;
                }
            }
        }

        public void ShowNavBar(bool show)
        {
            // At most one bar is active: the bottom bar in portrait and the left bar in landscape.
            _navBar.gameObject.SetActive(show && !_isInLandscape);
            _navBarLeft.gameObject.SetActive(show && _isInLandscape);
        }

        public void SelectNavBarElem(NavBar.NavBarElemType elemType, bool leftBar = false)
        {
            if (leftBar)
            {
                _navBarLeft.SelectNavBarElem(elemType);
            }
            else
            {
                _navBar.SelectNavBarElem(elemType);
            }
        }

        public void SetAllowMenuMain(bool allow)
        {
            _allowMenuMain = allow;
        }

        private void UnloadUnusedAssets()
        {
            StartCoroutine(UnloadUnusedAssetsNextFrame());
        }

        /// <summary>
        /// A menu that has already cancelled opening is neither parented nor added to createdMenus,
        /// and FinalizeInit is not called on it.
        /// </summary>
        public void FinalizeCreateMenu(Menu menu)
        {
            if (menu.CancelOpening)
            {
                return;
            }

            RectTransform menuList = MenuList;
            if (menuList != null)
            {
                menu.transform.SetParent(menuList);
                menu.transform.localPosition = Vector3.zero;

                // Non-root menus become the first sibling, so they draw behind menus already under
                // MenuList until their slide moves them into view.
                if (!menu.IsRoot)
                {
                    menu.transform.SetAsFirstSibling();
                }

                menu.transform.localScale = Vector3.one;
                // Zero offsets make the rect coincide with its anchor rectangle inside MenuList.
                menu.rectTransform.offsetMax = new Vector2(0, 0);
                menu.rectTransform.offsetMin = new Vector2(0, 0);
            }

            createdMenus.Add(menu);

            menu.FinalizeInit();
        }

        /// <summary>
        /// Returns the coroutine running the chosen transition, or null when nothing starts. Cases:
        /// a new root cross-fades; a root already stacked goes back to it with fast back; a new
        /// non-root slides over the top; a stacked non-root below the top goes back to it; the
        /// current top does nothing.
        /// </summary>
        public Coroutine ManageOpen(Menu menu, Menu menuParent = null)
        {
            if (IsMenuOpening())
            {
                _isInTransition = false;
                return null;
            }

            if (menu.IsRoot)
            {
                if (currentMenus.Contains(menu)) //Normally this event should happenm rarely... That's if you need to refresh the same root menu
                {
                    return StartCoroutine(GoBackTo(menu, true));
                }
                return StartCoroutine(OpenWithCrossFade(menu));
            }
            else
            {
                if (!(currentMenus.Contains(menu)))
                {
                    if (currentMenus.Count > 0)
                    {
                        // Whenever the stack is not empty, the caller's menuParent is replaced by
                        // the current top, which is the menu that slides away.
                        menuParent = currentMenus[currentMenus.Count - 1];
                    }
                    return StartCoroutine(OpenWithSlide(menu, menuParent));
                }
                else if (menu != CurrentMenu)
                {
                    return StartCoroutine(GoBackTo(menu));
                }
                else
                {
                    _isInTransition = false;//already open
                    return null;
                }
            }
        }

        /// <summary>
        /// Notifies the menu it is left and slides it out unless it is a root, has no parent, or
        /// asked to skip. It then removes the menu from the lists and queues it for deletion. The
        /// menu is destroyed right away only when forced or when nothing sits above it; otherwise
        /// it stays queued until DestroyMenu is called later.
        /// </summary>
        public IEnumerator ManageClose(Menu menu, bool bForce = false, bool bUnloadUnusedAssets = true)
        {
            menu.OnMenuLeft();
            Menu parent = GetMenuParent(menu);
            bool bSkipSlideClose = menu.SkipSlideOnClose;
            // SkipSlideOnClose is one-shot: it is read here and reset for the next close.
            menu.SkipSlideOnClose = false;
            if (!bSkipSlideClose && parent != null && menu.IsRoot == false)
            {
                yield return CloseWithSlide(menu, parent);
            }

            // The child must be looked up before the menu is removed, because GetMenuChild
            // searches currentMenus.
            Menu child = GetMenuChild(menu);
            createdMenus.Remove(menu);
            currentMenus.Remove(menu);
            deletedMenus.Add(menu);

            if (bForce || child == null)
            {
                DestroyMenu(menu);
            }
            // After a non-root closes, the new top becomes current and is activated. Closing a
            // root leaves currentMenu as it was.
            if ((currentMenus.Count > 0) && (!menu.IsRoot) && (currentMenus[currentMenus.Count - 1] != null))
            {
                previousMenu = currentMenu;
                currentMenu = currentMenus[currentMenus.Count - 1];
                currentMenu.Activate();
            }

            UnloadUnusedAssets();

            // OnMenuReady fires for whatever is current after the close, even when currentMenu was
            // not changed above.
            if (currentMenu != null)
            {
                currentMenu.OnMenuReady();
                if (onMenuReady != null)
                    onMenuReady(currentMenu);
            }
        }

        /// <summary>
        /// Menus not queued in deletedMenus are ignored. A queued menu is removed from all three
        /// lists, and previousMenu is cleared if it pointed at it, before its GameObject is
        /// destroyed.
        /// </summary>
        private void DestroyMenu(Menu menu)
        {
            if (menu != null && deletedMenus.Contains(menu))
            {
                createdMenus.Remove(menu);
                deletedMenus.Remove(menu);
                currentMenus.Remove(menu);

                if (previousMenu == menu)
                {
                    previousMenu = null;
                }

                menu.onMenuEvent -= OnMenuEvent;
                GameObject.Destroy(menu.gameObject);
            }
        }

        /// <summary>
        /// True if any stacked menu reports Opening. ManageOpen uses this to refuse a new open.
        /// </summary>
        public bool IsMenuOpening()
        {
            foreach (Menu menuIterator in currentMenus)
            {
                if (menuIterator.Opening)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Queues every created menu, then destroys the whole queue. It walks a copy because
        /// DestroyMenu removes entries from deletedMenus.
        /// </summary>
        public void CleanCreatedMenus()
        {
            foreach (Menu menu in createdMenus)
            {
                deletedMenus.Add(menu);
            }

            foreach (Menu menu in new List<Menu>(deletedMenus))
            {
                if (menu != null)
                {
                    DestroyMenu(menu);
                }
            }
            deletedMenus.Clear();
        }

        /// <summary>
        /// Only moves the current and previous pointers; currentMenus is not touched.
        /// </summary>
        public void SetCurrentMenu(Menu menu)
        {
            previousMenu = currentMenu;
            currentMenu = menu;
        }

        public void SetCameraBackgroundColor(Color newColor)
        {
            BackgroundCamera.backgroundColor = newColor;
        }

        public void SetCameraClearFlags(CameraClearFlags clearFlags)
        {
            BackgroundCamera.clearFlags = clearFlags;
        }


        /// <summary>
        /// Calls Back on the current menu repeatedly, waiting for each transition, until the
        /// current menu has the target's MenuId or is a root. Example: with stack A(root), B, C, D
        /// and target B, D backs to C, then C backs to B, and the loop stops. Menu.useFastBack is
        /// restored to its prior value afterwards.
        /// </summary>
        public IEnumerator GoBackTo(Menu _targetMenu, bool useFastBack = false)
        {
            Menu targetMenu = CurrentMenu;
            bool bFastBackBaseValue = Menu.useFastBack;
            if (useFastBack)
            {
                Menu.useFastBack = true;
            }
            if (_targetMenu != null)
            {
                // Matches by MenuId, so any stacked menu with the same id ends the loop.
                while (targetMenu != null && _targetMenu.MenuId != targetMenu.MenuId && !targetMenu.IsRoot)
                {
                    targetMenu.DontUsePopupOnBack();
                    targetMenu.Back();
                    yield return WaitForTransition();
                    targetMenu = CurrentMenu;
                }
            }
            if (useFastBack)
            {
                Menu.useFastBack = bFastBackBaseValue;
            }
        }

        /// <summary>
        /// Same loop as GoBackTo without a target: it stops at the first root or when no menu is
        /// current, then sets Menu.useFastBack to false if it had set it.
        /// </summary>
        public IEnumerator GoBackToRoot(bool useFastBack = true)
        {
            Menu targetMenu = CurrentMenu;
            if (useFastBack)
            {
                Menu.useFastBack = true;
            }
            while (targetMenu != null && !targetMenu.IsRoot)
            {
                targetMenu.DontUsePopupOnBack();
                targetMenu.Back();
                yield return WaitForTransition();
                targetMenu = CurrentMenu;
            }

            if (useFastBack)
            {
                Menu.useFastBack = false;
            }
        }

        /// <summary>
        /// Two phases: first wait until a transition begins, so the frame before Back starts one is
        /// not taken as "done", then wait until it ends.
        /// </summary>
        private IEnumerator WaitForTransition()
        {
            while(!isInTransition)
            {
                yield return null;
            }
            while(isInTransition)
            {
                yield return null;
            }
        }

        public IEnumerator GoBackOneTime()
        {
            CurrentMenu.DontUsePopupOnBack();
            CurrentMenu.Back();
            yield return WaitForTransition();
        }

        /// <summary>
        /// Searches only currentMenus; menus that are created but not opened do not count.
        /// </summary>
        public bool Exist(MenuId menuId)
        {
            for (int i = 0; i < currentMenus.Count; i++)
            {
                if (currentMenus[i].MenuId == menuId)
                {
                    return true;
                }
            }

            return false;
        }

        public Menu GetInCurrent(MenuId menuId)
        {
            for (int i = 0; i < currentMenus.Count; i++)
            {
                if (currentMenus[i].MenuId == menuId)
                {
                    return currentMenus[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Waits one frame first, so that menus passed to Destroy this frame are really gone before
        /// Resources.UnloadUnusedAssets runs.
        /// </summary>
        IEnumerator UnloadUnusedAssetsNextFrame()
        {
            yield return null;
            yield return Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Returns the first menu in currentMenus that is a T.
        /// </summary>
        public T GetInCurrent<T>(MenuId menuId) where T : Menu, new()
        {
            for (int i = 0; i < currentMenus.Count; i++)
            {
                if (currentMenus[i] is T)
                {
                    return currentMenus[i] as T;
                }
            }
            return null;
        }

        private Menu GetInCreated(MenuId menuId)
        {
            for (int i = 0; i < createdMenus.Count; i++)
            {
                if (createdMenus[i].MenuId == menuId)
                {
                    return createdMenus[i];
                }
            }
            return null;
        }

        private T GetInCreated<T>(MenuId menuId) where T : Menu, new()
        {
            for (int i = 0; i < createdMenus.Count; i++)
            {
                if (createdMenus[i] is T)
                {
                    return createdMenus[i] as T;
                }
            }
            return null;
        }

        /// <summary>
        /// Lookup order is the open stack, then created menus, and finally a new instance from the
        /// prefab.
        /// </summary>
        public Menu GetMenu(MenuId menuId)
        {
            Menu retMenu = GetInCurrent(menuId);
            if (retMenu == null)
            {
                retMenu = GetInCreated(menuId);
            }
            if (retMenu == null)
            {
                retMenu = CreateMenu(menuId);
            }

            return retMenu;
        }

        /// <summary>
        /// Same lookup order as GetMenu, using the typed lookups, and then reapplies the id and
        /// background camera to whatever was found.
        /// </summary>
        public T GetMenu<T>(MenuId menuId) where T : Menu, new()
        {
            T retMenu = GetInCurrent<T>(menuId);
            if (retMenu == null)
            {
                retMenu = GetInCreated<T>(menuId);
            }
            if (retMenu == null)
            {
                retMenu = CreateMenu<T>(menuId);
            }
            else if(retMenu != null && (object)retMenu == null)
            {
                retMenu = null;
            }

            retMenu.SetMenuId(menuId);
            retMenu.SetBkgCamera(this.BackgroundCamera);

            return retMenu;
        }

        /// <summary>
        /// Returns the entry just below the menu in the stack, for example B for C in [A, B, C]. A
        /// menu not found in the scan returns CurrentMenu.
        /// </summary>
        public Menu GetMenuParent(Menu menu)
        {
            bool isInList = false;
            for (int i = currentMenus.Count - 1; i > 0; i--)
            {
                if (menu == currentMenus[i])
                {
                    isInList = true;
                    if (i > 0)
                    {
                        return currentMenus[i - 1];
                    }
                }

            }
            if (!isInList)
            {
                return CurrentMenu;
            }

            return null; //If you only have 1 menu in current menus, then return null
        }
        
        /// <summary>
        /// Returns the entry just above the menu, or null when it is topmost or not stacked.
        /// </summary>
        public Menu GetMenuChild(Menu menu)
        {
            for (int i = 0; i < currentMenus.Count; i++)
            {
                if (menu == currentMenus[i])
                {
                    if (i < currentMenus.Count - 1)
                    {
                        return currentMenus[i + 1];
                    }
                    else return null;
                }
            }
            return null;
        }

        public void SetAllDirty()
        {
            foreach (Menu menu in currentMenus)
            {
                menu.SetDirty();
            }
        }

        //Animation functions go here

        IEnumerator OpenWithSlide(Menu newMenu, Menu oldMenu)
        {
            // The new menu starts one old-menu width to the right, then both tween left by that
            // width. Example: with a width of 1080, the new menu's x goes from 1080 to 0 and the
            // old menu's x goes from 0 to -1080.
            _isInTransition = true;

            Vector2 vSize = oldMenu.rectTransform.rect.size;
            Vector2 vInitialPos = new Vector2(vSize.x, newMenu.rectTransform.anchoredPosition.y);
            Vector2 vPosL = -vInitialPos;
            Vector2 vPosC = new Vector2(0, vInitialPos.y);
            newMenu.rectTransform.anchoredPosition = vInitialPos;

            // The slide waits for the menu's own open to finish and for it to be showable before
            // animating.
            yield return newMenu.ManagedOpen(oldMenu);

            yield return null;
            while (!newMenu.IsMenuShowable())
                yield return null;

            float transitionDuration = MotionSettings.Duration(TRANSITION_DURATION);
            newMenu.rectTransform.DOAnchorPos(vPosC, transitionDuration).SetEase(Ease.OutCubic);
            oldMenu.rectTransform.DOAnchorPos(vPosL, transitionDuration).SetEase(Ease.OutCubic);

            yield return new WaitForSeconds(transitionDuration);

            // Once the wait has passed, final positions are set directly, so the layout does not
            // depend on the tweens landing exactly.
            newMenu.rectTransform.anchoredPosition = vPosC;
            oldMenu.rectTransform.anchoredPosition = vPosL;
            _isInTransition = false;

            newMenu.OnMenuReady();
            if (onMenuReady != null)
                onMenuReady(newMenu);

            // The menu joins the stack only after it is ready, so Exist and IsMenuOpening do not
            // see it during the slide.
            currentMenus.Add(newMenu);
        }

        IEnumerator CloseWithSlide(Menu newMenu, Menu oldMenu, bool useFastBack = false)
        {
            // Here newMenu is the closing menu, which slides right by one parent width, while the
            // parent slides back to x 0.
            _isInTransition = true;

            Vector2 vSize = oldMenu.rectTransform.rect.size;
            Vector2 vInitialPos = new Vector2(vSize.x, newMenu.rectTransform.anchoredPosition.y);

            Vector2 vPosC = new Vector2(0, vInitialPos.y);

            float transitionDuration = MotionSettings.Duration(TRANSITION_DURATION);
            newMenu.rectTransform.DOAnchorPos(vInitialPos, transitionDuration).SetEase(Ease.OutCubic);
            oldMenu.rectTransform.DOAnchorPos(vPosC, transitionDuration).SetEase(Ease.OutCubic);

            yield return new WaitForSeconds(transitionDuration);

            newMenu.rectTransform.anchoredPosition = vInitialPos;
            oldMenu.rectTransform.anchoredPosition = vPosC;
            _isInTransition = false;
        }

        IEnumerator OpenWithCrossFade(Menu menu)
        {
            // Fades in a root menu, closes every other stacked menu, and destroys every other
            // created menu, leaving the new root as the only stacked and current menu.
            _isInTransition = true;
            bool weOwnCrossFadeFlag = false;
            try
            {
                if (hideSpinnerOnNextLoad == true)
                {
                    hideSpinnerOnNextLoad = false;
                }
                menu.rectTransform.anchoredPosition = new Vector2(0, menu.rectTransform.anchoredPosition.y);
                Menu oldMenu = null;

                // The last showable stacked menu other than the new one becomes the outgoing menu.
                foreach (Menu menuIterator in currentMenus)
                {
                    if (menuIterator != menu && menuIterator != null)
                    {
                        if (menuIterator.IsMenuShowable())
                        {
                            oldMenu = menuIterator;
                        }
                    }
                }

                if (oldMenu != null)
                {
                    oldMenu.OnMenuLeft();
                }

                CanvasGroup canvasGroupNew = null;
                CanvasGroup canvasGroupOld = null;
                // CanvasGroups are added if missing, and the new menu starts fully transparent.
                if (oldMenu != null && menu.UseCrossFade)
                {
                    canvasGroupNew = menu.gameObject.GetComponent<CanvasGroup>();
                    if (canvasGroupNew == null)
                        canvasGroupNew = menu.gameObject.AddComponent<CanvasGroup>();

                    canvasGroupOld = oldMenu.gameObject.GetComponent<CanvasGroup>();
                    if (canvasGroupOld == null)
                        canvasGroupOld = oldMenu.gameObject.AddComponent<CanvasGroup>();

                    canvasGroupNew.alpha = 0.0f;
                    canvasGroupOld.alpha = 1.0f;
                }

                while (m_bIsInTransitionCrossFade == true)
                {
                    yield return null;
                }

                m_bIsInTransitionCrossFade = true;
                weOwnCrossFadeFlag = true;

                yield return menu.ManagedOpen(null);
                yield return null;

                while (!menu.IsMenuShowable())
                    yield return null;

                if ((oldMenu != null) && (menu.UseCrossFade))
                {
                    // Alpha is linear in Time.time: 0.1 s into 0.2 s gives 0.5 to both menus.
                    // After the loop, alphas are forced to exactly 1 and 0.
                    float fTime = Time.time;
                    float fDuration = TRANSITION_DURATION;
                    while (Time.time - fTime < fDuration)
                    {
                        float fAlphaPercentage = (Time.time - fTime) / fDuration;
                        if (canvasGroupNew != null && canvasGroupNew.gameObject != null)
                        {
                            canvasGroupNew.alpha = Mathf.Clamp01(fAlphaPercentage);
                        }
                        if (canvasGroupOld != null && canvasGroupOld.gameObject != null)
                        {
                            canvasGroupOld.alpha = Mathf.Clamp01(1.0f - fAlphaPercentage);
                        }
                        yield return null;
                    }

                    if (canvasGroupNew != null && canvasGroupNew.gameObject != null)
                    {
                        canvasGroupNew.alpha = 1.0f;
                    }
                    if (canvasGroupOld != null && canvasGroupOld.gameObject != null)
                    {
                        canvasGroupOld.alpha = 0.0f;
                    }
                }

                List<Menu> currentMenusCopy = new List<Menu>();
                currentMenusCopy.AddRange(currentMenus);
                // The loop walks a copy because each Close removes its menu from currentMenus.
                // Each close skips the slide and runs one after another.
                foreach (Menu oldMenuDestroy in currentMenusCopy)
                {
                    if (oldMenuDestroy != menu && oldMenuDestroy != null)
                    {
                        oldMenuDestroy.SkipSlideOnClose = true;
                        yield return oldMenuDestroy.Close();
                    }
                }

                // Any remaining created menus other than the new root are queued, and then every
                // queued menu is destroyed.
                foreach (Menu createdMenu in createdMenus)
                {
                    if (createdMenu != menu && createdMenu != null)
                    {
                        deletedMenus.Add(createdMenu);
                    }
                }

                List<Menu> deletedMenusCopy = new List<Menu>();
                deletedMenusCopy.AddRange(deletedMenus);
                foreach (Menu createdMenu in deletedMenusCopy)
                {
                    DestroyMenu(createdMenu);
                }

                if (!(currentMenus.Contains(menu)))
                {
                    currentMenus.Add(menu);
                }
                // Each menu closed above the old root made the next one current: the new root is
                // current again.
                currentMenu = menu;
                m_bIsInTransitionCrossFade = false;
                weOwnCrossFadeFlag = false;

                UnloadUnusedAssets();
                _isInTransition = false;

                menu.OnMenuReady();
                if (onMenuReady != null)
                    onMenuReady(menu);
            }
            finally
            {
                // Runs when the coroutine ends, throws or is disposed early. The cross-fade flag
                // is released only if this run took it.
                if (weOwnCrossFadeFlag)
                    m_bIsInTransitionCrossFade = false;
                _isInTransition = false;
            }
        }

        /// <summary>
        /// Keeps the bar shown if either bar was shown, moves it to the bar for the new
        /// orientation, and copies the selected element across.
        /// </summary>
        void OnOrientationChanged(bool isLandscape)
        {
            bool navBarShown = _navBar.gameObject.activeSelf || _navBarLeft.gameObject.activeSelf;
            _isInLandscape = isLandscape;
            _navBar.gameObject.SetActive(navBarShown && !_isInLandscape);
            _navBarLeft.gameObject.SetActive(navBarShown && _isInLandscape);

            if (isLandscape)
            {
                _navBarLeft.UpdateSelection(_navBar.currentElem);
            }
            else
            {
                _navBar.UpdateSelection(_navBarLeft.currentElem);
            }
        }
    }
}
