using System;
using UnityEngine;

namespace ExternalTools.Common.Tools {
	/// <summary>
    /// Static class that provides useful methods for using the Rect class.
    /// </summary>
    public static class UtilsRect {
        /// <summary>
        /// Returns a rectangle that minimally encloses provided points.
        /// </summary>
        /// <param name="points">Set of points to enclose.</param>
        /// <returns>Enclosing rectangle.</returns>
        public static Rect EnglobingRect(Vector2[] points) {
            // The bounds start at ±Infinity so the first point sets them. An empty array leaves
            // the position at Infinity and the size at -Infinity. Example: (1,2) and (4,0) give
            // Rect(1, 0, 3, 2).
            float xmin = Mathf.Infinity, ymin = Mathf.Infinity, xmax = -Mathf.Infinity, ymax = -Mathf.Infinity;
            for (int i = 0; i < points.Length; i++) {
                if (points[i].x < xmin) xmin = points[i].x;
                if (points[i].x > xmax) xmax = points[i].x;

                if (points[i].y < ymin) ymin = points[i].y;
                if (points[i].y > ymax) ymax = points[i].y;
            }

            return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        }

        /// <summary>
        /// Retourne un nouvel objet Rect tout en gardant une proportion fixe dépendante de l'argument ratio.
        /// </summary>
        /// <param name="rectangle">Le rectangle base que l'on va prendre pour se fitter en proportion.</param>
        /// <param name="ratio">La nouvelle proportion des côtés du rectangle, calculée comme la valeur absolue de x / y.</param>
        public static Rect FitInRectWithRatio(Rect rectangle, Vector2 ratio)
            => FitInRectWithRatio(rectangle, Mathf.Abs(ratio.x / ratio.y));

        /// <summary>
        /// Retourne un nouvel objet Rect tout en gardant une proportion fixe dépendante de l'argument ratio.
        /// </summary>
        /// <param name="rectangle">Le rectangle base que l'on va prendre pour se fitter en proportion.</param>
        /// <param name="ratio">La nouvelle proportion des côtés du rectangle. Cette valeur sera utilisée telle quelle.</param>
        public static Rect FitInRectWithRatio(Rect rectangle, float ratio) {
            // The result keeps the centre and shrinks only one side, so it always fits inside the
            // input. Example: 200x100 (ratio 2) at ratio 1 gives width 100 with x moved by 50.
            // 100x200 at ratio 1 gives height 100 with y moved by 50.
            float ratioActuel = Mathf.Abs(rectangle.size.x / rectangle.size.y);
            // This is an exact float comparison, so a nearly equal ratio still goes through the
            // resize with a tiny delta.
            if (ratioActuel == ratio) return rectangle;

            float newW, deltaW;

            // Le rectangle actuel est plus large que la nouvelle proportion. Il faut donc le réduire en largeur.
            if (ratioActuel > ratio) {
                // On calcule la nouvelle largeur (en utilisant la formule de calculer l'une des échelles selon le rapport de l'autre multiplié par le rapport cible).
                newW = (rectangle.width * ratio) / ratioActuel;

                // On calcule la delta de largeur entre l'ancienne et la nouvelle (pour centrer ensuite).
                deltaW = rectangle.width - newW;
                return new Rect(rectangle.x + deltaW * 0.5f, rectangle.y, newW, rectangle.height);
            }

            // Le rectangle actuel est plus haut que la nouvelle proportion. Il faut donc le réduire en hauteur.
            var newH = (rectangle.height * ratioActuel) / ratio;

            // On calcule la delta de hauteur entre l'ancienne et la nouvelle (pour centrer ensuite).
            var deltaH = rectangle.height - newH;
            return new Rect(rectangle.x, rectangle.y + deltaH * 0.5f, rectangle.width, newH);
        }

        /// <summary>
        /// Both corners are tested with Rect.Contains, whose max edge is exclusive. A rect that
        /// touches the outer max edge, or equals the outer rect, is therefore not contained.
        /// </summary>
        public static bool Contains(this Rect rect, Rect rectangle) => Contains(rect, rectangle, false);
        public static bool Contains(this Rect rect, Rect rectangle, bool allowInverse)
            => rect.Contains(rectangle.min, allowInverse) && rect.Contains(rectangle.max, allowInverse);
    }
}
