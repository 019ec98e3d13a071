/*
 * Logs a line to the console for each pointer down, up and click, selection change and drag phase
 * that the event system delivers to this object. This makes the order of input events on a UI
 * element visible.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class InputDebugProbe : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, ISelectHandler, IDeselectHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public TMP_InputField input;

    /// <summary>
    /// Each handler ignores its event data and logs only the event name.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData) { Debug.Log("PointerDown"); }
    public void OnPointerUp(PointerEventData eventData) { Debug.Log("PointerUp"); }
    public void OnPointerClick(PointerEventData eventData) { Debug.Log("PointerClick"); }
    public void OnSelect(BaseEventData eventData) { Debug.Log("Select"); }
    public void OnDeselect(BaseEventData eventData) { Debug.Log("Deselect"); }
    public void OnBeginDrag(PointerEventData eventData) { Debug.Log("BeginDrag"); }
    public void OnDrag(PointerEventData eventData) { Debug.Log("Drag"); }
    public void OnEndDrag(PointerEventData eventData) { Debug.Log("EndDrag"); }
}
