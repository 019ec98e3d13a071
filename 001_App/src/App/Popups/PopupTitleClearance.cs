using System.Collections;
using System.Collections.Generic;
using App.UI;
using ExternalTools.Common.UI;
using TMPro;
using UnityEngine;

namespace App.Popups
{
    /// <summary>
    /// Widens a popup's title label margins so the text clears nearby chrome — the HelpBubble (top-left) and the
    /// close button (top-right). Only active obstacles that overlap the title's rows are avoided, and only
    /// along the side the chrome is on.
    /// </summary>
    public class PopupTitleClearance : MonoBehaviour
    {
        private const float MARGIN = 16f; // breathing room between the text edge and each obstacle

        private IEnumerator Start()
        {
            // Wait one frame so the surrounding rects are final.
            yield return null;
            Canvas.ForceUpdateCanvases();
            Apply();
        }

        private void Apply()
        {
            Popup popup = GetComponent<Popup>();
            SkinnedTMProUGUI title = FindTitle();
            if (popup == null || title == null) return;

            RectTransform titleRt = title.rectTransform;
            Rect rect = titleRt.rect;
            Vector4 m = title.margin;

            // left and right are the current text edges in the title's local space; they only ever
            // narrow, never widen.
            float left = rect.xMin + m.x;
            float right = rect.xMax - m.z;
            float panelCenter = PanelCenterX(popup, titleRt);
            Vector3[] corners = new Vector3[4];

            foreach (RectTransform obstacle in FindObstacles(popup))
            {
                // Obstacle corners are converted to the title's local space so they can be
                // compared directly with its rect and margins.
                if (obstacle.IsChildOf(titleRt)) continue; // the title's own chrome is not an obstacle
                obstacle.GetWorldCorners(corners);
                Vector2 min = titleRt.InverseTransformPoint(corners[0]);
                Vector2 max = titleRt.InverseTransformPoint(corners[2]);

                // Only obstacles overlapping the title's vertical band reserve anything.
                if (min.y >= rect.yMax || max.y <= rect.yMin) continue;

                // The side is picked by comparing the obstacle's center with the panel center, not
                // the title's center.
                bool onLeftSide = (min.x + max.x) * 0.5f < panelCenter;
                if (onLeftSide) left = Mathf.Max(left, max.x + MARGIN);
                else right = Mathf.Min(right, min.x - MARGIN);
            }

            // Centered text with chrome on only ONE side: the text block is centered on the panel, so the
            // edge on the chrome side must also move — otherwise the whole block slides off-center. Crop the
            // edge far enough that the block re-centers on the panel (clear of the chrome, still centered).
            if (title.horizontalAlignment == HorizontalAlignmentOptions.Center)
            {
                // Example: center 0, left -100, right 180 gives radius 100, so the edges become
                // -100 and 100. If an obstacle crosses the center, radius is 0 or less and the
                // margins are left as they were.
                float radius = Mathf.Min(panelCenter - left, right - panelCenter);
                if (radius <= 0f) return;
                left = panelCenter - radius;
                right = panelCenter + radius;
            }

            // The margin order is left, top, right, bottom; only left and right change here.
            title.margin = new Vector4(left - rect.xMin, m.y, rect.xMax - right, m.w);
        }

        /// <summary>Finds the popup's title label — the one styled with the Title text style.</summary>
        private SkinnedTMProUGUI FindTitle()
        {
            SkinnedTMProUGUI[] labels = GetComponentsInChildren<SkinnedTMProUGUI>(false);
            foreach (SkinnedTMProUGUI label in labels)
            {
                // Only the first active label with the Title style is adjusted.
                if (label.uiTextStyle == UITextStyleDefinition.TextStyleDefinitions.Title) return label;
            }
            return null;
        }

        /// <summary>The chrome to avoid: the close button plus every HelpBubble / MenuHelpButton that
        /// is active in the hierarchy.</summary>
        private List<RectTransform> FindObstacles(Popup popup)
        {
            List<RectTransform> obstacles = new List<RectTransform>();
            if (popup.closeButton != null && popup.closeButton.gameObject.activeInHierarchy)
                obstacles.Add(popup.closeButton.transform as RectTransform);

            foreach (HelpBubble bubble in GetComponentsInChildren<HelpBubble>(false))
                obstacles.Add(bubble.transform as RectTransform);

            foreach (MenuHelpButton menuHelp in GetComponentsInChildren<MenuHelpButton>(false))
                obstacles.Add(menuHelp.transform as RectTransform);

            return obstacles;
        }

        /// <summary>
        /// X of the text block's horizontal center: the center of the close button's parent when the title
        /// sits inside it, otherwise the center of the title itself.
        /// </summary>
        private float PanelCenterX(Popup popup, RectTransform titleRt)
        {
            RectTransform closeRt = popup.closeButton != null ? popup.closeButton.transform.parent as RectTransform : null;
            // If the title is not under the close button's parent, its own center is used instead.
            if (closeRt == null || !titleRt.IsChildOf(closeRt)) return titleRt.rect.center.x;

            Vector3[] corners = new Vector3[4];
            closeRt.GetWorldCorners(corners);
            Vector3 closeCenter = (corners[0] + corners[2]) * 0.5f;
            return titleRt.InverseTransformPoint(closeCenter).x;
        }
    }
}
