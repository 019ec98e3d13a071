using System;
using System.Collections.Generic;
using System.Globalization;
using App.Managers;
using ExternalTools;
using TMPro;
using UnityEngine;

namespace App.Wellness
{
    /// <summary>
    /// Renders one wellness indicator: a title + N <see cref="BilanBar"/>
    /// prefab instances under <see cref="_barsParent"/> + an inline legend.
    ///
    /// One call to <see cref="SetIndicator"/> replaces the entire chart.
    /// Every column stacks the bucket's series values; all columns share
    /// one Y-axis ceiling (the tallest stacked total).
    ///
    /// Per-series colouring rules
    ///   - activity_type: the user's tag colour, cyclic palette as fallback
    ///   - activity_quality: green for up, red for down
    ///   - energy: green for above, red for below
    ///   - tasks_completion: green for done in time, blue for not done
    ///   - others: cyclic palette indexed by series position
    /// </summary>
    public class BilanIndicatorCard : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private RectTransform _barsParent;
        [SerializeField] private BilanBar _barPrefab;
        [SerializeField] private RectTransform _legendParent;
        [SerializeField] private GameObject _legendChipPrefab;

        private readonly List<BilanBar> _spawnedBars = new List<BilanBar>();
        private readonly List<GameObject> _spawnedLegendChips = new List<GameObject>();

        /// <summary>Fires when the user clicks a clickable bar — carries
        /// the bar's wall-clock bucket. Listener (MenuWellness)
        /// is responsible for transitioning to the target period.</summary>
        public event Action<DateTime> onBarClicked;

        public bool HasData => _spawnedBars.Count > 0;

        public void SetIndicator(WellnessIndicator indicator)
        {
            // Both clears run before the null check so that a null indicator still empties the
            // card instead of leaving the previous chart.
            ClearBars();
            ClearLegend();
            if (indicator == null) return;

            if (_title != null)
                _title.text = TitleFor(indicator.name);

            if (indicator.IsEmpty || _barPrefab == null || _barsParent == null)
                return; // silent empty bars (no "no data" placeholder)

            // tasks_completion has a dedicated renderer because its
            // two series ("done in time" + "total assigned") are not
            // additive: the stack is built from done / not done instead.
            if (indicator.name == WellnessIndicator.NAME_TASKS_COMPLETION)
            {
                RenderTasksCompletion(indicator);
                return;
            }

            var keysOrdered = ResolveSeriesOrder(indicator);
            var palette = BuildPalette(indicator.name, keysOrdered);

            // Global YMax = tallest stacked column (sum of the positive
            // values of a bar), so every column shares one visual scale.
            float yMax = 0f;
            foreach (var bar in indicator.bars)
            {
                float barTotal = 0f;
                foreach (var v in bar.values.Values)
                    barTotal += Mathf.Max(0f, v);
                if (barTotal > yMax) yMax = barTotal;
            }
            // A series of only zeros or negatives leaves yMax at zero; returning here avoids
            // dividing bar heights by zero and leaves the card with a title but no bars, so
            // HasData stays false.
            if (yMax <= 0f) return;

            // Bars are clickable in every period except "day", which has
            // no smaller period to zoom into.
            bool zoomable = indicator.period != WellnessPeriod.Day.ToApiString();
            // The stride depends only on the bar count, so the same period always thins labels the
            // same way.
            int xAxisStride = XAxisLabelStride(indicator.bars.Count);

            int revealOrder = 0;
            foreach (var bar in indicator.bars)
            {
                var go = UnityEngine.Object.Instantiate(_barPrefab, _barsParent);
                go.SetValues(bar.values, palette, yMax, keysOrdered);

                // Per-bar X-axis label at the bottom of each column.
                // Stride collapses dense periods so neighbours don't overlap.
                bool showLabel = (revealOrder % xAxisStride) == 0;
                go.SetXAxisLabel(showLabel
                    ? FormatBucketLabel(bar.bucket, indicator.period)
                    : string.Empty);

                WireBarClick(go, bar.bucket, zoomable);
                _spawnedBars.Add(go);
                revealOrder++;
            }

            if (keysOrdered.Count > 0)
                RenderLegend(indicator.name, keysOrdered, palette);
        }

        // ================================================================
        //  tasks_completion chart
        // ================================================================
        // Each bucket receives a column: bottom portion is the
        // "done_in_time" count, top portion is the "not_done" count.
        // Y-axis ceiling = max(due_total across buckets) so bar
        // height reads as a ratio of "what was assigned". Empty bar
        // (all zeros) collapses visually to a flat strip.
        private void RenderTasksCompletion(WellnessIndicator indicator)
        {
            float yMax = 0f;
            foreach (var bar in indicator.bars)
            {
                // The ceiling is the largest assigned count, not the largest stacked total; since
                // notDone is total minus done, a column never exceeds its own due_total unless
                // done is larger than due_total.
                if (bar.values.TryGetValue("due_total", out float dt) && dt > yMax)
                    yMax = dt;
            }
            if (yMax <= 0f) return;

            // Two-series fixed styling.
            // Source order: bottom (done_in_time) -> top (not_done).
            var palette = new Dictionary<string, Color>
            {
                { "done_in_time", COLOR_POSITIVE },
                { "not_done",     COLOR_TASKS    },
            };
            var keysOrdered = new List<string>
            {
                "done_in_time", // bottom
                "not_done",     // top (rides on cumulative of bottom)
            };

            bool zoomable = indicator.period != WellnessPeriod.Day.ToApiString();
            int xAxisStride = XAxisLabelStride(indicator.bars.Count);
            int revealOrder = 0;

            foreach (var bar in indicator.bars)
            {
                var go = UnityEngine.Object.Instantiate(_barPrefab, _barsParent);
                bar.values.TryGetValue("done_in_time", out float done);
                bar.values.TryGetValue("due_total", out float total);
                // Clamped because done can exceed due_total in the data; 7 done of 5 due gives
                // notDone 0, not -2.
                float notDone = Mathf.Max(0f, total - done);

                var dict = new Dictionary<string, float>();
                // Zero segments are left out of the dictionary so the bar draws no empty slice for
                // them.
                if (done > 0f) dict["done_in_time"] = done;
                if (notDone > 0f) dict["not_done"] = notDone;
                go.SetValues(dict, palette, yMax, keysOrdered);

                // Top label = "X/YY": done / assigned. Lets the user
                // read the ratio without deriving it from bar height.
                if (total > 0f)
                    go.SetTopLabel($"{Mathf.RoundToInt(done)}/{Mathf.RoundToInt(total)}");
                else
                    // No tasks due in this bucket → em-dash placeholder
                    // keeps the visual rhythm consistent across columns.
                    go.SetTopLabel("\u2014");

                bool showLabel = (revealOrder % xAxisStride) == 0;
                go.SetXAxisLabel(showLabel
                    ? FormatBucketLabel(bar.bucket, indicator.period)
                    : string.Empty);

                WireBarClick(go, bar.bucket, zoomable);
                _spawnedBars.Add(go);
                revealOrder++;
            }

            // This legend is always drawn with both keys, even when every bucket had one of them
            // at zero.
            RenderLegend(indicator.name, keysOrdered, palette);
        }

        /// <summary>Give a bar its bucket and interactability, and subscribe
        /// it to the click relay when the chart is zoomable. Centralised so
        /// both renderers share it.</summary>
        private void WireBarClick(BilanBar b, DateTime bucket, bool zoomable)
        {
            b.SetBucket(bucket);
            b.SetInteractable(zoomable);
            // Only zoomable bars are subscribed; bars are destroyed on the next SetIndicator, so
            // the subscription ends with them.
            if (zoomable)
                b.onBarClicked += RelayBarClick;
        }

        private void RelayBarClick(DateTime bucket)
        {
            onBarClicked?.Invoke(bucket);
        }

        // ---------------------------------------------------------------
        //  series ordering / palette
        // ---------------------------------------------------------------
        private List<string> ResolveSeriesOrder(WellnessIndicator indicator)
        {
            // Some indicators have a fixed semantic order that the UI
            // should respect regardless of the order the backend emitted.
            if (indicator.name == WellnessIndicator.NAME_ACTIVITY_QUALITY)
            {
                // bottom = down (red), top = up (green).
                return new List<string> { "down", "up" };
            }
            // Fixed orders ignore seriesKeys sent for these indicators; any other key present in
            // the bars is not in the list.
            if (indicator.name == WellnessIndicator.NAME_ENERGY)
            {
                // bottom = below (red), top = above (green).
                return new List<string> { "below", "above" };
            }

            // A copy is returned so the renderer cannot change the indicator's own list.
            if (indicator.seriesKeys != null && indicator.seriesKeys.Count > 0)
                return new List<string>(indicator.seriesKeys);

            // Fallback: every key found in the bars, alphabetical.
            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(indicator.AllSeriesKeys, k => k));
        }

        private Dictionary<string, Color> BuildPalette(string indicatorName, List<string> keys)
        {
            var palette = new Dictionary<string, Color>();

            // Quality + energy use semantic green / red.
            if (indicatorName == WellnessIndicator.NAME_ACTIVITY_QUALITY)
            {
                palette["up"] = COLOR_POSITIVE;
                palette["down"] = COLOR_NEGATIVE;
                return palette;
            }
            if (indicatorName == WellnessIndicator.NAME_ENERGY)
            {
                palette["above"] = COLOR_POSITIVE;
                palette["below"] = COLOR_NEGATIVE;
                return palette;
            }

            // Activity_type uses tag colours from the user's tags
            // (keeps colour identity stable across the app).
            UserTags userTags = indicatorName == WellnessIndicator.NAME_ACTIVITY_TYPE
                ? AppManager.instance?.userManager?.tags
                : null;

            for (int i = 0; i < keys.Count; i++)
            {
                // With eight palette colours, the ninth key reuses the first colour, so colours
                // only stay distinct up to eight series.
                var fallback = PALETTE_CYCLIC[i % PALETTE_CYCLIC.Length];
                Color c = fallback;
                // "uncategorized" never takes a tag colour, even if a tag has that name, and keeps
                // its palette slot.
                if (userTags != null && keys[i] != "uncategorized")
                {
                    var tag = userTags.GetTagFromName(keys[i]);
                    if (tag != null) c = UtilsColor.SaturateForChart(tag.color);
                }
                palette[keys[i]] = c;
            }
            return palette;
        }

        /// <summary>
        /// Legend strip at the bottom of each card, with a coloured dot
        /// + a human-readable label per series key.
        /// </summary>
        private void RenderLegend(string indicatorName, List<string> keys, Dictionary<string, Color> palette)
        {
            if (_legendParent == null || _legendChipPrefab == null) return;
            foreach (var key in keys)
            {
                var chip = UnityEngine.Object.Instantiate(_legendChipPrefab, _legendParent);
                chip.SetActive(true);
                var dot = chip.GetComponentInChildren<UnityEngine.UI.Image>();
                if (dot != null)
                    dot.color = palette.TryGetValue(key, out var c) ? c : Color.gray;
                var label = chip.GetComponentInChildren<TextMeshProUGUI>();
                if (label != null)
                    label.text = LegendLabelFor(indicatorName, key);
                _spawnedLegendChips.Add(chip);
            }
        }

        /// <summary>
        /// Resolve a localised label for a given series key.
        /// Each indicator has its own legend vocabulary (feeling / quality /
        /// energy / tasks / usage). If no localisation key matches (e.g. a
        /// custom activity tag), fall back to <see cref="PrettifySlug"/>.
        /// 'uncategorized' has its own dedicated loc row.
        /// </summary>
        private static string LegendLabelFor(string indicatorName, string seriesKey)
        {
            // Checked before the per-indicator switch, so every indicator shares this label.
            if (seriesKey == "uncategorized")
                return ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Series_Uncategorized");

            switch (indicatorName)
            {
                case WellnessIndicator.NAME_FEELINGS:
                    return LocOrPrettify("Emotion_" + seriesKey, seriesKey);

                case WellnessIndicator.NAME_ACTIVITY_QUALITY:
                    return seriesKey switch
                    {
                        "up" =>
                            ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Series_Quality_Up"),
                        "down" =>
                            ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Series_Quality_Down"),
                        _ =>
                            PrettifySlug(seriesKey),
                    };

                case WellnessIndicator.NAME_ENERGY:
                    return seriesKey switch
                    {
                        "above" =>
                            ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Series_Energy_Above"),
                        "below" =>
                            ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Series_Energy_Below"),
                        _ =>
                            PrettifySlug(seriesKey),
                    };

                case WellnessIndicator.NAME_TASKS_COMPLETION:
                    return seriesKey switch
                    {
                        "due_total" =>
                            ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Series_Tasks_DueTotal"),
                        "done_in_time" =>
                            ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Series_Tasks_DoneInTime"),
                        "not_done" =>
                            ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Series_Tasks_NotDone"),
                        _ =>
                            PrettifySlug(seriesKey),
                    };

                case WellnessIndicator.NAME_USAGE:
                    return LocOrPrettify("Widget_" + seriesKey, seriesKey);

                default:
                    // activity_type and any future indicator: manual prettified.
                    return PrettifySlug(seriesKey);
            }
        }

        private static string LocOrPrettify(string locKey, string slugFallback)
        {
            return ExternalTools.LangManager.L.HasKey(locKey)
                ? ExternalTools.LangManager.L.Get(locKey)
                : PrettifySlug(slugFallback);
        }

        /// <summary>
        /// Last-resort display string: CamelCase is split into spaces,
        /// underscores become spaces and the first character is uppercased.
        /// Not bit-perfect but always readable (vs. shipping a raw key
        /// like "my_custom_2").
        /// </summary>
        private static string PrettifySlug(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // CamelCase → spaces. e.g. "MyCustomActivity" → "My Custom Activity".
            string withSpaces = System.Text.RegularExpressions.Regex.Replace(
                s, @"(?<=[a-z])([A-Z])", " $1");
            withSpaces = withSpaces.Replace('_', ' ');
            // Only the first character is uppercased; "my_custom_2" becomes "My custom 2".
            return char.ToUpper(withSpaces[0]) + withSpaces.Substring(1);
        }

        // ---------------------------------------------------------------
        //  Helpers
        // ---------------------------------------------------------------
        /// <summary>
        /// Resolve the per-indicator title from its locale key. Unknown
        /// names fall back to the raw name (showing the raw key is better
        /// than an empty string).
        /// </summary>
        private static string TitleFor(string indicatorName)
        {
            switch (indicatorName)
            {
                case WellnessIndicator.NAME_ACTIVITY_TYPE:
                    return ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Indicator_ActivityType");
                case WellnessIndicator.NAME_ACTIVITY_QUALITY:
                    return ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Indicator_ActivityQuality");
                case WellnessIndicator.NAME_FEELINGS:
                    return ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Indicator_Feelings");
                case WellnessIndicator.NAME_ENERGY:
                    return ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Indicator_Energy");
                case WellnessIndicator.NAME_USAGE:
                    return ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Indicator_Usage");
                case WellnessIndicator.NAME_TASKS_COMPLETION:
                    return ExternalTools.LangManager.L.Get("MenuWidgetActivityReport_Indicator_TasksCompletion");
            }
            return indicatorName;
        }

        /// <summary>
        /// Stride used by the per-bar X-axis labels so denser periods
        /// don't overlap neighbours. Stride 1 = every column shown,
        /// larger stride = only one in N shown.
        /// </summary>
        private static int XAxisLabelStride(int barCount)
        {
            if (barCount <= 12) return 1;
            if (barCount <= 24) return 2;
            if (barCount <= 48) return 4;
            // Beyond 48 bars the stride grows with the count so about twelve labels remain; 60
            // bars gives stride 5.
            return Mathf.Max(1, barCount / 12);
        }

        /// <summary>
        /// Format a bucket start into a label. The mapping
        /// period → format is fixed:
        ///   day      → "8 mai 2026"  — full date (French)
        ///   week     → "ven."        — short day name (French)
        ///   month    → "5"           — just the day-of-month
        ///   6months  → "S44"         — ISO week number
        ///   year     → "mai"         — short month name (French)
        ///   default  → "dd/MM"
        /// </summary>
        private static string FormatBucketLabel(DateTime bucket, string period)
        {
            // A default bucket gives no label instead of a date in year 1.
            if (bucket == default) return string.Empty;
            switch (period)
            {
                case "day":
                    return bucket.ToString("d MMM yyyy", CultureInfo.GetCultureInfo("fr-FR"));
                case "week":
                    return bucket.ToString("ddd", CultureInfo.GetCultureInfo("fr-FR"));
                case "month":
                    // The day of the month needs no culture, so invariant is used to keep digits
                    // unchanged.
                    return bucket.Day.ToString(CultureInfo.InvariantCulture);
                case "6months":
                    // The ISO week can belong to the adjacent year near New Year; the label shows
                    // only the week number.
                    return "S" + ISOWeek.GetWeekOfYear(bucket)
                        .ToString(CultureInfo.InvariantCulture);
                case "year":
                    return bucket.ToString("MMM", CultureInfo.GetCultureInfo("fr-FR"));
                default:
                    return bucket.ToString("dd/MM", CultureInfo.InvariantCulture);
            }
        }

        private void ClearBars()
        {
            foreach (var b in _spawnedBars)
                if (b != null) Destroy(b.gameObject);
            _spawnedBars.Clear();
        }

        private void ClearLegend()
        {
            foreach (var c in _spawnedLegendChips)
                if (c != null) Destroy(c);
            _spawnedLegendChips.Clear();
        }

        private static readonly Color[] PALETTE_CYCLIC =
        {
            new Color(0.3f, 0.55f, 0.8f),
            new Color(0.95f, 0.65f, 0.3f),
            new Color(0.45f, 0.75f, 0.45f),
            new Color(0.85f, 0.45f, 0.55f),
            new Color(0.6f, 0.45f, 0.8f),
            new Color(0.85f, 0.8f, 0.35f),
            new Color(0.4f, 0.7f, 0.75f),
            new Color(0.75f, 0.55f, 0.4f),
        };
        private static readonly Color COLOR_POSITIVE = new Color(0.4f, 0.7f, 0.45f);
        private static readonly Color COLOR_NEGATIVE = new Color(0.85f, 0.4f, 0.4f);
        private static readonly Color COLOR_TASKS = new Color(0.3f, 0.55f, 0.8f);
    }
}
