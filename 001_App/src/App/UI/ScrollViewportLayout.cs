using System;
using UnityEngine;
using UnityEngine.UI;

namespace App.UI
{
    // Conservation de la position de défilement pour les *LayoutGroup placés
    // sur le viewport d'une ScrollRect.
    // Sur chaque axe défilant, l'anchoredPosition du contenu est ramenée à sa
    // valeur d'avant le rangement, corrigée du changement de taille pour
    // garder fixes les bords gauche et haut du contenu. Limité au viewport des
    // ScrollRect, pour ne jamais toucher au contenu ordinaire des listes.
    public static class ScrollViewportLayout
    {
        public static void KeepScroll(LayoutGroup group, Action layout)
        {
            ScrollRect scrollRect = group.GetComponentInParent<ScrollRect>();
            // The position is only kept when this group is the ScrollRect's own viewport. Anywhere
            // else the layout runs normally.
            RectTransform content = (scrollRect != null && scrollRect.viewport == group.transform)
                ? scrollRect.content
                : null;
            if (content == null)
            {
                layout();
                return;
            }

            // Pivot, position and size are captured before layout runs, because layout can change
            // all of them.
            Vector2 pivot = content.pivot;
            Vector2 before = content.anchoredPosition;
            Rect beforeRect = content.rect;
            layout();
            Vector2 after = content.anchoredPosition;
            Rect afterRect = content.rect;

            // Les axes non défilants gardent la position issue du rangement.
            float x = scrollRect.horizontal
                ? before.x + pivot.x * (afterRect.width - beforeRect.width)
                : after.x;
            // On the x axis the left edge stays fixed. Example: with pivot.x 0.5, growing 100 wide
            // shifts x by +50. On the y axis the top edge stays fixed. Example: with pivot.y 0,
            // growing 100 high shifts y by -100.
            float y = scrollRect.vertical
                ? before.y - (1f - pivot.y) * (afterRect.height - beforeRect.height)
                : after.y;
            content.anchoredPosition = new Vector2(x, y);
        }
    }
}
