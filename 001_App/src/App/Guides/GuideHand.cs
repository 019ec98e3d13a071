/*
 * Shows a looping tap hand at a target point. Create loads the sprite and builds a hidden,
 * non-clickable Image pivoted on the fingertip; it returns null when the sprite is missing, so
 * callers must check. Show stores the tip and direction, rotates the hand, activates it and calls
 * LateUpdate at once so the first frame is already placed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace App.Guides
{
    /// <summary>
    /// La main qui guide. La pointe de l'index EST le repère :
    /// l'anchoredPosition transmise est la position de ce pivot.
    /// </summary>
    public class GuideHand : MonoBehaviour
    {
        public const float SIZE = 190f;
        /// <summary>Distance entre le bas du sprite et la pointe de l'index.</summary>
        public static float length => SIZE * TIP_PIVOT.y;
        private const string SPRITE = "Guides/GuideHand";
        private static readonly Vector2 TIP_PIVOT = new Vector2(0.504f, 0.922f);
        private const float TAP_SECONDS = 1.1f;
        private const float TAP_TRAVEL = 16f;

        private Vector2 _tip = Vector2.zero;
        private RectTransform _rect;
        private bool _down;

        public static GuideHand Create(RectTransform parent)
        {
            Sprite sprite = Resources.Load<Sprite>(SPRITE);
            if (sprite == null) return null;
            var go = new GameObject("GuideHand", typeof(RectTransform));
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = TIP_PIVOT;
            rt.sizeDelta = new Vector2(SIZE, SIZE);
            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            GuideHand gh = go.AddComponent<GuideHand>();
            gh._rect = rt;
            go.SetActive(false);
            return gh;
        }

        public void Show(Vector2 tip, bool down)
        {
            _tip = tip;
            _down = down;
            _rect.localRotation = Quaternion.Euler(0, 0, down ? 180f : 0f);
            gameObject.SetActive(true);
            LateUpdate();
        }

        public void Hide() => gameObject.SetActive(false);

        private void LateUpdate()
        {
            // Boucle continue en temps non mis à l'échelle : appui, relâche, petit rebond.
            float phase = (Time.unscaledTime / TAP_SECONDS) % 1f;
            // Each 1.1 s cycle eases press from 0 to 1 over the first 60 %, back to 0 by 85 %,
            // then holds it at 0. At phase 0.3 press is 0.5, giving an 8-unit push.
            float press = phase < 0.6f
                ? Mathf.SmoothStep(0f, 1f, phase / 0.6f)
                : Mathf.SmoothStep(1f, 0f, (phase - 0.6f) / 0.25f);
            // Over the last 15 % the hand shrinks by up to 6 %, at most at phase 0.925.
            float kiss = phase > 0.85f ? 0.06f * Mathf.Sin(Mathf.PI * (phase - 0.85f) / 0.15f) : 0f;
            Vector2 forward = _down ? Vector2.up : Vector2.down; // vers l'objet
            _rect.anchoredPosition = _tip + forward * (TAP_TRAVEL * press);
            _rect.localScale = Vector3.one * (1f - kiss);
        }
    }
}
