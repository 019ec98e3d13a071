/*
 * Keeps the guide catalogue in static fields and picks the unseen guide that matches a trigger.
 * RefreshEnum gates fetches with the timestamps and the _fetching flag, FetchEnum runs the
 * request, and Parse turns the JSON into AppGuide objects. Find and NextFor read whatever list the
 * last successful fetch left. Seen flags live in PlayerPrefs, one key per guide id, independent of
 * the cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.WebServices;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using UnityEngine;

namespace App.Guides
{
    /// <summary>
    /// Catalogue admin pousse (GET feature-guides), déclenchement sur page vue,
    /// vus mémorisés. Réponse en cache 5 min, rafraîchissement à la demande ;
    /// aucune API ⇒ rien ne marche. ref. SPEC §5
    /// </summary>
    public static class AppGuideService
    {
        /// <summary>
        /// Compared with Time.realtimeSinceStartup, which ignores timeScale: a list fetched at 100
        /// s serves calls until 400 s.
        /// </summary>
        private const float TTL_SECONDS = 5f * 60f;
        private const float ERROR_RETRY_SECONDS = 60f;

        private static List<AppGuide> _guides = null;
        private static float _fetchedAt = -1f;
        private static float _failedAt = -1f;
        private static bool _fetching = false;

        private const bool DRAFTS = false;

        // Anglais = placeholders attendus de la FR (SPEC 7.2) : on la tait
        public static bool languageSupported => L.CurrentLanguage.m_eLang != SystemLanguage.English;
        public static IReadOnlyList<AppGuide> guides => _guides;

        /// <summary>Prochain guide auto pour un déclenchement : non vu, fetch tenté.</summary>
        public static AppGuide NextFor(string trigger)
        {
            AppGuide g = Find(trigger);
            return (g == null || IsSeen(g.id)) ? null : g;
        }

        public static AppGuide Find(string trigger)
        {
            // Nothing matches before the first successful fetch; afterwards the first guide in
            // server order that lists the trigger wins.
            if (_guides == null || string.IsNullOrEmpty(trigger)) return null;
            foreach (AppGuide g in _guides)
                if (g.triggers.Contains(trigger)) return g;
            return null;
        }

        public static bool IsSeen(string id) => PlayerPrefs.GetInt("guide_seen_" + id, 0) == 1;
        public static void MarkSeen(string id) => SetSeen(id, true);

        /// <summary>Écriture directe des vus, sans passer par le cache TTL — l'écran du centre s'y fie.</summary>
        public static void SetSeen(string id, bool seen)
        {
            if (seen) PlayerPrefs.SetInt("guide_seen_" + id, 1);
            else PlayerPrefs.DeleteKey("guide_seen_" + id);
            PlayerPrefsExt.SetDirty();
        }

        public static IEnumerator RefreshEnum()
        {
            float now = Time.realtimeSinceStartup;
            // A value of -1 means never. A failure at 500 s also blocks retries until 560 s.
            if ((_fetchedAt >= 0f && now - _fetchedAt < TTL_SECONDS)
             || (_failedAt >= 0f && now - _failedAt < ERROR_RETRY_SECONDS)) yield break;
            // Later callers wait for the running fetch instead of starting another one.
            if (_fetching) { while (_fetching) yield return null; yield break; }

            _fetching = true;
            AppManager.instance.StartCoroutine(FetchEnum());
            while (_fetching) yield return null;
        }

        private static IEnumerator FetchEnum()
        {
            var ws = new WebServiceApiAppGuides(DRAFTS);
            yield return ws.Run(0);
            // Cleared before parsing, but no yield follows, so waiters resume only after _guides
            // and the timestamps are set.
            _fetching = false;

            List<AppGuide> parsed = ws.hasFailed ? null : Parse(ws.response);
            // A failure keeps the previous list and only starts the 60 s back-off.
            if (parsed == null) { _failedAt = Time.realtimeSinceStartup; yield break; }
            _guides = parsed;
            _fetchedAt = Time.realtimeSinceStartup;
            _failedAt = -1f;
        }

        private static List<AppGuide> Parse(string response)
        {
            try
            {
                var resultDic = JSON.Deserialize(response) as Dictionary<string, object>;
                if (resultDic == null || !resultDic.TryGetValue("items", out object items)
                 || !(items is List<object> list)) throw new FormatException("no items");
                List<AppGuide> result = new List<AppGuide>();
                foreach (object entry in list)
                {
                    AppGuide g = AppGuide.FromDic(entry as Dictionary<string, object>);
                    // Entries that FromDic rejects are dropped; an empty items list still counts
                    // as a successful, empty catalogue.
                    if (g != null) result.Add(g);
                }
                return result;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AppGuideService] Bad answer: " + e.Message);
                return null;
            }
        }
    }
}
