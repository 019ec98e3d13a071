/*
 * Decides, gesture by gesture, whether pointer events go to the input field or to the nearest
 * parent that handles the same event. An unfocused field under a drag receiver holds back its
 * press. If the pointer moves beyond a tap slop, the gesture is forwarded as a drag; otherwise the
 * click replays press, release and click into the field. A focused field keeps its own drags
 * unless it is single-line and the movement is mostly vertical.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// TMP_InputField that, when clicked while another element (e.g. a parent ScrollRect) handles drags,
/// forwards drag events to that handler so it can pan, while a tap still focuses the input.
/// </summary>
public class SkinnedInputField : TMP_InputField, IInitializePotentialDragHandler
{
    /// <summary>
    /// The tap slop is 0.12 inch converted with the screen DPI, for example 19.2 px at 160 DPI;
    /// when the DPI is reported as 0, it falls back to 30 px.
    /// </summary>
    private const float TapSlopInches = 0.12f;
    private const float TapSlopFallbackPx = 30f;

    GameObject _parentDragTarget;
    bool _deferredPress;
    bool _forwardingDrag;
    bool _movedBeyondTapSlop;

    public override void OnPointerDown(PointerEventData eventData)
    {
        _forwardingDrag = false;
        _movedBeyondTapSlop = false;
        // State from the previous gesture is reset on every press.
        _parentDragTarget = FindParentHandler<IDragHandler>();
        // When the field is unfocused and a parent drag receiver exists, the press is held back,
        // so a swipe across the field scrolls the parent instead of focusing the field.
        _deferredPress = !isFocused && _parentDragTarget != null;
        if (_deferredPress)
            return; // Wait for the drag to start or the click to fire

        base.OnPointerDown(eventData);
    }

    public void OnInitializePotentialDrag(PointerEventData eventData)
    {
        // The parent prepares for a possible drag as if it had been pressed directly; with no such
        // parent, nothing happens.
        var scrollRect = FindParentHandler<IInitializePotentialDragHandler>();
        if (scrollRect != null)
        {
            ExecuteEvents.Execute(scrollRect, eventData, ExecuteEvents.initializePotentialDrag);
            return;
        }
    }

    public override void OnBeginDrag(PointerEventData eventData)
    {
        // The decision is made once at drag start and kept until OnEndDrag, so a gesture never
        // switches target halfway through.
        _forwardingDrag = ShouldForwardDrag(eventData);
        if (_forwardingDrag)
        {
            var scrollRect = FindParentHandler<IBeginDragHandler>();
            if (scrollRect != null)
                ExecuteEvents.Execute(scrollRect, eventData, ExecuteEvents.beginDragHandler);

            return;
        }

        base.OnBeginDrag(eventData);
    }

    public override void OnDrag(PointerEventData eventData)
    {
        // Squared lengths are compared to avoid a square root, and once the flag is set it stays
        // set for the rest of the gesture.
        if ((eventData.position - eventData.pressPosition).sqrMagnitude > TapSlopPx() * TapSlopPx())
            _movedBeyondTapSlop = true;

        if (_forwardingDrag)
        {
            var scrollRect = FindParentHandler<IDragHandler>();
            if (scrollRect != null)
                ExecuteEvents.Execute(scrollRect, eventData, ExecuteEvents.dragHandler);

            return;
        }

        base.OnDrag(eventData);
    }

    public override void OnEndDrag(PointerEventData eventData)
    {
        if (_forwardingDrag)
        {
            _forwardingDrag = false;
            var scrollRect = FindParentHandler<IEndDragHandler>();
            if (scrollRect != null)
                ExecuteEvents.Execute(scrollRect, eventData, ExecuteEvents.endDragHandler);

            return;
        }

        base.OnEndDrag(eventData);
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        if (!_deferredPress)
        {
            base.OnPointerClick(eventData);
            return;
        }

        _deferredPress = false;
        if (_movedBeyondTapSlop || !IsActive() || !IsInteractable())
            return; // Was a drag/scroll gesture, not a tap

        // The withheld press and release are replayed before the click so the base field focuses
        // just as it would on a normal tap.
        base.OnPointerDown(eventData);
        base.OnPointerUp(eventData);
        base.OnPointerClick(eventData);
    }

    public override void OnScroll(PointerEventData eventData)
    {
        // A focused multiline field scrolls its own text; otherwise the scroll goes to the parent
        if (isFocused && multiLine)
        {
            base.OnScroll(eventData);
            return;
        }

        GameObject scrollRect = FindParentHandler<IScrollHandler>();
        if (scrollRect != null)
        {
            ExecuteEvents.Execute(scrollRect, eventData, ExecuteEvents.scrollHandler);
            return;
        }

        // With no parent scroll receiver, the field handles the scroll itself.
        base.OnScroll(eventData);
    }

    bool ShouldForwardDrag(PointerEventData eventData)
    {
        if (FindParentHandler<IDragHandler>() == null)
            return false; // No parent or drag receiver to forward to

        if (!isFocused)
            return true;

        if (multiLine)
            return false; // A multiline field's own scroll view keeps scrolling text

        // For example, a delta of (10, 25) is forwarded to the parent, while (25, 10) stays with
        // the field.
        Vector2 delta = eventData.position - eventData.pressPosition;
        return Mathf.Abs(delta.y) > Mathf.Abs(delta.x);
    }

    GameObject FindParentHandler<T>() where T : IEventSystemHandler
    {
        // The search starts at the parent so the field's own handlers are never returned.
        // GetEventHandler walks up to the first object that handles T.
        Transform parent = transform.parent;
        if (parent == null)
            return null;

        return ExecuteEvents.GetEventHandler<T>(parent.gameObject);
    }

    static float TapSlopPx()
    {
        return Screen.dpi > 0f ? Screen.dpi * TapSlopInches : TapSlopFallbackPx;
    }
}
