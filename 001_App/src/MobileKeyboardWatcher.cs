using System;
using UnityEngine;

/// Trouve la hauteur du soft keyboard (IME) en pixels de l'écran utilisable
/// par Unity.
///
/// Usage :
///   MobileKeyboardWatcher.OnChanged += (heightPx, visible) => { ... };
///   var h = MobileKeyboardWatcher.Height; // poll continu (0 si caché)
public class MobileKeyboardWatcher : MonoBehaviour
{
    static int WindowHeightPx;

    public static int  KeyboardHeightPx { get; private set; }
    public static bool IsVisible        { get; private set; }
    public static event Action<int, bool> OnChanged;
    public static float Height
    {
        get
        {
            // The native height is converted only when both values are positive.
            float h = KeyboardHeightPx;
            // La hauteur native est en pixels physiques —
            // il faut la reconvertir dans les pixels écran de Unity.
            if (h > 0f && WindowHeightPx > 0)
                h *= (float)Screen.height / (float)WindowHeightPx;

            // TouchScreenKeyboard.area reflète l'emprise réelle du clavier à
            // l'écran indépendamment du resize de la scène, donc on prend le
            // max des deux sources.
            if (TouchScreenKeyboard.visible)
                h = Mathf.Max(h, TouchScreenKeyboard.area.height);

            return h;
        }
    }

    /// <summary>
    /// Kept across scene loads so the static state outlives any one scene.
    /// </summary>
    void Awake() => DontDestroyOnLoad(gameObject);

    void Update()
    {
    }

    static void MaybePublish(int newHeightPx, bool newVisible, int epsPx)
    {
        // A height change within the tolerance (at least 1 px) with no visibility change is not
        // published.
        if (Mathf.Abs(newHeightPx - KeyboardHeightPx) <= Mathf.Max(1, epsPx)
            && newVisible == IsVisible) return;
        KeyboardHeightPx = newHeightPx;
        IsVisible        = newVisible;
        OnChanged?.Invoke(KeyboardHeightPx, IsVisible);
    }

    [Range(0f, 0.4f), Tooltip("Threshold (fraction of screen) to tell keyboard from system bars (fallback pre-API30).")]
    public float visibleThreshold = 0.15f;

    [Tooltip("Tolerance (px) to avoid spamming OnChanged.")]
    public int changeEpsilonPx = 2;
}
