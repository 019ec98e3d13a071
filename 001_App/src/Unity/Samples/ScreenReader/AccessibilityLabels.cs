using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.Samples.ScreenReader
{
    /// <summary>
    /// Resolves a spoken label for an AccessibleElement, in this order:
    ///
    ///   1. a key explicitly set on the element, resolved through the selected language's
    ///      translations, so it is read in the selected language and changes with it;
    ///   2. a runtime label another component set on the element;
    ///   3. the component's own texts, preceded by a caption ending in ':' when one is found;
    ///   4. a key reached by the Sprite name of one of its Images, or of an Image of a
    ///      non-interactive sibling it overlaps;
    ///   5. the text of a non-interactive sibling that overlaps it;
    ///   6. a caption of its row, within its parents;
    ///   7. finally the legacy label, then the element's fallback label.
    /// </summary>
    public static class AccessibilityLabels
    {
        const int k_MaxTexts = 3;

        static CultureInfo s_Culture;

        /// <summary>
        /// The culture of the selected language: en-US for English, fr-FR otherwise.
        /// Built once for each language.
        /// </summary>
        public static CultureInfo culture
        {
            get
            {
                Country current = LanguageManager.instance != null ? LanguageManager.instance.currentLanguage : null;
                string name = current != null && current.m_eLang == SystemLanguage.English ? "en-US" : "fr-FR";
                // The culture is rebuilt only when the language changes, and otherwise reused
                // across calls.
                if (s_Culture == null || s_Culture.Name != name)
                    s_Culture = new CultureInfo(name);
                return s_Culture;
            }
        }

        /// <summary>
        /// A key from the selected language, else the icon labels' fallback for it.
        /// </summary>
        public static string Localize(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;
            // Outside play mode, or before the languages are loaded, only the fallback is used.
            if (Application.isPlaying && L.AvailableLanguages != null && L.HasKey(key))
            {
                string v = L.Get(key);
                // A translation starting with '[[' is taken as unresolved, and the icon labels'
                // fallback is used instead.
                if (!v.StartsWith("[["))
                    return v;
            }
            return AccessibilityIconLabels.GetFallback(key);
        }

        public static string Resolve(AccessibleElement element, bool includeLegacy = true)
        {
            string own = Localize(element.labelKey);
            if (!string.IsNullOrEmpty(own))
                return own;

            // A runtime name another component sets on this element.
            if (!string.IsNullOrEmpty(element.runtimeLabel))
                return element.runtimeLabel;

            string texts = OwnTexts(element);
            // Texts that only repeat the element's value fall through to the other sources, so the
            // value is not spoken as the element's name.
            if (!string.IsNullOrEmpty(texts) && texts != element.value)
            {
                // A panel with its own text is preceded by a caption ending in ':'.
                string row = RowCaption(element, true);
                return row != null ? row + " " + texts : texts;
            }

            string icon = IconKey(element);
            string key = Localize(icon);
            if (!string.IsNullOrEmpty(key))
            {
                // An expand/collapse row also names the section it belongs to.
                if (icon == "Accessibility_Icon_Expand" || icon == "Accessibility_Icon_Collapse")
                {
                    string owner = RowCaption(element, false);
                    if (owner != null)
                        return owner.TrimEnd(':', ' ') + ", " + key.ToLower(culture);
                }
                if (!string.IsNullOrEmpty(element.rowContext))
                    return key + ", " + element.rowContext;
                return key;
            }

            string sibling = OverlappingSiblingText(element);
            if (!string.IsNullOrEmpty(sibling))
                return sibling;

            // A button/tab row names itself by its caption texts, within its parents.
            string caption = RowCaption(element, false);
            if (!string.IsNullOrEmpty(caption))
                return caption;

            if (!includeLegacy)
                return string.Empty;
            return LastResort(element);
        }

        /// <summary>
        /// The legacy label, then the element's fallback label.
        /// </summary>
        public static string LastResort(AccessibleElement element)
        {
            if (!string.IsNullOrWhiteSpace(element.label))
                return element.label;
            return element.fallbackLabel ?? string.Empty;
        }

        /// <summary>
        /// A duration as it is spoken, e.g. '1 h 31 min 18 s'.
        /// </summary>
        public static string SpokenDuration(float seconds)
        {
            // Rounds up, so 0.2 s is spoken as '1 s'. Negative input counts as zero, and zero
            // gives '0 s'.
            int s = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            // Example: 5478 s gives 1 h, 31 min, 18 s. Zero parts are left out, so 3600 s gives '1
            // h'.
            int h = s / 3600, mn = (s / 60) % 60, sec = s % 60;
            string text = (h > 0 ? h + " h " : "") + (mn > 0 ? mn + " min " : "") + (sec > 0 ? sec + " s" : "");
            return text.Length > 0 ? text.Trim() : "0 s";
        }

        /// <summary>
        /// A date by its full day and month, with the year when it is not the current one.
        /// </summary>
        public static string SpokenDay(DateTime date)
        {
            // The comparison is with the local calendar year, so a date in another year also
            // states its year.
            string format = date.Year == DateTime.Today.Year ? "dddd d MMMM" : "dddd d MMMM yyyy";
            return date.ToString(format, culture);
        }

        /// <summary>
        /// A time of day in the selected language, of the hours and the minutes.
        /// </summary>
        public static string SpokenTime(DateTime time)
        {
            if (culture.Name != "fr-FR")
                return time.ToString("h:mm tt", culture);
            // French reads the hour followed by 'h' and the minutes.
            return time.Minute != 0 ? string.Format("{0} h {1:00}", time.Hour, time.Minute) : string.Format("{0} h", time.Hour);
        }

        /// <summary>
        /// The day of an event, with its start and end hours unless it lasts all day.
        /// </summary>
        public static string SpokenRange(DateTime start, DateTime end, bool allDay)
        {
            string day = SpokenDay(start);
            if (allDay)
                return (Localize("Accessibility_EventAllDay") ?? "%DAY%")
                    .Replace("%DAY%", day);
            return (Localize("Accessibility_EventRange") ?? "%DAY%")
                .Replace("%DAY%", day).Replace("%START%", SpokenTime(start)).Replace("%END%", SpokenTime(end));
        }

        public static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return string.Empty;
            // Tags are removed first, then runs of whitespace collapse to one space, so
            // '<b>A</b>\n B' gives 'A B'.
            return s_Spaces.Replace(s_RichText.Replace(raw, string.Empty), " ").Trim();
        }

        public static string TextOf(Graphic graphic)
        {
            if (graphic is TMP_Text tmp) return Clean(tmp.text);
            if (graphic is Text text) return Clean(text.text);
            return string.Empty;
        }

        public static bool IsVisible(Graphic graphic)
        {
            // Nearly transparent graphics count as hidden, so faded texts are not read.
            return graphic.isActiveAndEnabled && graphic.color.a > 0.01f;
        }

        /// <summary>
        /// True when a text or an icon of this component lies under the element itself — not under
        /// a child element that speaks for itself, and not under an element this one owns.
        /// </summary>
        public static bool IsOwnedBy(Component component, AccessibleElement element)
        {
            // With no owning element on the way up, a component counts as owned only when it lies
            // under this element's own transform.
            for (Transform origin = component.transform; origin != null; origin = origin.parent)
            {
                // The nearest element that owns its descendants decides the result. A text under
                // another such element belongs to that one, even when it lies under this element
                // too.
                if (origin.TryGetComponent(out AccessibleElement owner) && owner.ownsDescendants)
                    return owner == element;
                if (origin == element.transform)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A text that another element already spoke, as its overlapping sibling text or as its
        /// row caption.
        /// </summary>
        static bool IsBorrowedByOther(Graphic graphic, AccessibleElement element)
        {
            return borrowed.TryGetValue(graphic, out AccessibleElement owner) && owner != element;
        }

        static string OwnTexts(AccessibleElement element)
        {
            s_Builder.Clear();
            s_Graphics.Clear();
            element.GetComponentsInChildren(false, s_Graphics);
            int taken = 0;
            foreach (Graphic graphic in s_Graphics)
            {
                // The three-text cap is checked before the other filters, so once three texts are
                // taken the remaining graphics are skipped. Input text and placeholder are left
                // out because the field's value is spoken apart from its label.
                if (taken >= k_MaxTexts || !IsVisible(graphic) || IsInputChrome(graphic, element) || !IsOwnedBy(graphic, element))
                    continue;
                string text = TextOf(graphic);
                if (text.Length == 0)
                    continue;
                if (s_Builder.Length > 0)
                    s_Builder.Append(", ");
                s_Builder.Append(text);
                taken++;
            }
            return s_Builder.ToString();
        }

        /// <summary>
        /// The key of a listed icon among the element's own Images, the last one found winning;
        /// else among the Images of non-interactive siblings it overlaps.
        /// </summary>
        static string IconKey(AccessibleElement element)
        {
            s_Graphics.Clear();
            element.GetComponentsInChildren(false, s_Graphics);
            string key = null;
            // Later Images in hierarchy order overwrite earlier ones, so the deepest or last
            // listed icon wins.
            foreach (Graphic graphic in s_Graphics)
                if (graphic is Image image && IsOwnedBy(image, element))
                {
                    string icon = IconKeyOf(image);
                    if (icon != null)
                        key = icon;
                }
            if (key != null)
                return key;

            Transform parent = element.transform.parent;
            if (parent == null || !(element.transform is RectTransform rect))
                return null;
            // Siblings holding any Selectable are skipped, since an interactive sibling speaks for
            // itself. Here too the last match wins.
            foreach (Transform sibling in parent)
            {
                // Inactive siblings are skipped. Inactive children are already left out of the
                // search because includeInactive is false.
                if (sibling == element.transform || !sibling.gameObject.activeInHierarchy || sibling.GetComponentInChildren<Selectable>() != null)
                    continue;
                s_Graphics.Clear();
                sibling.GetComponentsInChildren(false, s_Graphics);
                foreach (Graphic graphic in s_Graphics)
                    if (graphic is Image image && Overlaps(rect, image.rectTransform))
                    {
                        string icon = IconKeyOf(image);
                        if (icon != null)
                            key = icon;
                    }
            }
            return key;
        }

        static string IconKeyOf(Image image)
        {
            return image.sprite != null && IsVisible(image)
                ? AccessibilityIconLabels.GetKey(image.transform, image.sprite.name)
                : null;
        }

        /// <summary>
        /// The Label/Text of a non-interactive sibling that occupies the same place. A text taken
        /// here is marked, so another row does not speak it as its own caption.
        /// </summary>
        static string OverlappingSiblingText(AccessibleElement element)
        {
            Transform parent = element.transform.parent;
            if (parent == null || !(element.transform is RectTransform rect))
                return null;

            foreach (Transform sibling in parent)
            {
                if (sibling == element.transform || !sibling.gameObject.activeInHierarchy)
                    continue;
                if (sibling.GetComponentInChildren<Selectable>() != null)
                    continue;
                // Only the first TMP_Text of the sibling is considered, and a legacy Text is used
                // only when it has none.
                Graphic text = sibling.GetComponentInChildren<TMP_Text>();
                if (text == null)
                    text = sibling.GetComponentInChildren<Text>();
                if (text == null || !IsVisible(text) || !Overlaps(rect, text.rectTransform))
                    continue;
                string value = TextOf(text);
                if (value.Length > 0 && value != element.value)
                {
                    // The text is marked as spoken by this element so that RowCaption, on later
                    // elements, skips it.
                    borrowed[text] = element;
                    return value;
                }
            }
            return null;
        }

        static bool Overlaps(RectTransform a, RectTransform b)
        {
            a.GetWorldCorners(s_CornersA);
            b.GetWorldCorners(s_CornersB);
            // A strict inequality, so rects that merely touch at an edge do not count as
            // overlapping.
            return s_CornersA[0].x < s_CornersB[2].x && s_CornersB[0].x < s_CornersA[2].x
                && s_CornersA[0].y < s_CornersB[2].y && s_CornersB[0].y < s_CornersA[2].y;
        }

        /// <summary>
        /// The caption of a row: a non-interactive sibling text level with the row or just above
        /// it, searched up to the third parent, the nearest winning. A caption ending in ':' is
        /// followed by the value written beside it. The caption taken is marked as borrowed.
        /// </summary>
        static string RowCaption(AccessibleElement element, bool colonOnly)
        {
            if (!(element.transform is RectTransform level))
                return null;
            level.GetWorldCorners(s_CornersA);
            float top = s_CornersA[1].y, bottom = s_CornersA[0].y, height = top - bottom;
            Transform origin = element.transform;
            // Walks at most three parents up. At each level only that level's siblings are
            // searched, so a nearer level's caption always beats a farther one, however close the
            // farther one sits.
            for (int depth = 0; depth < 3 && origin.parent != null; depth++, origin = origin.parent)
            {
                Graphic best = null;
                float distance = float.MaxValue;
                foreach (Transform sibling in origin.parent)
                {
                    if (sibling == origin || !sibling.gameObject.activeInHierarchy || sibling.GetComponentInChildren<Selectable>() != null)
                        continue;
                    Graphic text = sibling.GetComponentInChildren<TMP_Text>();
                    if (text == null) text = sibling.GetComponentInChildren<Text>();
                    if (text == null || !IsVisible(text) || IsBorrowedByOther(text, element) || TextOf(text).Length == 0)
                        continue;
                    text.rectTransform.GetWorldCorners(s_CornersB);
                    float middle = (s_CornersB[0].y + s_CornersB[1].y) * 0.5f;
                    bool aligned = middle >= bottom && middle <= top;
                    // This comparison runs before the colon filter, so a text equal to the value
                    // is also skipped when only a caption ending in ':' is wanted.
                    if (TextOf(text) == element.value)
                    {
                        // A text repeating the element's value is never its caption; it is
                        // marked when level with the row.
                        if (aligned) borrowed[text] = element;
                        continue;
                    }
                    if (colonOnly && !TextOf(text).EndsWith(":"))
                        continue;
                    // Either at the row's height, or just over it.
                    float above = s_CornersB[0].y - top;
                    float span = s_CornersB[1].y - s_CornersB[0].y;
                    // A text counts as just above the row when its bottom edge lies between a
                    // quarter of the row's height below the row's top and the larger of the row's
                    // height or 1.5 times the text's own height above it. Example: a row 40 high
                    // with a caption 20 high accepts a gap from -10 to 40.
                    bool near = above >= -height * 0.25f && above <= Mathf.Max(height, span * 1.5f);
                    if (!aligned && !near)
                        continue;
                    // A text level with the row ranks 0 and so beats any text above it. Among
                    // texts above, the smallest gap wins, and a slight overlap ranks below zero.
                    float rank = aligned ? 0f : above;
                    if (rank < distance)
                    {
                        best = text;
                        distance = rank;
                    }
                }
                if (best != null)
                {
                    // The caption is marked before its value is looked up, so later elements,
                    // whose IsBorrowedByOther check compares against a different owner, skip it.
                    borrowed[best] = element;
                    string caption = TextOf(best);
                    string beside = caption.EndsWith(":") ? ValueNextTo(best, element) : null;
                    return beside != null ? caption + " " + beside : caption;
                }
            }
            return null;
        }

        /// <summary>
        /// The value sitting at the caption's own height, to its right and not under a row of
        /// its own.
        /// </summary>
        static string ValueNextTo(Graphic caption, AccessibleElement element)
        {
            caption.rectTransform.GetWorldCorners(s_CornersA);
            float top = s_CornersA[1].y, bottom = s_CornersA[0].y, after = s_CornersA[2].x;
            Transform parent = caption.transform.parent;
            // Assumes the caption has a parent. RowCaption only passes texts found among a
            // parent's children, so this holds for its calls.
            foreach (Transform sibling in parent)
            {
                if (sibling == caption.transform || !sibling.gameObject.activeInHierarchy || sibling.GetComponentInChildren<Selectable>() != null)
                    continue;
                // Only TMP_Text is looked for here, so a legacy Text beside a caption is never
                // taken as its value.
                Graphic text = sibling.GetComponentInChildren<TMP_Text>();
                if (text == null || !IsVisible(text) || IsBorrowedByOther(text, element))
                    continue;
                text.rectTransform.GetWorldCorners(s_CornersB);
                float middle = (s_CornersB[0].y + s_CornersB[1].y) * 0.5f;
                string value = TextOf(text);
                // The value must start at or right of the caption's right edge, with 1 unit of
                // tolerance, and its vertical middle must fall within the caption's height.
                if (value.Length == 0 || s_CornersB[0].x < after - 1f || middle < bottom || middle > top)
                    continue;
                borrowed[text] = element;
                return value;
            }
            return null;
        }

        static bool IsInputChrome(Graphic graphic, AccessibleElement element)
        {
            // Only a TMP_InputField on the element itself is checked, not one on its children.
            return element.TryGetComponent(out TMP_InputField input)
                && (graphic == input.textComponent || graphic == input.placeholder);
        }

        /// <summary>
        /// Texts already spoken on behalf of an element, by overlap or as a row caption.
        /// </summary>
        public static readonly Dictionary<Graphic, AccessibleElement> borrowed = new Dictionary<Graphic, AccessibleElement>();

        /// <summary>
        /// Shared buffers mean these methods are not reentrant. OwnTexts and IconKey both clear
        /// s_Graphics before use.
        /// </summary>
        static readonly Vector3[] s_CornersA = new Vector3[4];
        static readonly Vector3[] s_CornersB = new Vector3[4];
        static readonly Regex s_RichText = new Regex(@"<[^>]*>", RegexOptions.Compiled);
        static readonly Regex s_Spaces = new Regex(@"\s+", RegexOptions.Compiled);
        static readonly List<Graphic> s_Graphics = new List<Graphic>();
        static readonly StringBuilder s_Builder = new StringBuilder();
    }
}
