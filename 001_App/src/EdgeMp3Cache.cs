using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

/// <summary>
/// Persistent MP3 cache for text-to-speech audio. Keys on SHA-256(voiceId + "\0" + text)
/// so the same (voice, text) pair always maps to the same blob file. Bounded to
/// 50 MB with LRU eviction (last-read timestamp) and a 7-day TTL.
/// </summary>
public class EdgeMp3Cache
{
    [Serializable]
    class Entry
    {
        public string key;
        public long sizeBytes;
        public long createdAtTicks;
        public long lastAccessTicks;
    }

    [Serializable]
    class IndexFile
    {
        public List<Entry> entries = new List<Entry>();
    }

    /// <summary>
    /// 50 MB cap, e.g. 52,428,800 bytes; eviction runs only after a Put.
    /// </summary>
    private const long CapBytes = 50L * 1024 * 1024;
    private static readonly TimeSpan Ttl = TimeSpan.FromDays(7);
    private const string IndexFileName = "index.json";

    private readonly string _dir;
    private readonly string _indexPath;
    private readonly Dictionary<string, Entry> _index = new Dictionary<string, Entry>();
    private bool _dirty;
    /// <summary>
    /// Starts at zero, so the first MaybeFlush flushes once five seconds of real time have passed
    /// since startup.
    /// </summary>
    private float _lastFlushTime;

    public EdgeMp3Cache()
    {
        _dir = Path.Combine(Application.persistentDataPath, "tts_cache", "edge");
        _indexPath = Path.Combine(_dir, IndexFileName);
    }

    /// <summary>
    /// Creates the directory, reads the index, drops TTL-expired entries, and
    /// cleans orphan blob files on disk (blobs missing from the index get
    /// deleted). Failures are swallowed and logged so a broken cache never breaks TTS.
    /// </summary>
    public void Init()
    {
        try
        {
            Directory.CreateDirectory(_dir);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[EdgeMp3Cache] mkdir failed: {e.Message}");
            // If the directory cannot be made, the index stays as it was and nothing is flushed.
            return;
        }

        _index.Clear();

        if (File.Exists(_indexPath))
        {
            try
            {
                string json = File.ReadAllText(_indexPath);
                IndexFile parsed = JsonUtility.FromJson<IndexFile>(json);
                if (parsed?.entries != null)
                {
                    var now = DateTime.UtcNow;
                    foreach (var e in parsed.entries)
                    {
                        if (e == null || string.IsNullOrEmpty(e.key)) continue;
                        // TTL check on createdAt.
                        var created = new DateTime(e.createdAtTicks, DateTimeKind.Utc);
                        // Expiry counts from createdAt, so a blob read daily still ages out after
                        // seven days.
                        if (now - created > Ttl)
                        {
                            TryDeleteBlob(e.key);
                            continue;
                        }
                        // Entries whose blob has gone are dropped, so their keys are rebuilt on
                        // the next Put.
                        if (!File.Exists(BlobPath(e.key))) continue;
                        _index[e.key] = e;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[EdgeMp3Cache] index parse failed: {e.Message}");
            }
        }

        // Orphan cleanup: any .mp3 file without an index entry is deleted.
        try
        {
            // Only .mp3 files are scanned; leftover ".part" files are not removed here.
            foreach (var f in Directory.GetFiles(_dir, "*.mp3"))
            {
                string key = Path.GetFileNameWithoutExtension(f);
                if (!_index.ContainsKey(key))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }

        // Forced dirty so the pruned index overwrites the file on disk.
        _dirty = true;
        Flush();
    }

    /// <summary>
    /// Returns true with the MP3 bytes on hit; false on miss or unreadable blob.
    /// </summary>
    public bool TryGet(string voiceId, string text, out byte[] mp3)
    {
        mp3 = null;
        string key = ComputeKey(voiceId, text);
        if (!_index.TryGetValue(key, out Entry entry)) return false;

        string path = BlobPath(key);
        if (!File.Exists(path))
        {
            // Index-file desync — drop it and report miss.
            _index.Remove(key);
            _dirty = true;
            return false;
        }

        try
        {
            mp3 = File.ReadAllBytes(path);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[EdgeMp3Cache] read {key}: {e.Message}");
            return false;
        }

        // A hit refreshes LRU order but not the TTL.
        entry.lastAccessTicks = DateTime.UtcNow.Ticks;
        _dirty = true;
        MaybeFlush();
        return true;
    }

    /// <summary>
    /// Writes the MP3 (tmp + rename) and inserts / updates the
    /// index entry. Evicts until the cap is respected. Callers should guard
    /// against writing error-page payloads — this method does
    /// not sanity-check the content.
    /// </summary>
    public void Put(string voiceId, string text, byte[] mp3)
    {
        if (mp3 == null || mp3.Length == 0) return;

        string key = ComputeKey(voiceId, text);
        string dest = BlobPath(key);
        // Writing to a side file first means a failed write never leaves a half blob under the
        // real name.
        string tmp = dest + ".part";

        try
        {
            File.WriteAllBytes(tmp, mp3);
            // File.Move fails if the target exists, so the old blob is deleted first; between the
            // two steps neither file is readable.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[EdgeMp3Cache] write {key}: {e.Message}");
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            return;
        }

        long now = DateTime.UtcNow.Ticks;
        if (!_index.TryGetValue(key, out Entry entry))
        {
            // createdAt is set only for a new key, so rewriting the same text keeps the original
            // TTL start.
            entry = new Entry { key = key, createdAtTicks = now };
            _index[key] = entry;
        }
        entry.sizeBytes = mp3.Length;
        entry.lastAccessTicks = now;

        _dirty = true;
        // The new entry is the newest by access time, so it is evicted last, but it is still
        // evicted if it alone exceeds the cap.
        EvictIfOver();
        Flush();
    }

    /// <summary>Writes index.json if the dirty flag is set. Throttled by MaybeFlush.</summary>
    public void Flush()
    {
        if (!_dirty) return;
        try
        {
            var file = new IndexFile();
            file.entries.AddRange(_index.Values);
            string json = JsonUtility.ToJson(file);
            File.WriteAllText(_indexPath, json);
            _dirty = false;
            _lastFlushTime = Time.realtimeSinceStartup;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[EdgeMp3Cache] flush failed: {e.Message}");
        }
    }

    private void MaybeFlush()
    {
        // Flushes at most once every five seconds after reads; Put and Init flush right away.
        if (Time.realtimeSinceStartup - _lastFlushTime > 5f) Flush();
    }

    private void EvictIfOver()
    {
        long total = 0;
        // Uses the recorded sizes, not the sizes on disk.
        foreach (var e in _index.Values) total += e.sizeBytes;
        if (total <= CapBytes) return;

        var sorted = new List<Entry>(_index.Values);
        // Oldest last-access first, so the least recently read blobs go first.
        sorted.Sort((a, b) => a.lastAccessTicks.CompareTo(b.lastAccessTicks));
        foreach (var e in sorted)
        {
            if (total <= CapBytes) break;
            TryDeleteBlob(e.key);
            _index.Remove(e.key);
            total -= e.sizeBytes;
        }
    }

    private void TryDeleteBlob(string key)
    {
        try
        {
            string path = BlobPath(key);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    private string BlobPath(string key) => Path.Combine(_dir, key + ".mp3");

    private static string ComputeKey(string voiceId, string text)
    {
        using (var sha = SHA256.Create())
        {
            // The NUL separator keeps pairs apart, e.g. ("ab","c") and ("a","bc") hash
            // differently.
            byte[] combined = Encoding.UTF8.GetBytes(voiceId + "\0" + text);
            byte[] hash = sha.ComputeHash(combined);
            // SHA-256 gives 32 bytes, so the key is 64 hex characters.
            var sb = new StringBuilder(64);
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }
}
