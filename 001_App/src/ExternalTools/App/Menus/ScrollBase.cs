/*
 * Builds a horizontal strip of selectable items from a list of IScrollElem data, with one
 * ScrollBaseElem instantiated under _content per item, and tracks single or multiple selection
 * across them. InitElems must run before the selection and skin methods, because they read the
 * _elems list it creates. Item clicks come back through OnClickElem, which updates selection,
 * scrolls the item into view and then passes the data item to the caller's callback. Scrolling is
 * an eased coroutine on the child ScrollRect, and the left and right hint objects follow the
 * scroll position through its onValueChanged event.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools.Common.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ExternalTools.App.Menus
{
    public class ScrollBase : MonoBehaviour
    {
        /// <summary>
        /// Length of the scroll-into-view animation in seconds, counted in unscaled time.
        /// </summary>
        private const float SCROLL_DURATION = 0.25f;

        [SerializeField] private Transform         _content;
        [SerializeField] private ScrollBaseElem    _elemPrefab;
        [SerializeField] private GameObject        _bkg;
        [SerializeField] private GameObject        _moreLeftHint;
        [SerializeField] private GameObject        _moreRightHint;
        /// <summary>
        /// Instances created by InitElems, in data order; null before the first InitElems and after
        /// ResetZones.
        /// </summary>
        private                  List<ScrollBaseElem> _elems;
        private                  ScrollRect           _scrollRect;       // horizontal scroll of the area, if any
        /// <summary>
        /// The running scroll animation, kept so that a new ScrollIntoView can stop it before
        /// starting another.
        /// </summary>
        private                  Coroutine            _scrollRoutine;
        private                  bool                 _canMultiSelection;
        /// <summary>
        /// When set, the first item acts as an "all" entry that is selected on its own and never
        /// shows the add icon.
        /// </summary>
        private                  bool                 _isFirstElemAll;
        private                  System.Action<IScrollElem> _onClickAction;
        
        private void Awake()
        {
            _bkg.SetActive(false);
            // Passing true also finds a ScrollRect on an inactive child; without one, scrolling
            // and hints stay off.
            _scrollRect = GetComponentInChildren<ScrollRect>(true);
            if(_scrollRect != null) _scrollRect.onValueChanged.AddListener(OnScrolled);
            SetHints(false, false);
        }

        public void InitElems(List<IScrollElem> elems, System.Action<IScrollElem> onClickAction = null)
        {
            _onClickAction = onClickAction;
            // Destroys the previous instances first, so a repeated call replaces the strip instead
            // of appending to it.
            ResetZones();
            _elems = new List<ScrollBaseElem>();
            foreach(var elem in elems)
            {
                var e = Instantiate(_elemPrefab, _content);
                e.InitElem(elem, OnClickElem);
                _elems.Add(e);
            }
            if(_elems.Count > 0)
            {
                _bkg.SetActive(true);
                // Has no effect while this object is inactive, because ScrollIntoView cannot start
                // a coroutine then.
                ScrollIntoView(_elems[0]);
            }
        }

        public ScrollBaseElem GetElem(string id)
        {
            // Linear search that returns the first match, or null when no id matches.
            foreach(var elem in _elems) if(elem.id == id) return elem;
            return null;
        }

        public void SetMultiSelection(bool multiSel, bool firstIsAll = false)
        {
            _canMultiSelection = multiSel;
            _isFirstElemAll = firstIsAll;
            // Example: with three items, multiSel true and firstIsAll true, items 1 and 2 show the
            // add icon and item 0 does not; multiSel false hides it on all three.
            for(var i = 0; i < _elems.Count; ++i)
                _elems[i].ShowAddIcon(multiSel && (i > 0 || !firstIsAll));
        }

        public void SetElemSelected(string id, bool lockElem = false)
        {
            if((_elems == null) || (_elems.Count == 0)) return;
            var isIdToFirstElem = (_elems[0].id == id);
            if(_isFirstElemAll)
            {    
                // Selecting the "all" item deselects every other item and shows their add icon in
                // multi-selection mode.
                if(isIdToFirstElem)
                {
                    _elems[0].SetSelected(true);
                    _elems[0].SetLocked(lockElem);
                    for(var i = 1; i < _elems.Count; ++i)
                    {
                        var e = _elems[i];
                        var s = false;
                        e.SetSelected(s);
                        e.SetLocked(s && lockElem);
                        if(_canMultiSelection) e.ShowAddIcon(!s);
                    }
                }
                else
                {
                    foreach(var e in _elems)
                    {
                        // An id equal to the first item's id never counts here, so the "all" item
                        // is deselected whenever another id is chosen.
                        var s = (e.id == id) && (e.id != _elems[0].id);
                        e.SetSelected(s);
                        e.SetLocked(s && lockElem);
                        if(_canMultiSelection) e.ShowAddIcon(!s);
                    }
                }
            }
            else
            {
                // Without an "all" item, exactly the items whose id matches are selected, and in
                // multi-selection mode the rest show the add icon.
                foreach(var elem in _elems)
                {
                    var selected = (elem.elem.id == id);
                    // SetSelected runs before SetLocked and returns early on a locked item, so an
                    // item locked by an earlier call keeps its current state here.
                    elem.SetSelected(selected);
                    elem.SetLocked(selected && lockElem);
                    if(_canMultiSelection) elem.ShowAddIcon(!selected);
                }
            }
            // GetElem gives null for an unknown id, and ScrollIntoView then does nothing.
            ScrollIntoView(GetElem(id));
        }

        public void SetBkgSkin(UISkinDefinition.SkinColorDefinitions selected, UISkinDefinition.SkinColorDefinitions notSelected)
        {
            foreach(var e in _elems) e.SetBkgSkin(selected, notSelected);
        }

        public void ResetZones()
        {
            if(_elems != null)
            {
                foreach(var elem in _elems) Destroy(elem.gameObject);
                _elems = null;
            }
        }

        private void OnClickElem(ScrollBaseElem elem)
        {
            // Multi-selection toggles only the clicked item, while single selection makes it the
            // only selected one; locked items ignore either change.
            if(_canMultiSelection) elem.SetSelected(!elem.isSelected);
            else foreach (var e in _elems) e.SetSelected(e == elem);
            ScrollIntoView(elem);
            // The callback receives the bound data item, not the view.
            _onClickAction?.Invoke(elem.elem);
        }

        private void ScrollIntoView(ScrollBaseElem elem)
        {
            // The isActiveAndEnabled guard is needed because coroutines cannot start on an
            // inactive object.
            if(elem == null || _scrollRect == null || !isActiveAndEnabled) return;
            if(_scrollRoutine != null) StopCoroutine(_scrollRoutine);
            _scrollRoutine = StartCoroutine(ScrollIntoViewEnum(elem.transform as RectTransform));
        }

        private IEnumerator ScrollIntoViewEnum(RectTransform target)
        {
            // Waits one frame before measuring, so the rect sizes read below reflect layout done
            // after the triggering call.
            yield return null;
            var content = _scrollRect.content;
            var viewport = _scrollRect.viewport != null ? _scrollRect.viewport : (RectTransform)_scrollRect.transform;
            var range = content.rect.width - viewport.rect.width;
            // When the content fits within the viewport to within 1 unit there is nothing to
            // scroll, so only the hints are updated.
            if(target == null || range <= 1f) { _scrollRoutine = null; RefreshHints(); yield break; }
            // The target's center x, measured in content space from the content's left edge.
            var targetCenterX = content.InverseTransformPoint(target.TransformPoint(target.rect.center)).x - content.rect.xMin;
            // Example: content 1000 wide and viewport 400 give a range of 600; a center at 700
            // gives (700 - 200) / 600 ≈ 0.83, and a center at 100 gives a negative value that
            // clamps to 0.
            var goal = Mathf.Clamp01((targetCenterX - viewport.rect.width * 0.5f) / range);
            var start = _scrollRect.horizontalNormalizedPosition;
            // Clears inertia so that leftover drag momentum does not fight the animation.
            _scrollRect.velocity = Vector2.zero;
            // Unscaled time keeps the animation running while Time.timeScale is 0.
            for(var t = 0f; t < SCROLL_DURATION; t += Time.unscaledDeltaTime)
            {
                _scrollRect.horizontalNormalizedPosition = Mathf.Lerp(start, goal, Mathf.SmoothStep(0f, 1f, t / SCROLL_DURATION));
                yield return null;
            }
            // The loop ends before t reaches the duration, so the final position is set to the
            // goal exactly.
            _scrollRect.horizontalNormalizedPosition = goal;
            _scrollRoutine = null;
        }

        private void OnScrolled(Vector2 _) => RefreshHints();

        private void RefreshHints()
        {
            if(_scrollRect == null || (_moreLeftHint == null && _moreRightHint == null)) return;
            var viewport = _scrollRect.viewport != null ? _scrollRect.viewport : (RectTransform)_scrollRect.transform;
            // A hint shows only when the content is wider than the viewport by more than 1 unit.
            var hasOverflow = _scrollRect.content.rect.width - viewport.rect.width > 1f;
            var pos = _scrollRect.horizontalNormalizedPosition;
            // Example: at position 0 with overflow, only the right hint shows; at 0.5 both show;
            // at 1 only the left one shows.
            SetHints(hasOverflow && pos > 0.01f, hasOverflow && pos < 0.99f);
        }

        private void SetHints(bool left, bool right)
        {
            if(_moreLeftHint != null) _moreLeftHint.SetActive(left);
            if(_moreRightHint != null) _moreRightHint.SetActive(right);
        }
    } // class ScrollBase
} // namespace ExternalTools.App.Menus
