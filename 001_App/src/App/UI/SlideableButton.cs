/*
 * Turns one button's pointer and drag events into a single stream passed to one callback, along
 * with the button, the event data and a delta. A press starts a timer that Update checks: if 0.5 s
 * pass while no drag is in progress, it raises LONG_CLICK. A drag after that becomes MOVE events
 * only when enableLongPressDrag is set. A drag begun earlier locks its axis from its first delta
 * and reports increments along that axis. Release raises CLICK only when neither a drag nor a long
 * press occurred.
 */
using App.UI;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace App.UI
{
    // Bouton réagissant aussi au glissement : un glissement horizontal ou
    // vertical est signalé au callback, un appui long déclenche LONG_CLICK
    // puis, si enableLongPressDrag est actif, le déplacement (MOVE/MOVE_END).
    // Plusieurs de ces boutons peuvent se partager un même callback.
    public class SlideableButton : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Seconds from press to LONG_CLICK, measured with Time.time.
        /// </summary>
        private const float LONG_CLICK_TIME = 0.5f;

        public enum EventType
        {
            CLICK,
            INIT_SCROLL_X,
            INIT_SCROLL_Y,
            SCROLL_X,
            SCROLL_Y,
            END_SCROLL_X,
            END_SCROLL_Y,
            LONG_CLICK,
            MOVE,
            MOVE_END,
        }

        public enum ScrollDir
        {
            NONE,
            VERTICAL,
            HORIZONTAL
        }

        [SerializeField] private bool _enableLongPressDrag = false;

        /// <summary>
        /// OnBeginDrag subtracts the first delta because the event arrives after the pointer has
        /// already moved, so this holds the true start point.
        /// </summary>
        private Vector2 _beginDragPos = Vector2.zero;
        private ScrollDir _dir = ScrollDir.NONE;
        /// <summary>
        /// Holds the total offset along the chosen axis that has been reported so far, so each
        /// SCROLL event carries only the increment.
        /// </summary>
        private float _lastDelta = 0f;

        private Action<SlideableButton, EventType, PointerEventData, float> _onEvent = null;

        /// <summary>
        /// Zero means no long press is pending.
        /// </summary>
        private float _startPressTime = 0f;
        private bool _draggingDetected;
        private bool _longClickDetected = false;
        private bool _moveActive = false;
        /// <summary>
        /// The press data is reused as the argument of LONG_CLICK, which has no event of its own.
        /// </summary>
        private PointerEventData _lastPointerEventData = null;

        public bool enableLongPressDrag
        {
            get
            {
                return _enableLongPressDrag;
            }
            set
            {
                _enableLongPressDrag = value;
            }
        }

        public void SetCallback(Action<SlideableButton, EventType, PointerEventData, float> onEvent)
        {
            _onEvent = onEvent;
        }

        /// <summary>
        /// Resets the press state so that an interrupted press can't fire LONG_CLICK or CLICK
        /// later. The chosen axis and the offsets are left unchanged.
        /// </summary>
        private void OnDisable()
        {
            _startPressTime = 0f;
            _draggingDetected = false;
            _longClickDetected = false;
            _moveActive = false;
            _lastPointerEventData = null;
        }

        private void Update()
        {
            if (_draggingDetected)
            {
                return;
            }
            // Zeroing the start time makes LONG_CLICK fire only once per press.
            if (_startPressTime > 0f && Time.time - _startPressTime > LONG_CLICK_TIME)
            {
                _startPressTime = 0f;
                _longClickDetected = true;
                _onEvent?.Invoke(this, EventType.LONG_CLICK, _lastPointerEventData, 0f);
            }
        }

        #region Drag interface
        void IBeginDragHandler.OnBeginDrag(PointerEventData eventData)
        {
            if (_longClickDetected)
            {
                if (_enableLongPressDrag)
                {
                    _beginDragPos = eventData.position - eventData.delta;
                    _moveActive = true;
                    _onEvent?.Invoke(this, EventType.MOVE, eventData, 0f);
                }
            }
            else
            {
                // The axis is decided from the first delta alone and kept until the next drag;
                // equal components choose vertical.
                if (Mathf.Abs(eventData.delta.x) > Mathf.Abs(eventData.delta.y))
                {
                    _dir = ScrollDir.HORIZONTAL;
                }
                else
                {
                    _dir = ScrollDir.VERTICAL;
                }
                // For example, a pointer at (120, 40) with a first delta of (6, 2) gives
                // HORIZONTAL, a start of (114, 38), and an INIT_SCROLL_X value of 6.
                _beginDragPos = eventData.position - eventData.delta;
                _lastDelta = 0f;

                if (_dir == ScrollDir.HORIZONTAL)
                {
                    _lastDelta = eventData.delta.x;
                    _onEvent?.Invoke(this, EventType.INIT_SCROLL_X, eventData, _lastDelta);
                }
                else
                {
                    _lastDelta = eventData.delta.y;
                    _onEvent?.Invoke(this, EventType.INIT_SCROLL_Y, eventData, _lastDelta);
                }
                _draggingDetected = true;
            }
        }

        void IDragHandler.OnDrag(PointerEventData eventData)
        {
            if (_longClickDetected)
            {
                if (_moveActive)
                {
                    _onEvent?.Invoke(this, EventType.MOVE, eventData, 0f);
                }
            }
            else
            {
                // Continuing the example, a pointer at (130, 45) gives diff.x 16, so SCROLL_X
                // carries 16 - 6 = 10 and 16 is stored.
                Vector2 diff = eventData.position - _beginDragPos;
                if (_dir == ScrollDir.HORIZONTAL)
                {
                    float delta = diff.x - _lastDelta;
                    _lastDelta = diff.x;
                    _onEvent?.Invoke(this, EventType.SCROLL_X, eventData, delta);
                }
                else
                {
                    float delta = diff.y - _lastDelta;
                    _lastDelta = diff.y;
                    _onEvent?.Invoke(this, EventType.SCROLL_Y, eventData, delta);
                }
                _draggingDetected = true;
            }
        }

        void IEndDragHandler.OnEndDrag(PointerEventData eventData)
        {
            // A drag begun after a long press with enableLongPressDrag off sends no end event
            // either.
            if (_longClickDetected)
            {
                if (_moveActive)
                {
                    _onEvent?.Invoke(this, EventType.MOVE_END, eventData, 0f);
                    _moveActive = false;
                }
            }
            else
            {
                if (_dir == ScrollDir.HORIZONTAL)
                {
                    _onEvent?.Invoke(this, EventType.END_SCROLL_X, eventData, 0f);
                }
                else
                {
                    _onEvent?.Invoke(this, EventType.END_SCROLL_Y, eventData, 0f);
                }
                _draggingDetected = false;
            }
        }
        #endregion

        #region Pointer interface
        void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
        {
            _lastPointerEventData = eventData;
            // Each press resets the flags, so every gesture starts fresh.
            _startPressTime = Time.time;

            _longClickDetected = false;
            _draggingDetected = false;
            _moveActive = false;
        }

        void IPointerUpHandler.OnPointerUp(PointerEventData eventData)
        {
            _startPressTime = 0f;
            // With long-press drag enabled, a release after a long press always sends MOVE_END,
            // even when no drag followed.
            if (_longClickDetected && _enableLongPressDrag)
            {
                _onEvent?.Invoke(this, EventType.MOVE_END, eventData, 0f);
                _moveActive = false;
                _longClickDetected = false;
            }
            else
            {
                if (_moveActive)
                {
                    _onEvent?.Invoke(this, EventType.MOVE_END, eventData, 0f);
                    _moveActive = false;
                    return;
                }

                // A drag, or a long press without a move, consumes the release, so no CLICK is
                // sent.
                if (_draggingDetected || _longClickDetected)
                {
                    return;
                }
                _onEvent?.Invoke(this, EventType.CLICK, eventData, 0f);
                // Cleared only after a click; the other paths keep it until the next press.
                _lastPointerEventData = null;
            }
        }
        #endregion
    }
}
