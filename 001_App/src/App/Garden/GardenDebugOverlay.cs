/*
 * Draws rehearsal markers over a garden stage, all inside one full-size child node of the stage
 * root, so Hide removes everything by destroying that node and Show starts by calling Hide before
 * it redraws. For each BirdFlight under the stage it joins every pair of perches with a
 * translucent line and puts a dot on each perch. For each GardenButterfly it shades the
 * butterfly's area and dots its current position. Every point is converted into the overlay's
 * local space, and markers are plain non-raycast UI Images that share one generated disc sprite.
 */
using UnityEngine;
using UnityEngine.UI;

namespace App.Garden
{
    /// <summary>
    /// Rehearsal aids for the debug overlay, drawn with cheap UI primitives so the shipped stage layouts stay untouched.
    /// Two independent layers: each bird's perches and the routes between them, and the roaming area of each butterfly
    /// with its starting point.
    /// </summary>
    public static class GardenDebugOverlay
    {
        /// <summary>
        /// Hide looks this name up with Transform.Find, which only searches direct children of the
        /// stage root, and that is where Show creates the node.
        /// </summary>
        const string NODE_NAME = "__GardenDebugOverlay";

        /// <summary>Perches and the home perch (the first one) get distinct sizes so they read apart.</summary>
        const float PERCH_DOT = 44f;
        const float HOME_DOT = 66f;
        const float ROUTE_THICKNESS = 5f;

        /// <summary>
        /// Birds take colours by index modulo the array length, so a fifth bird reuses the first
        /// colour.
        /// </summary>
        static readonly Color[] s_birdColors =
        {
            new Color(1f,     0.35f, 0.25f),
            new Color(1f,     0.85f, 0.2f),
            new Color(0.3f,   0.85f, 1f),
            new Color(1f,     0.4f,  0.9f),
        };

        /// <summary>
        /// Built on first use and then shared by every dot in every overlay.
        /// </summary>
        static Sprite s_disc;

        public static void Show(RectTransform stageRoot)
        {
            if (stageRoot == null)
            {
                return;
            }

            Hide(stageRoot);

            var overlay = NewNode(NODE_NAME, stageRoot);
            // Stretch anchors with zero offsets make the overlay cover the whole stage, and
            // SetAsLastSibling draws it above the stage art.
            overlay.anchorMin = Vector2.zero;
            overlay.anchorMax = Vector2.one;
            overlay.offsetMin = Vector2.zero;
            overlay.offsetMax = Vector2.zero;
            overlay.SetAsLastSibling();

            // Passing true includes birds on inactive objects, so their routes still show.
            var birds = stageRoot.GetComponentsInChildren<BirdFlight>(true);
            for (int i = 0; i < birds.Length; i++)
            {
                DrawBird(overlay, birds[i], s_birdColors[i % s_birdColors.Length]);
            }

            var butterflies = stageRoot.GetComponentsInChildren<GardenButterfly>(true);
            for (int i = 0; i < butterflies.Length; i++)
            {
                DrawButterfly(overlay, butterflies[i]);
            }
        }

        public static void Hide(RectTransform stageRoot)
        {
            if (stageRoot == null)
            {
                return;
            }

            Transform existing = stageRoot.Find(NODE_NAME);
            if (existing != null)
            {
                Object.Destroy(existing.gameObject);
            }
        }

        static void DrawBird(RectTransform overlay, BirdFlight bird, Color color)
        {
            RectTransform[] perches = bird.Perches;
            if (perches == null || perches.Length == 0)
            {
                return;
            }

            var link = new Color(color.r, color.g, color.b, 0.45f);

            // Each unordered pair is linked once, so n perches give n(n-1)/2 lines; for example, 4
            // perches give 6 lines. Lines are created before dots, so the dots draw on top.
            for (int i = 0; i < perches.Length; i++)
            {
                for (int j = i + 1; j < perches.Length; j++)
                {
                    if (perches[i] != null && perches[j] != null)
                    {
                        DrawLine(overlay, LocalPoint(overlay, perches[i]), LocalPoint(overlay, perches[j]), link);
                    }
                }
            }

            for (int i = 0; i < perches.Length; i++)
            {
                if (perches[i] == null)
                {
                    continue;
                }

                float baseSize = i == 0 ? HOME_DOT : PERCH_DOT;
                // The dot follows the perch's x scale, with a floor of 0.05 so a zero scale still
                // leaves a mark. For example, a home perch at scale 0.5 gets a 33 px dot.
                float size = baseSize * Mathf.Max(0.05f, perches[i].localScale.x);
                DrawDot(overlay, LocalPoint(overlay, perches[i]), size, color);
            }
        }

        static void DrawButterfly(RectTransform overlay, GardenButterfly butterfly)
        {
            Transform container = butterfly.transform.parent;
            if (container == null)
            {
                return;
            }

            // The area is in the parent's local space, so both corners go through world space into
            // overlay space. Abs keeps the size positive if either transform flips an axis.
            Rect area = butterfly.AreaLocal();
            Vector2 a = (Vector2)overlay.InverseTransformPoint(container.TransformPoint(area.min));
            Vector2 b = (Vector2)overlay.InverseTransformPoint(container.TransformPoint(area.max));

            RectTransform fill = NewImage(overlay, new Color(0.35f, 1f, 0.45f, 0.12f), null);
            fill.anchoredPosition = (a + b) * 0.5f;
            fill.sizeDelta = new Vector2(Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));

            DrawDot(overlay, (Vector2)overlay.InverseTransformPoint(butterfly.transform.position), 30f, new Color(0.15f, 0.75f, 0.25f, 0.9f));
        }

        static Vector2 LocalPoint(RectTransform overlay, RectTransform target)
        {
            return (Vector2)overlay.InverseTransformPoint(target.position);
        }

        static void DrawDot(RectTransform overlay, Vector2 pos, float size, Color color)
        {
            RectTransform marker = NewImage(overlay, color, Disc());
            marker.anchoredPosition = pos;
            marker.sizeDelta = new Vector2(size, size);
        }

        static void DrawLine(RectTransform overlay, Vector2 a, Vector2 b, Color color)
        {
            RectTransform line = NewImage(overlay, color, null);
            Vector2 delta = b - a;
            line.anchoredPosition = (a + b) * 0.5f;
            // The line is centred on the midpoint, sized to the distance and rotated by atan2. For
            // example, (0,0) to (100,100) gives a bar about 141 px long at 45°.
            line.sizeDelta = new Vector2(delta.magnitude, ROUTE_THICKNESS);
            line.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        }

        static RectTransform NewImage(RectTransform parent, Color color, Sprite sprite)
        {
            RectTransform rect = NewNode("Marker", parent);
            // Centre anchors measure anchoredPosition from the overlay's centre, the same origin
            // InverseTransformPoint uses under the overlay's default centred pivot.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);

            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // Markers must not catch clicks meant for the stage underneath.
            image.raycastTarget = false;
            return rect;
        }

        static RectTransform NewNode(string name, RectTransform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        static Sprite Disc()
        {
            if (s_disc != null)
            {
                return s_disc;
            }

            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.ARGB32, false);
            var pixels = new Color[size * size];
            // With a radius of 31, alpha is 1 up to distance 31 from the centre and falls to 0 at
            // 32, which gives a one-pixel soft rim. Each distance is sampled at the pixel centre
            // (+0.5).
            float radius = size / 2f - 1f;
            var c = new Vector2(size / 2f, size / 2f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), c);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(radius - d + 1f));
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();

            s_disc = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            return s_disc;
        }
    }
}
