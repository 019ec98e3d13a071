/*
 * Shows a popup over a blurred snapshot of the screen and fades it in and out. OnOpenPopup takes
 * the popup's RawImage, adds a transparent CanvasGroup and clones the given material. ShowInternal
 * then waits for the frame to finish, captures the screen, sizes the downsampled render texture
 * with EnsureBlurRT and runs ApplyKawaseBlur once before FadeInEnum raises the alpha. OnClosePopup
 * fades the group out, and Release then frees the textures and destroys the popup's object. The
 * capture, render texture, canvas group and material copy are fields, so they hold the state of
 * one popup at a time.
 */
using UnityEngine;
using System.Collections;
using DG.Tweening;
using UnityEngine.UI;
using App.Popups;

public class BlurManager : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private Material _blurMat;

    /// <summary>
    /// Divisor applied to the screen size for the blur texture; 2 turns a 1920x1080 capture into
    /// 960x540.
    /// </summary>
    [SerializeField] private int _downsample = 2;
    [SerializeField] private int _iterations = 4;

    [Header("Timing")]
    [SerializeField] private float _fadeDuration = 0.30f;
    [SerializeField] private float _blurMax = 4.0f;

    private RenderTexture _blurRT;
    private Texture2D _screenshot;
    private CanvasGroup _cg;
    private RawImage _bkgRaw;
    private Material _ownedMat;

    public void OnOpenPopup(Popup popup, Material blurMat)
    {
        _bkgRaw = popup.rawBkg;
        _cg = popup.gameObject.AddComponent<CanvasGroup>();
        // Starting at zero keeps the popup itself out of the screen capture taken in ShowInternal.
        _cg.alpha = 0f;

        // The copy is the one blurred with and destroyed in OnDestroy, so _Offset changes do not
        // touch the material passed in.
        _blurMat = new Material(blurMat);
        _ownedMat = _blurMat;

        StartCoroutine(ShowInternal());
    }

    public void OnClosePopup()
    {
        StartCoroutine(HideInternal());
    }

    private IEnumerator ShowInternal()
    {
        // Waiting one frame and then until end of frame lets the screen finish rendering before it
        // is captured.
        yield return null;
        yield return new WaitForEndOfFrame();

        _screenshot = Application.isEditor ? null : ScreenCapture.CaptureScreenshotAsTexture();
        if (_screenshot == null)
        {
            // Editor fallback: no blur texture available in Play Mode, but popup must still appear.
            if (_bkgRaw != null)
            {
                _bkgRaw.texture = null;
                // With no capture, the background becomes a 45% black tint instead of a blurred
                // image.
                _bkgRaw.color = new Color(0f, 0f, 0f, 0.45f);
            }
            yield return FadeInNoBlurEnum(_fadeDuration);
            yield break;
        }

        EnsureBlurRT(_screenshot.width, _screenshot.height);
        // The blur is computed once before the fade; only the canvas alpha animates, and the blur
        // strength stays at blurMaxLocal.
        yield return FadeInEnum(_fadeDuration, _blurMax);

        if (_screenshot != null)
        {
            Destroy(_screenshot);
            _screenshot = null;
        }
    }

    private IEnumerator FadeInNoBlurEnum(float duration)
    {
        _cg.alpha = 0f;
        float start = Time.unscaledTime;
        // Unscaled time keeps the fade running while Time.timeScale is zero.
        while (Time.unscaledTime - start < duration)
        {
            _cg.alpha = (Time.unscaledTime - start) / duration;
            yield return null;
        }
        _cg.alpha = 1f;
    }

    private IEnumerator HideInternal()
    {
        // SetUpdate(true) makes the tween ignore time scale, matching the unscaled fade-in.
        yield return _cg.DOFade(0f, _fadeDuration).SetUpdate(true).WaitForCompletion();
        Release();
    }

    private IEnumerator FadeInEnum(float duration, float blurMaxLocal)
    {
        _cg.alpha = 0f;
        ApplyKawaseBlur(_screenshot, _blurRT, _blurMat, _iterations, blurMaxLocal);

        float start = Time.unscaledTime;
        while (Time.unscaledTime - start < duration)
        {
            float t = (Time.unscaledTime - start) / duration;
            _cg.alpha = t;
            yield return null;
        }
        _cg.alpha = 1f;
    }
    
    void ApplyKawaseBlur(Texture source, RenderTexture target, Material kawaseMat, int iterations, float maxOffset)
    {
        int w = target.width;
        int h = target.height;

        var rt1 = RenderTexture.GetTemporary(w, h, 0, target.format);
        var rt2 = RenderTexture.GetTemporary(w, h, 0, target.format);
        rt1.filterMode = FilterMode.Bilinear; rt2.filterMode = FilterMode.Bilinear;
        rt1.wrapMode = TextureWrapMode.Clamp; rt2.wrapMode = TextureWrapMode.Clamp;

        // Offsets grow linearly up to maxOffset: with 4 iterations and 4.0, the passes use 1, 2, 3
        // and 4.
        float step = Mathf.Max(0f, maxOffset / Mathf.Max(1, iterations));

        kawaseMat.SetFloat("_Offset", step);
        Graphics.Blit(source, rt1, kawaseMat);

        for (int i = 1; i < iterations; i++)
        {
            float offset = step * (i + 1);
            kawaseMat.SetFloat("_Offset", offset);
            // Passes ping-pong between the two temporaries: after the first pass into rt1, odd i
            // read rt1 and write rt2, so an odd iteration count ends in rt1 and an even one in
            // rt2.
            RenderTexture src = (i % 2 == 1) ? rt1 : rt2;
            RenderTexture dst = (i % 2 == 1) ? rt2 : rt1;
            Graphics.Blit(src, dst, kawaseMat);
        }

        Graphics.Blit((iterations % 2 == 1) ? rt1 : rt2, target);

        RenderTexture.ReleaseTemporary(rt1);
        RenderTexture.ReleaseTemporary(rt2);
    }

    private void EnsureBlurRT(int w, int h)
    {
        int rtW = Mathf.Max(1, w / _downsample);
        int rtH = Mathf.Max(1, h / _downsample);
        if (_blurRT && _blurRT.width == rtW && _blurRT.height == rtH) return;

        ReleaseBlurRT();
        _blurRT = new RenderTexture(rtW, rtH, 0, RenderTextureFormat.ARGB32)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            name = "TransitionBlurRT"
        };
        _blurRT.Create();

        // The background gets the texture and full alpha only when a new texture is created; a
        // matching size keeps the existing one.
        _bkgRaw.texture = _blurRT;
        var c = _bkgRaw.color;
        c.a = 1f;
        _bkgRaw.color = c;
    }

    private void ReleaseBlurRT()
    {
        if (_blurRT)
        {
            _blurRT.Release();
            Destroy(_blurRT);
            _blurRT = null;
        }   
    }
    
    // ---------------- Cleanup ----------------
    void Release()
    {
        HideAndCleanup();
        if (_screenshot)
        {
            Destroy(_screenshot);
        }

        _screenshot = null;

        if (_cg)
        {
            // The canvas group sits on the popup object, so this destroys the whole popup.
            Destroy(_cg.gameObject);
        }
    }

    private void HideAndCleanup()
    {
        if (_screenshot)
        {
            Destroy(_screenshot);
            _screenshot = null;
        }

        ReleaseBlurRT();
    }

    private void Awake()
    {
    }

    private void OnDestroy()
    {
        _cg.DOKill();
        Release();
        if (_ownedMat != null) { Destroy(_ownedMat); _ownedMat = null; }
    }
}
