/*
 * Stores per device, in PlayerPrefs, the ids of entries the user hid in each section, one key per
 * section built as prefix plus section name. The value is the ids joined with '|'. Every change
 * reads the stored string, edits it as a set and writes it back, saving only when the set really
 * changed. Reconcile prunes ids that no longer exist so the stored string stays bounded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace App.Menus.Widgets
{
    /// <summary>
    /// Per-device persistent hide/un-hide list for <see cref="MenuWidgetCampusInfos"/>.
    /// Backed by <see cref="PlayerPrefs"/> under keys like <c>CampusInfosHideList.webadmin</c> /
    /// <c>CampusInfosHideList.build</c>, holding the |-joined identifiers of the entries
    /// the user explicitly hid.
    /// </summary>
    public static class CampusInfosHideList
    {
        public const string SECTION_WEBADMIN = "webadmin";
        public const string SECTION_BUILD    = "build";

        private const string KEY_PREFIX = "CampusInfosHideList.";
        private const char   SEPARATOR  = '|';

        /// <summary>
        /// Each call reads and splits the stored string again; nothing is cached between calls.
        /// </summary>
        public static bool IsHidden(string section, string id)
        {
            // Null or empty ids are never stored, so they always count as visible.
            if (string.IsNullOrEmpty(id)) return false;
            return GetHidden(section).Contains(id);
        }

        public static void Hide(string section, string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            var set = new HashSet<string>(GetHidden(section));
            // HashSet.Add returns false for an id already hidden, which skips a needless write.
            if (set.Add(id)) Save(section, set);
        }

        public static void Unhide(string section, string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            var set = new HashSet<string>(GetHidden(section));
            if (set.Remove(id)) Save(section, set);
        }

        public static void UnhideAll(string section)
        {
            // Deleting the key gives the same result as an empty list, since GetHidden treats a
            // missing value as empty.
            PlayerPrefs.DeleteKey(KEY_PREFIX + section);
            PlayerPrefs.Save();
        }

        public static List<string> GetHidden(string section)
        {
            string raw = PlayerPrefs.GetString(KEY_PREFIX + section, string.Empty);
            // Needed because splitting an empty string would yield one empty id.
            if (string.IsNullOrEmpty(raw)) return new List<string>();
            return new List<string>(raw.Split(SEPARATOR));
        }

        public static int CountHidden(string section) => GetHidden(section).Count;

        /// <summary>
        /// Drop entries whose id no longer appears in <paramref name="currentIds"/>.
        /// Avoids unbounded PlayerPrefs growth.
        /// </summary>
        public static void Reconcile(string section, HashSet<string> currentIds)
        {
            // Example: stored "a|b|c" with currentIds {a, c} keeps a and c and saves them; if
            // nothing was dropped, nothing is written.
            var stored = GetHidden(section);
            var kept   = new HashSet<string>();
            bool changed = false;
            foreach (var id in stored)
            {
                if (currentIds.Contains(id)) kept.Add(id);
                else                          changed = true;
            }
            // When every id is dropped an empty string is saved, which GetHidden reads back as no
            // hidden entries.
            if (changed) Save(section, kept);
        }

        private static void Save(string section, HashSet<string> set)
        {
            // Joining the set also removes any duplicate ids the stored string held.
            PlayerPrefs.SetString(KEY_PREFIX + section, string.Join(SEPARATOR.ToString(), set));
            PlayerPrefs.Save();
        }
    }
}
