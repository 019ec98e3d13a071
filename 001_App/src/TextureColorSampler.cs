using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Samples the pixel under the pointer from the RawImage texture or the Image sprite. It then
/// updates the optional preview, crosshair and hex text, and raises OnPicked.
/// </summary>
public class TextureColorSampler : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    // --------------------------- Inputs -------------
    [Header("Inputs")]
    public RawImage rawImage;     // Use ONE of these
    public Image spriteImage;     // If you use Image+Sprite instead

    // --------------------------- Output -------------
    [Header("Outputs")]
    public Image preview;         // optional circle preview (tints to sampled)
    public RectTransform crosshair; // optional visual cursor
    public Text hexText;          // optional "#RRGGBBAA" readout

    [Header("Scroll To Block")]
    public ScrollRect scrollToBlock; // Optional: Disables this while dragging on the picker to enable scroll to block

    public Action<Color, string> OnPicked;

    public void OnPointerDown(PointerEventData e)
    {
        Sample(e);
    }

    public void OnDrag(PointerEventData e)
    {
        if (continuous) Sample(e);
    }

    public void OnPointerUp(PointerEventData e)
    {
        ReleaseScroll();
    }

    public void Sample(PointerEventData e)
    {
        // Pointers outside the target rect, or with neither rawImage nor spriteImage set, produce
        // no sample.
        if (!TryMapPointerToUV(e, out var uv, out var localPos, out var rect)) return;

        Texture2D tex = null;
        // RawImage stores a Texture (not an atlas). If it's an Atlas (Texture2DArray), you'll need a different approach.
        if (rawImage && rawImage.texture is Texture2D t2d)
        {
            tex = t2d;
        }
        else if (spriteImage && spriteImage.sprite && spriteImage.sprite.texture)
        {
            tex = spriteImage.sprite.texture;
        }

        if (!tex) return;

        int px, py;
        if (spriteImage && spriteImage.sprite)
        {
            // Map into the sprite's rect inside the atlas
            var tr = spriteImage.sprite.textureRect; // pixel rect in atlas
            // Lerping to xMax - 1 keeps uv 1 on the sprite's last pixel. Example: textureRect x
            // 64..128 and uv.x 0.25 give 64 + 0.25 * 63 = 79.75, which rounds to 80.
            px = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(tr.xMin, tr.xMax - 1, uv.x)), 0, tex.width - 1);
            py = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(tr.yMin, tr.yMax - 1, uv.y)), 0, tex.height - 1);
        }
        else
        {
            // Regular texture
            px = Mathf.Clamp(Mathf.RoundToInt(uv.x * (tex.width - 1)), 0, tex.width - 1);
            // Scaling by size - 1 maps uv 1 to the last pixel, so width 256 gives 255.
            py = Mathf.Clamp(Mathf.RoundToInt(uv.y * (tex.height - 1)), 0, tex.height - 1);
        }

        // GetPixel needs a CPU-readable texture with Read/Write enabled.
        var col = tex.GetPixel(px, py);

        // Reject clicks on transparent pixels (great for stickers & shapes)
        if (clampToOpaqueSprite && col.a <= 0.001f) return;

        // Visuals
        if (preview) preview.color = col;
        // localPos is measured from the target rect's pivot.
        if (crosshair) crosshair.anchoredPosition = localPos;

        // Transparent rejects return before this point, so they change no visuals, leave scrolling
        // enabled and raise no OnPicked.
        string hex = ColorUtility.ToHtmlStringRGBA(col);
        if (hexText) hexText.text = "#" + hex;

        // Signal
        if (scrollToBlock != null)
            scrollToBlock.enabled = false;
        // scrollToBlock, disabled above, is re-enabled only by OnPointerUp.
        OnPicked?.Invoke(col, "#" + hex);
    }
    private void ReleaseScroll()
    {
        if (scrollToBlock != null)
            scrollToBlock.enabled = true;
    }
    private bool TryMapPointerToUV(
        PointerEventData e,
        out Vector2 uv,
        out Vector2 localPos,
        out Rect rect)
    {
        uv = default;
        localPos = default;
        rect = default;
        RectTransform targetRect = null;
        if (rawImage) targetRect = rawImage.rectTransform;
        else if (spriteImage) targetRect = spriteImage.rectTransform;
        if (!targetRect) return false;

        // Local position inside the RawImage/Image rect (pixels, origin is pivot)
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                targetRect, e.position, e.pressEventCamera, out localPos))
            return false;

        rect = targetRect.rect;
        // The bounds are inclusive, so points exactly on an edge still sample and map to uv 0 or
        // 1.
        if (localPos.x < rect.xMin || localPos.x > rect.xMax ||
            localPos.y < rect.yMin || localPos.y > rect.yMax)
            return false; // click outside the control

        // Convert local position to [0..1]
        float u = Mathf.InverseLerp(rect.xMin, rect.xMax, localPos.x);
        float v = Mathf.InverseLerp(rect.yMin, rect.yMax, localPos.y);
        uv = new Vector2(u, v);
        return true;
    }

    // ----------------------- Utility / sugar -------------

    public static void RGBToHSV(Color c, out float h, out float s, out float v)
    {
        Color.RGBToHSV(c, out h, out s, out v);
    }

    public static Color HSVToRGB(float h, float s, float v, float a = 1f)
    {
        var c = Color.HSVToRGB(h, s, v);
        // Color.HSVToRGB yields alpha 1, so the requested alpha is applied afterwards.
        c.a = a; return c;
    }

    // Optional: convenience for copying hex to clipboard via a button
    public void CopyLastToClipboard()
    {
        // Copies the preview tint, which is the last accepted sample, and does nothing without a
        // preview.
        if (preview)
            GUIUtility.systemCopyBuffer = "#" + ColorUtility.ToHtmlStringRGBA(preview.color);
    }

    [Header("Settings")]
    public bool clampToOpaqueSprite = true;
    public bool continuous = true; // drag to re-sample
}
