/*
 * Resizes a UI RectTransform so that, along the chosen axes, it covers the whole area of its
 * Canvas even when its own parent is smaller or offset. Apply converts the canvas's world corners
 * into anchor fractions of the parent and then zeroes the offsets. It runs in Start, runs again
 * every LateUpdate when _continuous is set, and runs in edit mode too.
 */
using UnityEngine;

/// <summary>
/// Stretches a panel to the area covered by the canvas
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(RectTransform))]
public class StretchToCanvas : MonoBehaviour
{
    [System.Flags]
    public enum Axis
    {
        None = 0,
        X    = 1 << 0,
        Y    = 1 << 1,
        Both = X | Y
    }

    [SerializeField] private Axis _axes = Axis.Both;

    private RectTransform _rt;
    private RectTransform _canvasRT;


    private void Awake()
    {
        _rt = transform as RectTransform;
        var canvas = GetComponentInParent<Canvas>();
        if (canvas != null)
        {
            _canvasRT = canvas.GetComponent<RectTransform>();
        }
    }
    
    private void Start()
    {
        Apply();
    }

    private void LateUpdate()
    {
        if (_continuous)
        {
            Apply();
        }
    }

    [SerializeField] private bool _continuous       = false;
    [SerializeField] private bool _sendBehindSiblings = false;

    private bool _sentBehind = false;

    /// <summary>
    /// Re-resolves the references if Awake has not set them, and stops when a reference, the parent
    /// rect or a selected axis is missing.
    /// </summary>
    private void Apply()
    {
        if (_rt == null)
        {
            _rt = transform as RectTransform;
        }
        
        if (_canvasRT == null)
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                _canvasRT = canvas.GetComponent<RectTransform>();
            }
        }
        
        if (_rt == null || _canvasRT == null) return;

        var parentRT = _rt.parent as RectTransform;
        if (parentRT == null) return;

        if (_axes == Axis.None) return;

        var corners      = new Vector3[4];
        var parentCorners= new Vector3[4];

        _canvasRT.GetWorldCorners(corners);
        parentRT.GetWorldCorners(parentCorners);

        var canvasBL    = corners[0];
        var canvasTR    = corners[2];
        var parentBL    = parentCorners[0];
        var parentTR    = parentCorners[2];

        var pWidth  = parentTR.x - parentBL.x;
        var pHeight = parentTR.y - parentBL.y;
        // A parent with no width or height would make the fractions below divide by zero.
        if (pWidth <= 0f || pHeight <= 0f)
        {
            return;
        }

        var anchorMin = _rt.anchorMin;
        var anchorMax = _rt.anchorMax;

        // Anchors may fall outside 0..1: with the parent spanning x 100 to 500 and the canvas 0 to
        // 800, anchorMin.x = (0 - 100) / 400 = -0.25 and anchorMax.x = (800 - 100) / 400 = 1.75.
        if ((_axes & Axis.X) != 0)
        {
            anchorMin.x = (canvasBL.x - parentBL.x) / pWidth;
            anchorMax.x = (canvasTR.x - parentBL.x) / pWidth;
        }

        if ((_axes & Axis.Y) != 0)
        {
            anchorMin.y = (canvasBL.y - parentBL.y) / pHeight;
            anchorMax.y = (canvasTR.y - parentBL.y) / pHeight;
        }

        _rt.anchorMin = anchorMin;
        _rt.anchorMax = anchorMax;

        var size = _rt.sizeDelta;
        var pos  = _rt.anchoredPosition;

        // Zero offsets put the rect edges on the anchors, that is, on the canvas edges.
        if ((_axes & Axis.X) != 0)
        {
            size.x = 0f;
            pos.x  = 0f;
        }
        if ((_axes & Axis.Y) != 0)
        {
            size.y = 0f;
            pos.y  = 0f;
        }

        _rt.sizeDelta       = size;
        _rt.anchoredPosition = pos;

        // Moved to the first sibling once so that the other siblings draw over it.
        if (_sendBehindSiblings && _sentBehind == false)
        {
            _rt.SetSiblingIndex(0);
            _sentBehind = true;
        }
    }
}
