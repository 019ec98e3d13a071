using UnityEngine;

namespace ExternalTools.Common.Animation
{
    public static class UtilsRectTransform
    {
        /// <summary>
        /// The screen rect a RectTransform covers under a Screen Space - Overlay canvas, where world
        /// units are pixels.
        /// </summary>
        public static Rect GetRectTransformToScreenSpace(RectTransform rectTransform)
        {
            Vector2 size = Vector2.Scale(rectTransform.rect.size, rectTransform.lossyScale);
            return new Rect((Vector2)rectTransform.position - Vector2.Scale(size, rectTransform.pivot), size);
        }
    }
}
