/*
 * Drives a tab bar whose tabs are NavBarElem children and moves a shared selection highlight under
 * the active tab. Awake gives each tab, in list order, the name of the enum value at the same
 * index as its id, and routes every tab click to OnElemClicked. A click opens the matching menu
 * and updates the highlight. A move runs as a coroutine that waits a frame, rebuilds the target's
 * layout and tweens the highlight. While no tween runs, LateUpdate snaps the highlight onto the
 * target so it follows later layout shifts. The _isSelectionMoving flag decides which of the two,
 * tween or snap, controls the highlight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using App.Guides;
using App.Managers;


namespace App.Menus
{
    public class NavBar : MonoBehaviour
    {
        public enum NavBarElemType
        {
            Home,
            Agenda,
            Social,
            Widgets
        }

        [SerializeField] List<NavBarElem> _elems;
        [SerializeField] RectTransform _selection;
        [SerializeField] bool _isVertical;
        [SerializeField] int _initialSelection;

        /// <summary>
        /// Holds the last tab selected through a click or UpdateSelection; Awake first sets it from
        /// _initialSelection.
        /// </summary>
        public NavBarElemType currentElem { get { return _currentElem; } }
        NavBarElemType _currentElem;

        /// <summary>
        /// Element the highlight is heading to or resting on; LateUpdate does nothing until the
        /// first move sets it.
        /// </summary>
        RectTransform _selectionTarget;
        bool _isSelectionMoving;
        Coroutine _moveRoutine;

        /// <summary>
        /// For external usage
        /// </summary>
        public void SelectNavBarElem( NavBarElemType elemType )
        {
            // Indexes the list by the enum's integer value, so _elems must follow enum order (Home
            // at 0, Agenda at 1, and so on). Going through the click path also applies the
            // menu-transition guard and opens the menu.
            OnElemClicked( _elems[((int)elemType)] );
        }
        /// <summary>
        /// Moves the highlight without opening any menu, for example when a menu was opened by
        /// other means; tabs whose id doesn't match the enum name are skipped.
        /// </summary>
        public void UpdateSelection( NavBarElemType elemType )
        {
            foreach ( NavBarElem elem in _elems )
            {
                if ( elem.id != elemType.ToString() ) continue;

                _currentElem = elemType;
                UpdateSelection( elem );
            }
        }

        private void Awake()
        {
            int i = 0;
            foreach ( NavBarElem navBarElem in _elems )
            {
                // Index 2 gives Social, so the tab's id, its guide anchor name and its enum value
                // all agree.
                var type = NavBarElemType.Home + i;
                i++;
                navBarElem.Init( type.ToString(), OnElemClicked );
                GuideAnchors.Register( this, type.ToString(), navBarElem );
            }

            // The same integer serves as enum value and list index, which again requires list
            // order to match enum order.
            _currentElem = (NavBarElemType)_initialSelection;
            UpdateSelection( _elems[_initialSelection] );
        }

        private void OnDestroy()
        {
            foreach ( var elem in _elems )
                elem.Release();
            _elems = null;
        }

        private void OnDisable()
        {
            // Clears the flag in case the sequence's OnKill never ran, so LateUpdate can snap
            // again after re-enable.
            _isSelectionMoving = false;
        }

        private void LateUpdate()
        {
            // While a tween is running, snapping would fight it.
            if ( _isSelectionMoving ) return;
            if ( _selectionTarget == null ) return;

            if ( _isVertical )
            {
                SnapAxis( 1 );
                return;
            }

            SnapAxis( 0 );
            // Only the horizontal layout copies the width; the vertical one moves along Y only,
            // matching MoveSelectionTo.
            if ( _selection.sizeDelta != _selectionTarget.sizeDelta )
                _selection.sizeDelta = _selectionTarget.sizeDelta;
        }

        void SnapAxis( int axis )
        {
            Vector2 p = _selection.anchoredPosition;
            float target = _selectionTarget.anchoredPosition[axis];
            // Skips the write when already aligned. Example: target x 120 and highlight x 118 sets
            // x to 120 and keeps y.
            if ( Mathf.Approximately( p[axis], target ) ) return;
            p[axis] = target;
            _selection.anchoredPosition = p;
        }

        IEnumerator MoveSelectionTo( RectTransform target )
        {
            // Kills the previous sequence first; its OnKill clears the flag, so the flag must be
            // set again afterwards.
            _selection.DOKill();
            _selectionTarget = target;
            _isSelectionMoving = true;

            // Waits one frame so the newly selected tab's resized label is laid out before its
            // position and size are read.
            yield return null;
            var rect = target.parent as RectTransform;
            if ( rect != null )
                LayoutRebuilder.ForceRebuildLayoutImmediate( rect );

            float duration = MotionSettings.Duration( 0.5f );
            // SetTarget lets the next DOKill on _selection stop this sequence.
            var seq = DOTween.Sequence().SetTarget( _selection );

            if ( _isVertical )
            {
                seq.Join( _selection.DOAnchorPosY( target.anchoredPosition.y, duration ).SetEase( Ease.InOutExpo ) );
            }
            else
            {
                seq.Join( _selection.DOAnchorPosX( target.anchoredPosition.x, duration ).SetEase( Ease.InOutExpo ) );
                seq.Join( _selection.DOSizeDelta( target.sizeDelta, duration ).SetEase( Ease.InOutExpo ) );
            }

            // Hands control back to LateUpdate once the sequence is killed.
            seq.OnKill(() => { _isSelectionMoving = false; });
        }

        void OnElemClicked( NavBarElem elemClicked )
        {
            MenuManager mm = AppManager.instance != null ? AppManager.instance.menuManager : null;
            // Clicks are ignored while the menu manager is in a transition or opening a menu, so
            // the highlight stays in step with the visible menu.
            if ( mm != null && ( mm.isInTransition || mm.IsMenuOpening() ) ) return;

            NavBarElemType clickedType;
            // An id that doesn't parse as a tab name makes the click a no-op.
            if ( !Enum.TryParse<NavBarElemType>( elemClicked.id, out clickedType ) )
                return;

            switch ( clickedType )
            {
            case NavBarElemType.Home:    OnHomeClicked();    break;
            case NavBarElemType.Agenda:  OnAgendaClicked();  break;
            case NavBarElemType.Social:  OnSocialClicked();  break;
            case NavBarElemType.Widgets: OnWidgetsClicked(); break;
            }

            _currentElem = clickedType;
            UpdateSelection( elemClicked );
        }

        void UpdateSelection( NavBarElem elemToSelect )
        {
            foreach ( var elem in _elems )
                elem.SetSelected( elem == elemToSelect );

            // Only one move coroutine runs at a time; a fast second click restarts from the
            // highlight's current position.
            if ( _moveRoutine != null )
                StopCoroutine( _moveRoutine );
            _moveRoutine = StartCoroutine( MoveSelectionTo( elemToSelect.GetRT() ) );
        }

        // Behavior per nav elem: open the matching menu.
        void OnHomeClicked  ()
        {
            var menu = AppManager.instance.menuManager.GetMenu<MenuHome>( MenuId.MenuHome );
            if (menu != null) menu.Open();
        }
        void OnAgendaClicked()
        {
            var menu = AppManager.instance.menuManager.GetMenu<MenuAgenda>( MenuId.MenuAgenda );
            if (menu != null) menu.Open();
        }
        void OnSocialClicked()
        {
            var menu = AppManager.instance.menuManager.GetMenu<MenuSocial>( MenuId.MenuSocial );
            if (menu != null) menu.Open();
        }
        void OnWidgetsClicked()
        {
            var menu = AppManager.instance.menuManager.GetMenu<MenuWidgets>( MenuId.MenuWidgets );
            if (menu != null) menu.Open();
        }
    }
}
