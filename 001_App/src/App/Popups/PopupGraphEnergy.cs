/*
 * Shows an energy graph inside a popup and lets the user switch it to a fullscreen view that can
 * be zoomed and scrolled. ToggleFullScreen moves the graph's rect between the inline root and the
 * fullscreen content root and resets zoom to 1. In fullscreen it also sizes the content through
 * ApplyContentSize. While fullscreen, Update checks each frame for a viewport resize, for mouse
 * wheel or keyboard zoom, and for a two-finger pinch. Zoom changes go through SetZoomFactor, which
 * clamps the factor and resizes the content, axis fonts and zone offsets in proportion. A graph
 * click toggles fullscreen, or closes the popup when fullscreen was opened with closeOnFullscreen.
 */
using App.Managers;
using App.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.UI;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace App.Popups
{
    public class PopupGraphEnergy : Popup
    {
        [Header("PopupGraphEnergy")]
        [SerializeField] private Button _okButton;
        /// <summary>
        /// Its RectTransform is reparented between _graphRoot and _fullscreenRoot, and it raises
        /// the click that drives OnGraphClicked.
        /// </summary>
        [SerializeField] private EnergyGraphView _graph;
        [SerializeField] private GameObject _visualGo;
        [SerializeField] private GameObject _fullscreenGo;
        [SerializeField] private Transform _graphRoot;
        [SerializeField] private Transform _fullscreenRoot;
        [SerializeField] private RectTransform _zoneRT;
        [SerializeField] private SinglePointerScrollRect _fullscreenScroll;
        [SerializeField] private RectTransform _fullscreenHeader;
        [SerializeField] private RectTransform _fullscreenTitle;

        /// <summary>
        /// True while the graph sits under the fullscreen root; Update does nothing but pinch
        /// cleanup while it is false.
        /// </summary>
        private bool _fullScreen;
        /// <summary>
        /// When set, a graph click in fullscreen closes the popup instead of returning to the
        /// inline view.
        /// </summary>
        private bool _closeOnFullscreen;
        /// <summary>
        /// Multiplier applied to viewport width, axis font sizes and zone offsets, kept in 1..5 by
        /// SetZoomFactor.
        /// </summary>
        private float _zoomFactor = 1f;
        /// <summary>
        /// Width-to-height ratio of the fullscreen root, measured once in Awake; the default 2
        /// stays when that rect has no positive size.
        /// </summary>
        private float _contentAspect = 2f;

        private const float MIN_ZOOM_FACTOR = 1f;
        private const float MAX_ZOOM_FACTOR = 5f;
        /// <summary>
        /// Axis font sizes at zoom 1; ApplyTextScale multiplies them, so zoom 2.5 gives 75 and 65.
        /// </summary>
        private const int AXIS_FONT_V = 30;
        private const int AXIS_FONT_H = 26;
        private const float WHEEL_ZOOM_STEP = 0.25f;
        /// <summary>
        /// Content is 4:3 in portrait: a 600-wide viewport at zoom 1 gives 450-high content.
        /// </summary>
        private const float PORTRAIT_ASPECT = 4f / 3f;

        /// <summary>
        /// Pinch state carried across frames: whether a two-finger gesture is in progress and the
        /// finger distance seen last frame.
        /// </summary>
        private bool _pinchActive;
        private float _lastPinchDistance;
        /// <summary>
        /// Viewport size last used by ApplyContentSize, compared each frame to detect a resize.
        /// </summary>
        private Vector2 _lastViewportSize = Vector2.zero;

        public void InitValues(DateTime fisrtDate, List<Vector2> values, CalendarManager.Period period)
        {
            _graph.InitValues(fisrtDate, values, period);
        }

        /// <summary>
        /// Every call records closeOnFullscreen, so a later toggle from OnGraphClicked, which
        /// passes the default false, clears it again.
        /// </summary>
        public void ToggleFullScreen(bool closeOnFullscreen = false)
        {
            _closeOnFullscreen = closeOnFullscreen;

            var graphRT = _graph.GetRT();
            _fullScreen = !_fullScreen;

            if (_fullScreen)
            {
                _fullscreenGo.SetActive(true);
                graphRT.SetParent(_fullscreenRoot);
                _visualGo.SetActive(false);
                _okButton.gameObject.SetActive(false);
            }
            else
            {
                _visualGo.SetActive(true);
                graphRT.SetParent(_graphRoot);
                _fullscreenGo.SetActive(false);
                _okButton.gameObject.SetActive(true);

                // Leaving fullscreen restores the zoom-1 font sizes and zone offsets that
                // ApplyTextScale may have scaled up.
                _graph.SetTextSizes(AXIS_FONT_V, AXIS_FONT_H, 14, 20);
                _zoneRT.offsetMin = new Vector2(48, 48);
                _zoneRT.offsetMax = new Vector2(-24, -24);
            }

            // Stretches the graph to fill its new parent in both modes, and zoom always restarts
            // at 1.
            graphRT.offsetMin = Vector2.zero;
            graphRT.offsetMax = Vector2.zero;
            graphRT.localScale = Vector3.one;
            _zoomFactor = MIN_ZOOM_FACTOR;

            if (_fullScreen)
            {
                // Forces layout so the viewport rect reflects the just-activated fullscreen
                // objects before ApplyContentSize reads its size.
                Canvas.ForceUpdateCanvases();
                ApplyContentSize();
            }
        }

        //----------------------------------------------------------------------------------------//

        // Full-screen zoom grows the content beyond the viewport (scroll takes over). In landscape
        // the height follows the content aspect, in portrait a 4:3 ratio; the anchored position is
        // scaled with the size to keep the scrolled spot.
        private void ApplyContentSize()
        {
            if (!_fullScreen) return;
            if (_fullscreenScroll == null || _fullscreenScroll.viewport == null) return;
            if (!(_fullscreenRoot is RectTransform contentRT)) return;
            // A non-positive aspect would give a zero, negative or infinite height in the
            // landscape division below.
            if (_contentAspect <= 0)
            {
                return;
            }

            Vector2 viewport = _fullscreenScroll.viewport.rect.size;
            // Stored so HandleViewportResize only reapplies the size when the viewport actually
            // changes.
            _lastViewportSize = viewport;

            float width = viewport.x * _zoomFactor;
            bool landscape = viewport.x >= viewport.y;
            PlaceFullscreenHeader(viewport, landscape);

            // Landscape takes the larger of the aspect height and the zoomed viewport height:
            // viewport 1000x600, zoom 2, aspect 2 gives width 2000 and height max(1000, 1200) =
            // 1200.
            float height = landscape
                ? Mathf.Max(width / _contentAspect, viewport.y * _zoomFactor)
                : width / PORTRAIT_ASPECT;

            Vector2 oldSize = contentRT.rect.size;
            contentRT.sizeDelta = new Vector2(width, height);
            // Scaling the scroll offset by the growth ratio keeps the same spot in view: size
            // 1000x600 at (-200, 0) resized to 2000x1200 moves to (-400, 0). The step is skipped
            // while the old size is zero, which would divide by zero.
            if (oldSize.x > 0 && oldSize.y > 0)
            {
                Vector2 oldPos = contentRT.anchoredPosition;
                contentRT.anchoredPosition = new Vector2(
                    oldPos.x * width / oldSize.x,
                    oldPos.y * height / oldSize.y);
            }

            ApplyTextScale();
        }

        // Places the fullscreen header below the top of the viewport; in portrait it is also
        // kept no higher than the top of the 4:3 content. The title is shown only in portrait.
        private void PlaceFullscreenHeader(Vector2 viewport, bool landscape)
        {
            if (_fullscreenHeader == null) return;

            // Half the viewport height less the header height. In portrait the target is also
            // capped at half the zoom-1 content height: a 600x1000 viewport with a 100-high header
            // gives min(225, 400) = 225.
            float headerY = viewport.y * 0.5f - _fullscreenHeader.rect.height;
            float targetY = landscape
                ? headerY
                : Mathf.Min(viewport.x / PORTRAIT_ASPECT * 0.5f, headerY);
            _fullscreenHeader.anchoredPosition = new Vector2(_fullscreenHeader.anchoredPosition.x, targetY);

            if (_fullscreenTitle == null) return;
            _fullscreenTitle.gameObject.SetActive(!landscape);
            // The title is placed at the same height as the header.
            _fullscreenTitle.anchoredPosition = new Vector2(_fullscreenTitle.anchoredPosition.x, targetY);
        }

        /// <summary>
        /// Font sizes are rounded to whole points. Zone offsets scale with zoom, so zoom 2 gives
        /// offsetMin (96, 96) and offsetMax (-48, -48). The last two size arguments never change.
        /// </summary>
        private void ApplyTextScale()
        {
            _graph.SetTextSizes(
                Mathf.RoundToInt(AXIS_FONT_V * _zoomFactor),
                Mathf.RoundToInt(AXIS_FONT_H * _zoomFactor),
                14, 20);

            if (_zoneRT == null) return;
            _zoneRT.offsetMin = new Vector2(48 * _zoomFactor, 48 * _zoomFactor);
            _zoneRT.offsetMax = new Vector2(-24 * _zoomFactor, -24 * _zoomFactor);
        }

        //----------------------------------------------------------------------------------------//

        protected override void Awake()
        {
            base.Awake();
            _okButton.onClick.AddListener(OnOkClicked);
            _graph.onGraphClicked += OnGraphClicked;
            // The popup always starts in the inline view.
            _visualGo.SetActive(true);
            _fullscreenGo.SetActive(false);

            // Measured from the fullscreen root's design size before ApplyContentSize ever resizes
            // it; later resizes do not update the aspect.
            if (_fullscreenRoot is RectTransform contentRT)
            {
                Vector2 size = contentRT.rect.size;
                if (size.x > 0 && size.y > 0)
                {
                    _contentAspect = size.x / size.y;
                }
            }

            // Enhanced touch must be on for Touch.activeTouches, which HandlePinchZoom reads.
            // Touch simulation is enabled only when no mouse is present.
            EnhancedTouchSupport.Enable();            
            if (Mouse.current == null)
            {
                TouchSimulation.Enable();
            }
        }

        protected override void OnDestroy()
        {
            _graph.onGraphClicked -= OnGraphClicked;
            _okButton.onClick.RemoveListener(OnOkClicked);

            TouchSimulation.Disable();

            base.OnDestroy();
        }

        private void Update()
        {
            if (!_fullScreen)
            {
                // Clears a pinch left over from fullscreen, so the scroll pan does not stay locked
                // after leaving it.
                if (_pinchActive)
                {
                    _pinchActive = false;
                    SetPanLocked(false);
                    _lastPinchDistance = 0;
                }
                return;
            }

            // The resize check runs first, so any zoom applied in the same frame sizes the content
            // against the current viewport.
            HandleViewportResize();
            HandleMouseWheelZoom();
            HandlePinchZoom();
        }

        // Re-apply the content size whenever the viewport size changes.
        private void HandleViewportResize()
        {
            if (_fullscreenScroll == null || _fullscreenScroll.viewport == null) return;
            if (_fullscreenScroll.viewport.rect.size == _lastViewportSize) return;
            ApplyContentSize();
        }

        private void HandleMouseWheelZoom()
        {
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                float scrollY = mouse.scroll.ReadValue().y;
                // Only the wheel's direction counts: each frame with scroll moves zoom by a fixed
                // 0.25, so three frames up from 1 reach 1.75. Wheel and keys can both apply in one
                // frame.
                if (Mathf.Abs(scrollY) >= 0.01f)
                {
                    float delta = Mathf.Sign(scrollY) * WHEEL_ZOOM_STEP;
                    SetZoomFactor(_zoomFactor + delta);
                }
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.equalsKey.wasPressedThisFrame || keyboard.numpadPlusKey.wasPressedThisFrame)
                {
                    SetZoomFactor(_zoomFactor + WHEEL_ZOOM_STEP);
                }

                if (keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame)
                {
                    SetZoomFactor(_zoomFactor - WHEEL_ZOOM_STEP);
                }
            }
        }

        // Enhanced touch drives the two-finger pinch; the scroll pan locks while fingers
        // are down so the gesture zooms instead of panning.
        private void HandlePinchZoom()
        {
            IReadOnlyList<Touch> touches = Touch.activeTouches;
            if (touches.Count >= 2)
            {
                Vector2 current1 = touches[0].screenPosition;
                Vector2 current2 = touches[1].screenPosition;
                float currentDistance = Vector2.Distance(current1, current2);

                // Fingers closer than one pixel, or a NaN distance, skip the frame so the distance
                // ratio cannot blow up.
                if (currentDistance < 1f || float.IsNaN(currentDistance))
                {
                    return;
                }

                // The first two-finger frame only locks the pan and records the baseline distance;
                // zoom starts changing on the next frame.
                if (!_pinchActive)
                {
                    _pinchActive = true;
                    SetPanLocked(true);
                    _lastPinchDistance = currentDistance;
                    return;
                }

                if (_lastPinchDistance > 1f)
                {
                    // Zoom follows the frame-to-frame distance ratio, so the steps multiply: last
                    // 200, now 250 gives ratio 1.25, turning zoom 2 into 2.5.
                    float ratio = currentDistance / _lastPinchDistance;
                    SetZoomFactor(_zoomFactor * ratio);
                    _lastPinchDistance = currentDistance;
                }
                else
                {
                    _lastPinchDistance = currentDistance;
                }

                return;
            }

            // Dropping below two touches ends the gesture and releases the pan lock.
            if (_pinchActive)
            {
                _pinchActive = false;
                SetPanLocked(false);
                _lastPinchDistance = 0;
            }
        }

        private void SetPanLocked(bool locked)
        {
            if (_fullscreenScroll != null)
            {
                _fullscreenScroll.PanLocked = locked;
            }
        }

        /// <summary>
        /// NaN or infinite values are ignored, so the current zoom stays. Other values are clamped,
        /// so 4.9 + 0.25 becomes 5, before the content is resized.
        /// </summary>
        private void SetZoomFactor(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return;
            }

            _zoomFactor = Mathf.Clamp(value, MIN_ZOOM_FACTOR, MAX_ZOOM_FACTOR);
            ApplyContentSize();
        }

        //----------------------------------------------------------------------------------------//

        private void OnGraphClicked(DateTime fisrtDate, List<Vector2> values, CalendarManager.Period period)
        {
            // The event's date, values and period are not used; only the mode flags decide the
            // action.
            if (_fullScreen && _closeOnFullscreen)
            {
                ClosePopup();
            }
            else
            {
                ToggleFullScreen();
            }
        }

        private void OnOkClicked()
        {
            ClosePopup();
        }
    }
}
