/*
 * Switches a CanvasScaler between portrait and landscape reference resolutions and match values
 * according to the screen's aspect. OnEnable and the public Force and Refresh methods apply a
 * state directly. Update polls the screen and reapplies only when the width-greater-than-height
 * result differs from the cached flag. Each application raises onOrientationChanged and rebuilds
 * the listed layouts.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasScaler))]
public class CanvasScalerRotator : MonoBehaviour
{
    [Header("Reference portrait from project")]
    [SerializeField] private Vector2 portraitReferenceResolution = new Vector2(1179, 2556);

    [Header("Landscape settings")]
    [SerializeField] private bool autoSwapLandscapeResolution = true;
    [SerializeField] private Vector2 landscapeReferenceResolution = new Vector2(2556, 1179);
    [SerializeField, Range(0f, 1f)] private float portraitMatch;
    [SerializeField, Range(0f, 1f)] private float landscapeMatch = 0.0f;

    [Header("Behavior")]
    [SerializeField] private bool listenOrientationChanges = true;
    [SerializeField] private RectTransform[] layoutsToRebuild;

    private CanvasScaler _canvasScaler;
    private bool _isLandscape;

    public System.Action<bool> onOrientationChanged;

    private void Awake()
    {
        _canvasScaler = GetComponent<CanvasScaler>();

        // When enabled, the inspector landscape value is replaced by the portrait value with width
        // and height swapped, so 1179x2556 becomes 2556x1179.
        if (autoSwapLandscapeResolution)
        {
            landscapeReferenceResolution = new Vector2(
                portraitReferenceResolution.y,
                portraitReferenceResolution.x
            );
        }
    }

    private void OnEnable()
    {
        bool isLandscapeNow = Screen.width > Screen.height;
        ApplyOrientation(isLandscapeNow, true);
    }

    private void Update()
    {
        if (!listenOrientationChanges)
        {
            return;
        }

        bool isLandscapeNow = Screen.width > Screen.height;
        if (isLandscapeNow != _isLandscape)
        {
            ApplyOrientation(isLandscapeNow, true);
        }
    }

    public void ForcePortrait()
    {
        ApplyOrientation(false, true);
    }

    public void ForceLandscape()
    {
        ApplyOrientation(true, true);
    }

    public void RefreshCurrentOrientation()
    {
        ApplyOrientation(Screen.width > Screen.height, true);
    }

    private void ApplyOrientation(bool isLandscape, bool rebuildLayouts)
    {
        // The flag is cached before the scaler check, so Update stops retriggering even when there
        // is no scaler.
        _isLandscape = isLandscape;

        if (_canvasScaler == null)
            return;

        _canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        _canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;

        if (isLandscape)
        {
            _canvasScaler.referenceResolution = landscapeReferenceResolution;
            _canvasScaler.matchWidthOrHeight = landscapeMatch;
        }
        else
        {
            _canvasScaler.referenceResolution = portraitReferenceResolution;
            _canvasScaler.matchWidthOrHeight = portraitMatch;
        }
        
        // Raised on every application, including OnEnable and the forced calls, not only when the
        // orientation actually changes.
        onOrientationChanged?.Invoke(_isLandscape);

        if (rebuildLayouts)
            RebuildLayouts();
    }

    private void RebuildLayouts()
    {
        // Canvases are flushed before the rebuild so layouts read the new scale, and flushed again
        // afterwards so the rebuilt sizes are applied.
        Canvas.ForceUpdateCanvases();

        if (layoutsToRebuild == null)
            return;

        for (int i = 0; i < layoutsToRebuild.Length; i++)
        {
            RectTransform rt = layoutsToRebuild[i];
            if (rt != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }

        Canvas.ForceUpdateCanvases();
    }
}
