/*
 * Shows _objectToHide only while the watched rect is at least _minWidth by _minHeight, so with
 * minimums of 200 by 100 a rect of 180 by 300 hides it. The check runs on enable, on this object's
 * own size changes, and on CheckVisibility.
 */
using UnityEngine;

public class VisibilityPartFromSize : MonoBehaviour
{
    [SerializeField] private GameObject _objectToHide;
    [SerializeField] private RectTransform _rtToCheckSize;
    [SerializeField] private float _minWidth;
    [SerializeField] private float _minHeight;

    private Vector2 _lastSize = Vector2.zero;

    public void CheckVisibility()
    {
        UpdateVisibility();
    }

    private void UpdateVisibility()
    {
        if (_rtToCheckSize != null && _objectToHide != null)
        {
            _lastSize = _rtToCheckSize.rect.size;
            _objectToHide.SetActive(_lastSize.x >= _minWidth && _lastSize.y >= _minHeight);
        }
    }

    void OnEnable()
    {
        UpdateVisibility();
    }
    
    void OnRectTransformDimensionsChange()
    {
        UpdateVisibility();
    }
}
