/*
 * Builds the voice list for the app. RefreshAsync fills manifest from the first non-empty source
 * among the remote URL, a cached copy written after each remote fetch that parses, and a file
 * under StreamingAssets. BuildEntries then turns each manifest voice into a CatalogEntry. Status
 * comes from persistentDataPath/voices: a voice without {id}.meta.json or with missing files is
 * Available; otherwise the SHA256 stored in that meta file is compared with the manifest's. Edge
 * voices skip the disk check and count as Downloaded. BuildEntries reads whatever manifest holds,
 * so it returns nothing until a RefreshAsync has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Loads the voice manifest (remote with local fallbacks) and resolves per-voice
/// download state by comparing local .meta.json SHA256s to the manifest.
/// </summary>
public class VoiceCatalog
{
    /// <summary>
    /// Lives in persistentDataPath; it is written after every remote fetch that parses and read
    /// back when the remote step yields nothing.
    /// </summary>
    private const string CacheFileName = "voices_manifest_cache.json";
    /// <summary>
    /// Read from Application.streamingAssetsPath as the last source, once both the remote fetch and
    /// the cache come back empty.
    /// </summary>
    private const string StreamingAssetsFallback = "voices_manifest.json";

    /// <summary>Engine tag for the local Piper voices (default for manifest rows
    /// that don't specify an engine).</summary>
    public const string EnginePiper = "piper";

    /// <summary>Engine tag for Kokoro voices.</summary>
    public const string EngineKokoro = "kokoro";

    /// <summary>Engine tag for the remote Edge voices (no local download —
    /// Download marks them ready without touching the network).</summary>
    public const string EngineEdge = "edge";

    /// <summary>
    /// May be null or empty, in which case RefreshAsync skips the network and goes straight to the
    /// cache.
    /// </summary>
    private readonly string _manifestUrl;

    /// <summary>
    /// JsonUtility maps JSON keys onto these public fields by name, so renaming a field stops it
    /// being filled from the manifest.
    /// </summary>
    [Serializable]
    public class Manifest
    {
        public int version;
        public string lastUpdated;
        public ManifestVoice[] voices;
    }

    /// <summary>
    /// One voice row; files lists what gets downloaded, what the status check hashes and what
    /// BuildEntries sizes.
    /// </summary>
    [Serializable]
    public class ManifestVoice
    {
        public string id;
        public int displayIndex;
        public string gender;
        public string languageCode;
        public string speakerId;
        public string license;
        public string engine;       // "piper" | "kokoro" | "edge" — empty
                                    // resolves to piper for back-compat.
        public string renderUrl;
        public ManifestFile[] files;
    }

    /// <summary>Resolves the engine tag from a manifest row, defaulting
    /// to Piper when the row pre-dates the engine field.</summary>
    public static string ResolveEngine(ManifestVoice v)
    {
        // A null row or an empty engine falls through to Piper; otherwise the tag is lower-cased
        // so "Kokoro" and "kokoro" both equal the constants.
        if (!string.IsNullOrEmpty(v?.engine))
        {
            return v.engine.ToLowerInvariant();
        }

        return EnginePiper;
    }

    /// <summary>True for engines that don't store assets locally.</summary>
    public static bool IsRemoteEngine(string engine) => engine == EngineEdge;

    /// <summary>
    /// The sha256 value is compared case-insensitively with the stored meta value, and size is
    /// summed into CatalogEntry.totalSize.
    /// </summary>
    [Serializable]
    public class ManifestFile
    {
        public string name;
        public string url;
        public string sha256;
        public long size;
    }

    public enum Status
    {
        Available,      // Not downloaded
        Downloaded,     // On disk and matches manifest
        Updatable,      // On disk but manifest has different hashes
    }

    /// <summary>
    /// totalSize is the sum of the sizes the manifest declares for the voice's files, computed in
    /// BuildEntries, not measured on disk.
    /// </summary>
    public class CatalogEntry
    {
        public ManifestVoice voice;
        public Status status;
        public long totalSize;
    }

    public Manifest manifest { get; private set; }
    public bool isFetching { get; private set; }

    public VoiceCatalog(string manifestUrl)
    {
        _manifestUrl = manifestUrl;
    }

    /// <summary>Fetch the manifest from the remote URL; fall back to last cached copy;
    /// fall back to StreamingAssets baked-in copy. Updates <see cref="manifest"/>.</summary>
    public async Task<bool> RefreshAsync()
    {
        // A call made while another is still awaiting returns false at once and leaves manifest
        // untouched.
        if (isFetching) return false;

        isFetching = true;

        try
        {
            // 1. Try remote.
            string json = await TryFetchRemote();

            // 2. Fall through to the cached copy if remote fetch failed.
            if (string.IsNullOrEmpty(json)) json = TryReadCached();

            // 3. Last resort: shipped StreamingAssets copy.
            if (string.IsNullOrEmpty(json)) json = await TryReadStreamingAssets();

            if (string.IsNullOrEmpty(json))
            {
                Debug.LogWarning("[VoiceCatalog] No manifest available (remote/cache/streaming all empty).");
                return false;
            }

            // manifest is only replaced once some source produced text; when all three are empty
            // the previous manifest stays as it was.
            manifest = JsonUtility.FromJson<Manifest>(json);
            return manifest != null;
        }
        finally
        {
            // Cleared in finally so an exception from a source or from the parse doesn't leave
            // every later refresh returning false.
            isFetching = false;
        }
    }

    /// <summary>
    /// Build catalog entries by comparing the manifest's per-voice file SHA256 entries
    /// against `{voiceId}.meta.json` on disk.
    /// </summary>
    public List<CatalogEntry> BuildEntries()
    {
        var result = new List<CatalogEntry>();
        // No refresh yet, or a manifest without voices, gives an empty list rather than null.
        if (manifest?.voices == null) return result;

        foreach (var v in manifest.voices)
        {
            // Rows without an id are dropped, since the id names every local file the status check
            // looks for.
            if (v == null || string.IsNullOrEmpty(v.id)) continue;

            // Engine gate: only surface Kokoro voices for developers.
            // A separate build variant also hides them.
            if (ResolveEngine(v) == EngineKokoro && !IsDeveloper()) continue;

            var entry = new CatalogEntry { voice = v, status = ResolveStatus(v) };

            // A voice with no files still gets an entry, with totalSize 0.
            if (v.files != null)
            {
                foreach (var f in v.files)
                {
                    entry.totalSize += f.size;
                }
            }

            result.Add(entry);
        }

        return result;
    }

    /// <summary>
    /// True only when the build flag is off and the app manager, its user manager and the developer
    /// flag are all present and set; any missing link yields false and hides Kokoro rows.
    /// </summary>
    private static bool IsDeveloper()
    {
        return !App.Managers.AppManager.IS_SYDAREN_BUILD
            && App.Managers.AppManager.instance != null
            && App.Managers.AppManager.instance.userManager != null
            && App.Managers.AppManager.instance.userManager.IsDeveloper;
    }

    private static Status ResolveStatus(ManifestVoice v)
    {
        string engine = ResolveEngine(v);

        // Edge voices have no local assets to track — they always count
        // as Downloaded.
        if (IsRemoteEngine(engine))
        {
            return Status.Downloaded;
        }

        // Every local artifact for a voice sits in persistentDataPath/voices and is named from
        // v.id, e.g. id "en-a" gives en-a.meta.json there.
        string destinationDir = Path.Combine(Application.persistentDataPath, "voices");
        string metaPath = Path.Combine(destinationDir, v.id + ".meta.json");

        // The meta file is checked first, so model files on disk without it still show as
        // Available.
        if (!File.Exists(metaPath)) return Status.Available;

        if (engine == EngineKokoro)
        {
            return ResolveKokoroStatus(v, destinationDir, metaPath);
        }

        return ResolvePiperStatus(v, destinationDir, metaPath);
    }

    private static Status ResolvePiperStatus(ManifestVoice v, string voicesDir, string meta)
    {
        string localOnnx = Path.Combine(voicesDir, v.id + ".onnx");
        string localOnnxJson = Path.Combine(voicesDir, v.id + ".onnx.json");
        // Both the model and its config must exist, but only the .onnx hash is then compared, so a
        // changed config alone does not mark the voice Updatable.
        if (!File.Exists(localOnnx) || !File.Exists(localOnnxJson)) return Status.Available;

        var storedOnnxSha = ReadStoredSha(meta, "onnxSha256");
        var manifestOnnxSha = FindManifestSha(v, ".onnx", true);

        return CompareSha(storedOnnxSha, manifestOnnxSha);
    }

    private static Status ResolveKokoroStatus(ManifestVoice v, string voicesDir, string meta)
    {
        // Stored `modelFilename` is the model file saved at download time.
        string storedModelFilename = ReadStoredString(meta, "modelFilename");
        // Falls back to {id}.model.onnx when the meta file has no modelFilename or can't be read.
        if (string.IsNullOrEmpty(storedModelFilename))
        {
            storedModelFilename = v.id + ".model.onnx";
        }

        string localModel = Path.Combine(voicesDir, storedModelFilename);
        string localVoices = Path.Combine(voicesDir, v.id + ".voices.bin");
        string localTokens = Path.Combine(voicesDir, v.id + ".tokens.txt");
        string localEspeak = Path.Combine(voicesDir, v.id + ".espeak-ng-data");

        // The espeak data is probed as a directory, not an archive, and any one of the four pieces
        // missing makes the voice Available.
        if (!File.Exists(localModel)
            || !File.Exists(localVoices)
            || !File.Exists(localTokens)
            || !Directory.Exists(localEspeak))
        {
            return Status.Available;
        }

        var storedModelSha = ReadStoredSha(meta, "modelSha256");
        var manifestModelSha = FindKokoroModelSha(v);

        return CompareSha(storedModelSha, manifestModelSha);
    }

    /// <summary>Returns the SHA256 of the first model entry (int8 or fp32)
    /// in the manifest.</summary>
    private static string FindKokoroModelSha(ManifestVoice v)
    {
        if (v?.files == null) return null;

        // Files are scanned in manifest order and the first name ending in either model suffix
        // wins, so a voice listing both uses whichever comes first.
        foreach (var f in v.files)
        {
            if (f == null || f.name == null) continue;
            var lower = f.name.ToLowerInvariant();
            if (lower.EndsWith("model.int8.onnx") || lower.EndsWith("model.onnx"))
            {
                return f.sha256;
            }
        }

        return null;
    }

    private static Status CompareSha(string localSha, string remoteSha)
    {
        // Worked cases: local "AB" vs remote "ab" gives Downloaded; local "ab" vs remote "cd"
        // gives Updatable; local null vs remote "cd" gives Updatable; an empty or null remote
        // gives Downloaded whatever is stored.
        bool hashesMatch = !string.IsNullOrEmpty(localSha)
            && !string.IsNullOrEmpty(remoteSha)
            && string.Equals(localSha, remoteSha, StringComparison.OrdinalIgnoreCase);

        if (!hashesMatch)
        {
            // A manifest row without a hash can't show that an update exists, so the voice stays
            // Downloaded.
            return string.IsNullOrEmpty(remoteSha) ? Status.Downloaded : Status.Updatable;
        }

        return Status.Downloaded;
    }

    private static string FindManifestShaByBasename(ManifestVoice v, string basename)
    {
        if (v?.files == null) return null;

        string lower = basename.ToLowerInvariant();
        foreach (var f in v.files)
        {
            if (f == null || f.name == null) continue;
            if (f.name.ToLowerInvariant().EndsWith(lower)) return f.sha256;
        }

        return null;
    }

    /// <summary>
    /// Shape of {id}.meta.json as read back; fields absent from the file stay null.
    /// </summary>
    [Serializable]
    private class LocalVoiceMeta
    {
        public string onnxSha256;
        public string configSha256;
        public string modelSha256;
        public string voicesBinSha256;
        public string modelFilename;
    }

    private static string ReadStoredSha(string metaPath, string field)
    {
        try
        {
            // The meta file is read and parsed again on every call; a file that is unreadable or
            // fails to parse is logged and treated as having no hash.
            var meta = JsonUtility.FromJson<LocalVoiceMeta>(File.ReadAllText(metaPath));
            if (meta == null) return null;
            switch (field)
            {
                case "onnxSha256": return meta.onnxSha256;
                case "configSha256": return meta.configSha256;
                case "modelSha256": return meta.modelSha256;
                case "voicesBinSha256": return meta.voicesBinSha256;
                // Unknown field names return null instead of throwing.
                default: return null;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VoiceCatalog] ReadStoredSha {metaPath}: {e.Message}");
            return null;
        }
    }

    private static string ReadStoredString(string metaPath, string field)
    {
        try
        {
            var meta = JsonUtility.FromJson<LocalVoiceMeta>(File.ReadAllText(metaPath));
            if (meta == null) return null;
            // Only modelFilename is supported; any other field name returns null.
            if (field == "modelFilename") return meta.modelFilename;
            return null;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VoiceCatalog] ReadStoredString {metaPath}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the sha256 of the first file whose lower-cased name ends with extension; excludeJson
    /// also skips names ending in .onnx.json.
    /// </summary>
    private static string FindManifestSha(ManifestVoice v, string extension, bool excludeJson = false)
    {
        if (v?.files == null) return null;

        foreach (var f in v.files)
        {
            if (f == null || f.name == null) continue;
            var lower = f.name.ToLowerInvariant();
            if (excludeJson && lower.EndsWith(".onnx.json")) continue;
            if (lower.EndsWith(extension)) return f.sha256;
        }

        return null;
    }

    private async Task<string> TryFetchRemote()
    {
        if (string.IsNullOrEmpty(_manifestUrl)) return null;

        try
        {
            using (var req = UnityWebRequest.Get(_manifestUrl))
            {
                // Ten-second request timeout; when it expires the result is not Success, so
                // RefreshAsync falls through to the cache.
                req.timeout = 10;
                // SendWebRequest is polled with Task.Yield rather than awaited directly, resuming
                // on each yield until the operation reports done.
                var op = req.SendWebRequest();
                while (!op.isDone) await Task.Yield();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[VoiceCatalog] Remote fetch failed: {req.error}");
                    return null;
                }

                string json = req.downloadHandler.text;

                // Parsing before the cache write keeps a body that fails to parse out of the cache
                // file; such a body ends in a null return, either here or through the outer catch.
                if (JsonUtility.FromJson<Manifest>(json) == null)
                {
                    Debug.LogWarning("[VoiceCatalog] Remote manifest could not be parsed.");
                    return null;
                }

                // Cache for future offline runs.
                try
                {
                    // A failed cache write is only logged; the fetched JSON is still returned and
                    // used.
                    var cachedPath = Path.Combine(Application.persistentDataPath, CacheFileName);
                    File.WriteAllText(cachedPath, json);
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[VoiceCatalog] cache write failed: {e.Message}");
                }

                return json;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VoiceCatalog] Remote fetch exception: {e.Message}");
            return null;
        }
    }

    private static string TryReadCached()
    {
        try
        {
            var cachedPath = Path.Combine(Application.persistentDataPath, CacheFileName);
            // A missing file and a read error both give null, letting RefreshAsync move on to the
            // StreamingAssets copy.
            return File.Exists(cachedPath) ? File.ReadAllText(cachedPath) : null;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VoiceCatalog] cache read failed: {e.Message}");
            return null;
        }
    }

    private static async Task<string> TryReadStreamingAssets()
    {
        try
        {
            string p = Path.Combine(Application.streamingAssetsPath, StreamingAssetsFallback);

            // Yields once so the method completes asynchronously, then reads the file
            // synchronously through the File APIs.
            await Task.Yield();
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VoiceCatalog] StreamingAssets read failed: {e.Message}");
            return null;
        }
    }
}
