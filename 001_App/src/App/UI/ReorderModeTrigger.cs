using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Unity.Samples.ScreenReader;

namespace App.UI
{
    // Subscribes a tile's SlideableButton to the app-owned reorder
    // interactions. Works on any tile prefab (kanban column header,
    // media tile, ...). The owning list is handed in through Bind.
    //
    // Long pressing the tile toggles reorder mode. SlideableButton's own
    // drag mechanics are disabled (enableLongPressDrag = false) so the
    // prefab's slide setting has no effect.
    [RequireComponent(typeof(SlideableButton))]
    public class ReorderModeTrigger : MonoBehaviour
    {
        private SlideableButton _slideable;
        private ReorderableList _owner;
        private ScrollRect _scrollRect;
        private AccessibleButton _accessible;

        private void Awake()
        {
            _slideable = GetComponent<SlideableButton>();
            // Off so a long press toggles mode rather than dragging the tile.
            _slideable.enableLongPressDrag = false;
            _slideable.SetCallback(OnSlideableEvent);

            // Tiles with their own Selectable are left to it; only the
            // others get a screen-reader entry here.
            if (GetComponent<Selectable>() == null)
            {
                // The screen-reader activation does the same as a long press.
                _accessible = AccessibleElement.Ensure<AccessibleButton>(this);
                _accessible.labelKey = "Accessibility_Reorder";
                _accessible.selected += ToggleMode;
            }
        }

        /// <summary>
        /// Returns false when unbound, so the screen reader knows the selection did nothing.
        /// </summary>
        private bool ToggleMode()
        {
            if (_owner == null)
            {
                return false;
            }
            if (_owner.isReorderMode)
            {
                _owner.Commit();
            }
            else
            {
                _owner.EnterReorderMode();
            }
            return true;
        }

        public void Bind(ReorderableList owner)
        {
            _owner = owner;
        }

        /// Exposes this trigger as a screen-reader entry.
        public void SetAccessibleEntry(bool isEntry)
        {
            if (_accessible != null)
            {
                _accessible.isActive = isEntry;
            }
        }

        private void OnSlideableEvent(SlideableButton sb, SlideableButton.EventType evt, PointerEventData ped, float value)
        {
            if (evt == SlideableButton.EventType.INIT_SCROLL_X || evt == SlideableButton.EventType.INIT_SCROLL_Y || evt == SlideableButton.EventType.SCROLL_X || evt == SlideableButton.EventType.SCROLL_Y)
            {
                ForwardScrollToParent(ped);
            }
            if (evt == SlideableButton.EventType.LONG_CLICK)
            {
                // Replace the button's click action with our own.
                if (ped != null)
                {
                    // Stops the release after the long press from also counting as a click on the
                    // tile.
                    ped.eligibleForClick = false;
                }
                if (_owner != null)
                {
                    if (_owner.isReorderMode)
                    {
                        _owner.Commit();
                    }
                    else
                    {
                        _owner.EnterReorderMode();
                    }
                }
            }
        }

        // SlideableButton's own slide gesture fires INIT_SCROLL_X/Y off whatever
        // drag threshold the prefab sets - often well before Unity's
        // ScrollRect would agree to scroll - while this tile sits on top
        // of, and stops propagation to, the ScrollRect's own drag
        // interception. That tug-of-war blocks page scroll unless the
        // ScrollRect is handed the same gesture directly.
        private void ForwardScrollToParent(PointerEventData ped)
        {
            if (ped == null)
            {
                return;
            }
            if (_scrollRect == null)
            {
                // Looked up once and cached; stays null when there is no ScrollRect parent, and
                // then nothing is forwarded.
                _scrollRect = GetComponentInParent<ScrollRect>();
            }
            if (_scrollRect == null)
            {
                return;
            }
            // Makes the ScrollRect own the rest of this drag, so later drag events go to it rather
            // than the tile.
            ped.pointerDrag = _scrollRect.gameObject;
            ExecuteEvents.Execute<IBeginDragHandler>(_scrollRect.gameObject, ped, ExecuteEvents.beginDragHandler);
        }
    }
}
