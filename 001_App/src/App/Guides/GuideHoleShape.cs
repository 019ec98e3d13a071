/*
 * Draws the rounded corners and outline of a rectangular cut-out in a dimming layer. Create adds a
 * full-stretch child at a chosen sibling index. Build gives it four simple Images that share one
 * generated fillet sprite, plus a sliced Image with a generated ring sprite; both sprites are made
 * once and kept statically for all instances. Set takes the hole in the parent's rect coordinates.
 * It fills each inner hole corner with dim colour so the square corners read as rounded, then fits
 * the outline to the hole.
 */
using UnityEngine;
using UnityEngine.UI;

namespace App.Guides
{
    /// <summary>
    /// Trou du guide : quatre coins arrondis (fillets) de la couleur du voile et un
    /// contour 9-slice, dessinés en code avec un anti-aliasing doux.
    /// </summary>
    public class GuideHoleShape : MonoBehaviour
    {
        public const float RADIUS = 28f;
        private const int SUPERSAMPLE = 4;
        private const float RING_THICKNESS = 6f;

        private static Sprite _filletSprite;
        private static Sprite _ringSprite;

        private readonly Image[] _fillets = new Image[4];
        private Image _ring;
        private RectTransform _root;

        public static GuideHoleShape Create(RectTransform parent, int siblingIndex)
        {
            var go = new GameObject("GuideHoleShape", typeof(RectTransform));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.SetSiblingIndex(siblingIndex);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            GuideHoleShape s = go.AddComponent<GuideHoleShape>();
            s.Build(parent);
            return s;
        }

        /// <summary>Reçoit le hole/dim/outline du GuideOverlay — aucun état propre.</summary>
        public void Set(Rect hole, bool visible, Color dim, Color outline)
        {
            // When hidden, every part goes inactive and nothing else is updated.
            gameObject.SetActive(visible);
            if (!visible) return;

            // For example, a 40 × 100 hole gets r = 20.
            float r = Mathf.Min(new[]{ RADIUS, hole.width * 0.5f, hole.height * 0.5f }); // jamais deux arrondis qui se mangent
            Vector2 half = _root.rect.center;
            Vector2[] corners =
            {
                new Vector2(hole.xMin, hole.yMin), new Vector2(hole.xMax, hole.yMin),
                new Vector2(hole.xMin, hole.yMax), new Vector2(hole.xMax, hole.yMax)
            };
            for (int i = 0; i < 4; i++)
            {
                // Indices 0 to 3 are bottom-left, bottom-right, top-left and top-right. The sign
                // mirrors the shared sprite through negative scale and moves its centre r/2 into
                // the hole; top-right uses (-1, -1).
                Vector2 sign = new Vector2(i % 2 == 0 ? 1f : -1f, i < 2 ? 1f : -1f);
                RectTransform frt = _fillets[i].rectTransform;
                frt.sizeDelta = new Vector2(r, r);
                frt.localScale = new Vector3(sign.x, sign.y, 1f);
                // Subtracting the root rect's centre turns parent rect coordinates into offsets
                // from the centre anchor.
                frt.anchoredPosition = corners[i] + sign * (r * 0.5f) - half;
                _fillets[i].color = dim;
            }

            RectTransform rrt = _ring.rectTransform;
            rrt.anchoredPosition = hole.center - half;
            rrt.sizeDelta = hole.size;
            // Corner size scales with r / RADIUS: r = 14 doubles the multiplier and halves the
            // drawn corners, matching the smaller fillets.
            _ring.pixelsPerUnitMultiplier = RADIUS / Mathf.Max(1f, r);
            _ring.color = outline;
        }

        private void Build(RectTransform parent)
        {
            _root = parent;
            // Generated on the first instance and reused by later ones.
            if (_filletSprite == null) _filletSprite = FilletSprite();
            if (_ringSprite == null) _ringSprite = RingSprite();

            for (int i = 0; i < 4; i++) _fillets[i] = Part("Fillet" + i, _filletSprite, Image.Type.Simple);
            _ring = Part("Outline", _ringSprite, Image.Type.Sliced);
        }

        private Image Part(string name, Sprite sprite, Image.Type type)
        {
            // Le miroir des coins passe par localScale autour du pivot central.
            var go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            Image img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.type = type;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Un seul sprite carré, coin haut-droit évidé en quart de disque anti-aliasé,
        /// miroité à l'affichage pour chacun des quatre coins.</summary>
        private static Sprite FilletSprite()
        {
            // That gives 28 × 4 = 112 pixels, drawn at four times the displayed detail.
            int n = Mathf.RoundToInt(RADIUS * SUPERSAMPLE);
            Texture2D tex = NewTexture(n);
            Color32[] pixels = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // Alpha ramps over one pixel around distance n from the top-right corner. Farther
                // pixels are opaque and nearer ones transparent, which cuts a quarter disc out of
                // that corner.
                float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(n, n));
                pixels[y * n + x] = new Color32(255, 255, 255, (byte)(255 * Mathf.Clamp01(d - n + 0.5f)));
            }
            tex.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU-side copy, so the pixels can't be read
            // back afterwards.
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f),
                                 400f);
        }

        /// <summary>Anneau anti-aliasé sur SES DEUX bords, découpé en 9-slice :
        /// coins arrondis nets, arêtes droites.</summary>
        private static Sprite RingSprite()
        {
            int n = Mathf.RoundToInt(RADIUS * SUPERSAMPLE);
            // 112 - 24 = 88, so the ring is 24 texture pixels thick, or 6 units at the 4× scale.
            float inner = n - RING_THICKNESS * SUPERSAMPLE;
            // 225 is odd, so the texture centre falls exactly on n + 0.5.
            int size = 2 * n + 1;
            Texture2D tex = NewTexture(size);
            Color32[] pixels = new Color32[size * size];
            Vector2 center = new Vector2(n + .5f, n + .5f);
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), center);
                // The product of two one-pixel ramps is opaque only where inner + 0.5 ≤ d ≤ n -
                // 0.5, fading on both edges.
                float a = Mathf.Clamp01(n - d + 0.5f) * Mathf.Clamp01(d - inner + 0.5f);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(255 * a));
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                                 400f, 0, SpriteMeshType.FullRect,
                                 new Vector4(n, n, n, n)); // marges identiques à chaque coin
        }

        private static Texture2D NewTexture(int size)
        {
            // DontSave keeps the texture out of saved scenes and out of
            // Resources.UnloadUnusedAssets, so the static sprites stay valid.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,   // Repeat ferait déborder le bord opposé
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            return tex;
        }
    }
}
