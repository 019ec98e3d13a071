/*
 * Builds a guided tour from a deserialized dictionary, such as parsed JSON. FromDic reads the
 * scalar fields with an empty-string fallback. It then walks the triggers, steps and tutorial
 * lists through List, which turns a missing or non-list value into an empty list, and skips
 * entries of the wrong shape. The finished guide is returned only when it has an id and at least
 * one step; otherwise the caller gets null.
 */
using System.Collections.Generic;
using App.Help;
using ExternalTools.Common.Tools;
using UnityEngine;

namespace App.Guides
{
    /// <summary>
    /// One guided tour as returned by the backend: its triggers, steps anchored on
    /// controls, and optional tutorial links shown afterwards.
    /// </summary>
    public class AppGuide
    {
        public string id = string.Empty;
        public List<string> triggers = new List<string>();
        public string title = string.Empty;
        public List<Step> steps = new List<Step>();
        public string end = string.Empty;
        public List<HelpTopic> tutos = new List<HelpTopic>();

        public class Step
        {
            public string key = string.Empty;
            public string anchor = string.Empty;
            /// <summary>
            /// Defaults to Next, which is also what ParseAdvance returns for any value it does not
            /// recognise.
            /// </summary>
            public Advance advance = Advance.Next;
            public string text = string.Empty;
        }

        public enum Advance
        {
            Next,
            Tap,
            Do
        }

        public static AppGuide FromDic(Dictionary<string, object> dic)
        {
            if (dic == null)
                return null;

            var guide = new AppGuide
            {
                id = DicTools.GetValueString(dic, "id") ?? string.Empty,
                title = DicTools.GetValueString(dic, "title") ?? string.Empty,
                end = DicTools.GetValueString(dic, "end") ?? string.Empty
            };

            // Each non-null item is stored through ToString, so a numeric trigger 3 becomes "3".
            foreach (object trig in List(dic, "triggers"))
            {
                if (trig != null)
                    guide.triggers.Add(trig.ToString());
            }

            foreach (object o in List(dic, "steps"))
            {
                // Steps that are not dictionaries, such as a bare string, are dropped without
                // error.
                if (!(o is Dictionary<string, object> s))
                    continue;

                guide.steps.Add(new Step
                {
                    key = DicTools.GetValueString(s, "key") ?? string.Empty,
                    anchor = DicTools.GetValueString(s, "anchor") ?? string.Empty,
                    advance = ParseAdvance(DicTools.GetValueString(s, "advance")),
                    text = DicTools.GetValueString(s, "text") ?? string.Empty
                });
            }

            foreach (object o in List(dic, "tutos"))
            {
                // A non-dictionary entry becomes null through the cast, and HelpTopic.FromDic
                // returns null for it, so the entry is skipped.
                var tuto = HelpTopic.FromDic(o as Dictionary<string, object>);
                if (tuto != null)
                    guide.tutos.Add(tuto);
            }

            // If a steps list holds only strings, no step survives and Count is 0, so the whole
            // guide is rejected, just as it is with an empty id.
            return string.IsNullOrEmpty(guide.id) || guide.steps.Count == 0 ? null : guide;
        }

        private static Advance ParseAdvance(string value)
        {
            // The match is exact and case-sensitive, so "Tap", "TAP" or null all give Next.
            switch (value)
            {
                case "tap": return Advance.Tap;
                case "do": return Advance.Do;
                default: return Advance.Next;
            }
        }

        private static List<object> List(Dictionary<string, object> dic, string key)
        {
            // Never returns null, so callers can loop over the result directly; for a missing key
            // the loop simply runs zero times.
            return dic.TryGetValue(key, out var o) && o is List<object> l ? l : new List<object>();
        }
    }
}
