using System;
using System.Collections.Generic;
using App.Help;
using App.WebServices;
using ExternalTools.Common.Tools;
using UnityEngine;

namespace App.Help
{
    public class HelpTopic
    {
        public string topic = string.Empty;
        public string sectionSlug = string.Empty;
        public string articleSlug = string.Empty;
        public string title = string.Empty;
        public string meta = string.Empty;
        public string stepsMd = string.Empty;
        public string tipMd = string.Empty;
        public string videoUrl = string.Empty;
        public string pageUrl = string.Empty;

        public bool hasVideo => !string.IsNullOrEmpty(videoUrl);

        /// <summary>Meta without the part after the first separator, so the header bar stays short.</summary>
        public string shortMeta
        {
            get
            {
                if (string.IsNullOrEmpty(meta))
                    return string.Empty;

                // Only the text before the first '·' is kept, e.g. "3 min · Basics" gives "3 min".
                int idx = meta.IndexOf('·');
                string s = idx >= 0 ? meta.Substring(0, idx) : meta;
                return s.Trim();
            }
        }

        public static HelpTopic FromDic(Dictionary<string, object> dic)
        {
            if (dic == null)
                return null;

            return new HelpTopic
            {
                topic = DicTools.GetValueString(dic, "topic") ?? string.Empty,
                sectionSlug = DicTools.GetValueString(dic, "section_slug") ?? string.Empty,
                articleSlug = DicTools.GetValueString(dic, "article_slug") ?? string.Empty,
                title = DicTools.GetValueString(dic, "title") ?? string.Empty,
                meta = DicTools.GetValueString(dic, "meta") ?? string.Empty,
                stepsMd = DicTools.GetValueString(dic, "steps_md") ?? string.Empty,
                tipMd = DicTools.GetValueString(dic, "tip_md") ?? string.Empty,
                videoUrl = DicTools.GetValueString(dic, "video_url") ?? string.Empty,
                pageUrl = DicTools.GetValueString(dic, "page_url") ?? string.Empty
            };
        }
    }

    /// <summary>
    /// Loads and caches help topics from the backend.
    /// A failed load is retried after a short cooldown instead of frozen in the cache,
    /// so stopping the backend mid-session is not a dead end.
    /// </summary>
    public static class HelpTopicService
    {
        private const string BUBBLE_PREFIX = "HelpBubble_";
        private const string TITLE_SUFFIX = "_Title";
        /// <summary>
        /// A failed entry keeps being served until this many seconds have passed, then the next
        /// fetch goes to the network again.
        /// </summary>
        private const float ERROR_RETRY_SECONDS = 60f;
        /// <summary>
        /// Lists that loaded fine are refetched after 30 minutes; single topics that loaded fine
        /// never expire.
        /// </summary>
        private const float LIST_TTL_SECONDS = 1800f;

        private static readonly Dictionary<string, Entry> _cache = new Dictionary<string, Entry>();
        private static readonly Dictionary<string, ListEntry> _listCache = new Dictionary<string, ListEntry>();

        private class Entry
        {
            public HelpTopic topic;
            public float failedAt = -1f;
        }

        private class ListEntry
        {
            public List<HelpTopic> topics = new List<HelpTopic>();
            public float failedAt = -1f;
            public float fetchedAt = -1f;
        }

        /// <summary>
        /// "HelpBubble_museum_video_Title" -> "museum_video". Null when titleKey is not a bubble title key.
        /// </summary>
        public static string TopicFromTitleKey(string titleKey)
        {
            if (string.IsNullOrEmpty(titleKey))
                return null;
            if (!titleKey.StartsWith(BUBBLE_PREFIX) || !titleKey.EndsWith(TITLE_SUFFIX))
                return null;

            int start = BUBBLE_PREFIX.Length;
            // Requiring a positive length rejects "HelpBubble__Title", whose topic part would be
            // empty.
            int length = titleKey.Length - start - TITLE_SUFFIX.Length;
            if (length <= 0)
                return null;

            return titleKey.Substring(start, length);
        }

        /// <summary>
        /// Turns a path such as "/includes?path=faq/question.php" into a full URL the
        /// external browser can open. Already-absolute URLs are returned as-is.
        /// </summary>
        public static string AbsoluteUrl(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;
            if (path.StartsWith("http://") || path.StartsWith("https://"))
                return path;
            // A relative path gets a leading slash if it lacks one, e.g. "faq/x" becomes
            // ".../faq/x".
            return "https://api.app-backend.example".TrimEnd('/') + (path.StartsWith("/") ? path : "/" + path);
        }

        public static bool TryGetCached(string topic, out HelpTopic result)
        {
            result = null;
            if (string.IsNullOrEmpty(topic) || !_cache.TryGetValue(topic, out var entry))
                return false;
            // A failed entry still counts as a hit (with a null topic) during the cooldown, so
            // callers do not hammer the backend.
            if (entry.failedAt >= 0f && Time.realtimeSinceStartup - entry.failedAt > ERROR_RETRY_SECONDS)
                return false;
            result = entry.topic;
            return true;
        }

        public static bool TryGetCachedList(string topic, out List<HelpTopic> result)
        {
            result = null;
            if (string.IsNullOrEmpty(topic) || !_listCache.TryGetValue(topic, out var entry))
                return false;

            float now = Time.realtimeSinceStartup;
            if (entry.failedAt >= 0f)
            {
                if (now - entry.failedAt > ERROR_RETRY_SECONDS)
                    return false;
            }
            else if (entry.fetchedAt >= 0f && now - entry.fetchedAt > LIST_TTL_SECONDS)
            {
                return false;
            }

            result = entry.topics;
            return true;
        }

        /// <summary>
        /// True only when the last attempt failed (e.g. no network). An empty list is not a failure.
        /// </summary>
        public static bool ListFailed(string topic)
        {
            return !string.IsNullOrEmpty(topic)
                && _listCache.TryGetValue(topic, out var entry)
                && entry.failedAt >= 0f;
        }

        /// <summary>
        /// Same as FetchEnum for a topic whose articles all share this same key.
        /// </summary>
        public static System.Collections.IEnumerator FetchListEnum(string topic, Action<List<HelpTopic>> done)
        {
            if (TryGetCachedList(topic, out var cached))
            {
                done?.Invoke(cached);
                yield break;
            }

            var ws = new WebServiceApiHelpTopicArticles(topic);

            yield return ws.Run(0);

            // fetchedAt is set even on failure, but the TTL only applies to entries that have no
            // failedAt.
            var entry = new ListEntry { fetchedAt = Time.realtimeSinceStartup };

            if (ws.hasFailed)
            {
                entry.failedAt = Time.realtimeSinceStartup;
            }
            else
            {
                try
                {
                    // A response without an "items" list is handled like a network failure, so it
                    // gets retried after the cooldown.
                    if (!(JSON.Deserialize(ws.response) is Dictionary<string, object> root)
                        || !root.TryGetValue("items", out var itemsObj)
                        || !(itemsObj is List<object> items))
                        throw new FormatException("no items list");

                    foreach (object o in items)
                    {
                        var parsed = HelpTopic.FromDic(o as Dictionary<string, object>);
                        if (parsed != null)
                            entry.topics.Add(parsed);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[HelpTopicService] Bad list for " + topic + ": " + ex.Message);
                    // Items parsed before the exception are dropped, so a partly parsed list is
                    // never cached.
                    entry.topics.Clear();
                    entry.failedAt = Time.realtimeSinceStartup;
                }
            }

            // Reaching the network but seeing nothing (for example when not logged in)
            // must not blank out a previously good list.
            if (entry.failedAt >= 0f
                && _listCache.TryGetValue(topic, out var previous)
                && previous.topics.Count > 0)
            {
                // The good list is kept and now counts as failed, so callers see stale data and
                // ListFailed also returns true for it.
                previous.failedAt = entry.failedAt;
                done?.Invoke(previous.topics);
                yield break;
            }

            _listCache[topic] = entry;
            done?.Invoke(entry.topics);
        }

        /// <summary>
        /// Coroutine variant: invokes <paramref name="done"/> (possibly with null) when the
        /// topic is available from cache or a fresh network attempt completes.
        /// </summary>
        public static System.Collections.IEnumerator FetchEnum(string topic, Action<HelpTopic> done)
        {
            if (TryGetCached(topic, out var cached))
            {
                done?.Invoke(cached);
                yield break;
            }

            var ws = new WebServiceApiHelpTopic(topic);
            yield return ws.Run(0);

            var entry = new Entry();

            if (!ws.hasFailed)
            {
                try
                {
                    // A body that is not a JSON object gives a null topic, which is then recorded
                    // as a failure.
                    entry.topic = HelpTopic.FromDic(JSON.Deserialize(ws.response) as Dictionary<string, object>);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[HelpTopicService] Bad answer for " + topic + ": " + ex.Message);
                }

                if (entry.topic == null)
                    entry.failedAt = Time.realtimeSinceStartup;
            }
            else if (ws.errorCode != 404)
            {
                // An unknown key (404) is genuine and not worth retrying;
                // anything else (network error, server error) is.
                entry.failedAt = Time.realtimeSinceStartup;
            }

            _cache[topic] = entry;
            done?.Invoke(entry.topic);
        }
    }
}
