using System.Collections.Generic;
using App.Managers;
using UnityEngine;

namespace App.Social {

    /// <summary>
    /// Computes the referents whose checkbox should be PRE-CHECKED when an alert
    /// of a given type is opened.
    ///
    /// Rule, per eligible referent:
    ///   pre-checked = (no default set for that type)
    ///              OR (its id is in the default set for that type)
    ///              OR (it is newly eligible — not yet in the user's known set).
    ///
    /// The known set is a device-local record of the referent ids last presented
    /// for this (user, type). A referent already known is NOT auto-re-checked just
    /// because of the "new" rule, so someone who was deliberately unchecked stays unchecked.
    /// </summary>
    public static class AlertDefaultSelection {

        const char SEPARATOR = ',';

        /// <summary>Referent ids to pre-check for the current user.</summary>
        public static HashSet<string> PreChecked(string type, List<Referent> referents,
                                                 AlertRecipientDefaults defaults) {
            return PreChecked(type, referents, defaults, CurrentUserId());
        }

        /// <summary>Same as <see cref="PreChecked(string, List{Referent}, AlertRecipientDefaults)"/>
        /// but for an explicit user.</summary>
        public static HashSet<string> PreChecked(string type, List<Referent> referents,
                                                 AlertRecipientDefaults defaults, int userId) {
            var result = new HashSet<string>();
            // Null referents yield an empty set.
            if (referents == null) return result;

            List<string> consigned = defaults != null ? defaults.ForType(type) : null;
            // When the type has no defaults, every referent is pre-checked and the known set is
            // never loaded.
            bool noConsigneSet = consigned == null || consigned.Count == 0;

            // Snapshot taken BEFORE RememberKnown is called, so it still reflects the
            // previously-known referents.
            HashSet<string> known = noConsigneSet ? null : LoadKnown(type, userId);

            foreach (Referent r in referents) {
                // Null referents and referents with an empty id are never pre-checked.
                if (r == null || string.IsNullOrEmpty(r.Id)) continue;

                // With no stored set, isNew is false, so only defaults apply. Example: defaults
                // {a}, known {a,b}, referents a,b,c gives {a,c}.
                bool isNew = known != null && !known.Contains(r.Id);
                bool isConsigned = noConsigneSet || consigned.Contains(r.Id);

                if (isConsigned || isNew)
                    result.Add(r.Id);
            }
            return result;
        }

        /// <summary>Records that these referent ids have been presented for this
        /// (current user, type), so they will NOT be considered "new" next time.</summary>
        public static void RememberKnown(string type, List<Referent> referents) {
            RememberKnown(type, referents, CurrentUserId());
        }

        /// <summary>Same as <see cref="RememberKnown(string, List{Referent})"/>
        /// but for an explicit user.</summary>
        public static void RememberKnown(string type, List<Referent> referents, int userId) {
            string key = Key(type, userId);
            if (key == null) return;

            var ids = new List<string>();
            if (referents != null) {
                foreach (Referent r in referents) {
                    if (r != null && !string.IsNullOrEmpty(r.Id)) ids.Add(r.Id);
                }
            }
            // Replaces the stored set with exactly these ids, so referents not passed here count
            // as new next time.
            PlayerPrefs.SetString(key, string.Join(SEPARATOR.ToString(), ids));
            PlayerPrefs.Save();
        }

        /// <summary>PlayerPrefs key for the known set of (user, type). Returns null when
        /// the user is not signed in (nothing to record per user).</summary>
        public static string Key(string type, int userId) {
            // userId is 0 when nobody is signed in, so nothing is stored or loaded.
            if (userId <= 0 || string.IsNullOrEmpty(type)) return null;
            return string.Format("{0}_{1}_{2}", "alert_defaults_known", userId, type);
        }

        static HashSet<string> LoadKnown(string type, int userId) {
            string key = Key(type, userId);
            // A missing key gives null, meaning nothing is new. A stored empty string gives an
            // empty set, so every referent not in the defaults counts as new.
            if (key == null || !PlayerPrefs.HasKey(key)) return null;
            string raw = PlayerPrefs.GetString(key, string.Empty);
            return new HashSet<string>(raw.Split(new[] { SEPARATOR }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        static int CurrentUserId() {
            // Returns 0 when there is no AppManager or UserManager.
            UserManager um = AppManager.instance != null ? AppManager.instance.userManager : null;
            return um != null ? um.userId : 0;
        }
    }
}
