/*
 * Models one image or sound asset of an ambiance and keeps a local file cache of its bytes.
 * AmbianceAsset fills every field from a payload dictionary through DicTools and raises
 * onDataUpdatedAction after each reload, while ParseKind and KindToString convert the kind between
 * the enum and its wire text. AmbianceAssetCache.EnsureLocal turns an asset into a file under
 * CacheDir. LocalPath builds the file name from the id, the updatedAt version and an extension,
 * and an existing file counts as a hit. Otherwise the bytes are downloaded, written through a
 * temporary file, and older versions of the same id are deleted, after which the path is stored in
 * the asset's localPath and passed to the callback.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

/// <summary>
/// Media asset d'une Ambiance (image ou son).
/// </summary>
[Serializable]
public class AmbianceAsset
{
    public const string KEY_ID              = "id";
    public const string KEY_KIND            = "kind";
    public const string KEY_TITLE           = "title";
    public const string KEY_URL             = "url";
    public const string KEY_MIME            = "mime";
    public const string KEY_DURATION        = "duration";
    public const string KEY_FRAME_COUNT     = "frame_count";
    public const string KEY_WIDTH           = "width";
    public const string KEY_HEIGHT          = "height";
    public const string KEY_UPDATED_AT      = "updated_at";

    /// <summary>
    /// The numeric values are explicit, and Unknown (0) is also what a missing or unrecognised kind
    /// string becomes.
    /// </summary>
    public enum Kind
    {
        Unknown      = 0,
        Sound        = 1,
        ImageStatic  = 2,
        ImageAnimated= 3,
    }

    public string id;
    public Kind kind;
    public string title;
    public string url;
    public string mime;
    public float duration;
    public int frameCount;
    public int width;
    public int height;
    public DateTime updatedAt;
    
    // Local file path (set by the client after download).
    // Not read from the payload.
    public string localPath = null;

    /// <summary>Appelée quand l'asset est mis à jour.</summary>
    public event Action<AmbianceAsset> onDataUpdatedAction;
        
    /// <summary>
    /// Contructeur à partir d'un dictionnaire de données.
    /// </summary>
    /// <param name="dic">Données à charger</param>
    public AmbianceAsset(Dictionary<string, object> dic)
    {
        // No handler can be subscribed yet, so the event raised at the end of UpdateData has no
        // effect here.
        UpdateData(dic);
    }

    /// <summary>
    /// Leaves url, duration, frame count, size and updatedAt at their defaults, so LocalPath gives
    /// such an asset version 0 and ExtensionFor falls back to .bin when the mime is not in its
    /// table.
    /// </summary>
    public AmbianceAsset(string id, Kind kind, string title, string mime)
    {
        this.id     = id;
        this.kind   = kind;
        this.title  = title;
        this.mime   = mime;
    }

    // Destructeur
    ~AmbianceAsset()
    {
        onDataUpdatedAction = null;
    }

    /// <summary>
    /// Met à jour les données de l'asset.
    /// </summary>
    public void UpdateData(Dictionary<string, object> dic)
    {
        // Every field is overwritten, so a key missing from dic resets that field to null or 0
        // instead of keeping its old value; localPath is not touched.
        id          = DicTools.GetValueString(dic, KEY_ID, null);
        kind        = ParseKind(DicTools.GetValueString(dic, KEY_KIND, null));
        title       = DicTools.GetValueString(dic, KEY_TITLE, null);
        url         = DicTools.GetValueString(dic, KEY_URL, null);
        mime        = DicTools.GetValueString(dic, KEY_MIME, null);
        duration    = DicTools.GetValueFloat(dic, KEY_DURATION, 0f);
        frameCount  = DicTools.GetValueInt32(dic, KEY_FRAME_COUNT, 0);
        width       = DicTools.GetValueInt32(dic, KEY_WIDTH, 0);
        height      = DicTools.GetValueInt32(dic, KEY_HEIGHT, 0);

        // On a missing or unparsable value TryParse leaves updatedAt at DateTime.MinValue, which
        // LocalPath treats as version 0.
        DateTime.TryParse(DicTools.GetValueString(dic, KEY_UPDATED_AT, null), out updatedAt);

        // Raised only after all fields are assigned, so handlers see the complete new state.
        onDataUpdatedAction?.Invoke(this);
    }

    /// <summary>
    /// Matching is exact and case-sensitive; null, "Sound" or any other text gives Kind.Unknown.
    /// </summary>
    public static Kind ParseKind(string raw)
    {
        switch (raw)
        {
            case "sound":           return Kind.Sound;
            case "image_static":    return Kind.ImageStatic;
            case "image_animated":  return Kind.ImageAnimated;
            default:                return Kind.Unknown;
        }
    }

    /// <summary>
    /// Inverse of ParseKind for the three known kinds; Unknown becomes "unknown", which ParseKind
    /// maps back to Unknown.
    /// </summary>
    public static string KindToString(Kind k)
    {
        switch (k)
        {
            case Kind.Sound:         return "sound";
            case Kind.ImageStatic:   return "image_static";
            case Kind.ImageAnimated: return "image_animated";
            default:                 return "unknown";
        }
    }

    /// <summary>
    /// Static and animated images both count as images.
    /// </summary>
    public bool IsImage => kind == Kind.ImageStatic || kind == Kind.ImageAnimated;
    public bool IsSound => kind == Kind.Sound;
}

/// <summary>
/// Local cache for Ambiance assets.
/// </summary>
public static class AmbianceAssetCache
{
    /// <summary>
    /// Recomputed on every access from Unity's persistentDataPath; all cache files sit directly in
    /// this folder.
    /// </summary>
    public static string CacheDir => System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "Ambiances");

    /// <summary>
    /// Builds the name "{id}_{version}{extension}", where version is the Unix time in seconds of
    /// updatedAt converted to UTC. For example, id "rain", version 42 and mime audio/mpeg give
    /// rain_42.mp3. A new updatedAt yields a new name, so EnsureLocal misses the cache and
    /// downloads again. Returns null for a null asset or an empty id.
    /// </summary>
    public static string LocalPath(AmbianceAsset asset)
    {
        if (asset == null || string.IsNullOrEmpty(asset.id))
        {
            return null;
        }
        var ext   = ExtensionFor(asset);
        var ver   = (long)((asset.updatedAt == default) ? 0 : new DateTimeOffset(asset.updatedAt.ToUniversalTime()).ToUnixTimeSeconds());
        var safe  = SafeId(asset.id);
        return System.IO.Path.Combine(CacheDir, $"{safe}_{ver}{ext}");
    }
    
    /// <summary>
    /// Returns the id unchanged when it holds only ASCII letters, digits, '_' and '-'; any other
    /// character switches to a hashed name that is usable as a file name.
    /// </summary>
    private static string SafeId(string id)
    {
        foreach (var c in id)
        {
            var ok = (c >= 'a' && c <= 'z')
                     || (c >= 'A' && c <= 'Z')
                     || (c >= '0' && c <= '9')
                     || c == '_' || c == '-';
            if (!ok)
            {
                using var sha  = System.Security.Cryptography.SHA1.Create();
                var bytes      = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id));
                // Keeps the first 8 bytes of the SHA-1 hash of the UTF-8 id as 16 lowercase hex
                // characters behind an "h", giving 17 characters.
                return "h" + System.BitConverter.ToString(bytes, 0 , 8).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
        return id;
    }

    /// <summary>
    /// Unity coroutine that puts the asset's bytes on disk. Each exit path invokes onResult once,
    /// with the local path on success and null on any failure, so callers can rely on the callback
    /// alone.
    /// </summary>
    public static System.Collections.IEnumerator EnsureLocal(AmbianceAsset asset, Action<string> onResult)
    {
        if (asset == null) 
        {
            onResult?.Invoke(null);
            yield break;
        }
        var localPath = LocalPath(asset);
        if (string.IsNullOrEmpty(localPath)) 
        {
            onResult?.Invoke(null);
            yield break;
        }

        try
        {
            System.IO.Directory.CreateDirectory(CacheDir);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError($"[AmbianceAssetCache] CreateDirectory failed: {e.Message}");
            onResult?.Invoke(null);
            yield break;
        }

        // Cache hit ?
        if (System.IO.File.Exists(localPath))
        {
            // An existing file at the versioned path is used as it is, because written bytes reach
            // that name only through the move below.
            asset.localPath = localPath;
            onResult?.Invoke(localPath);
            yield break;
        }

        // Relative urls are joined to a fixed host; an empty url cannot be fetched and ends with
        // null.
        var remote = ResolveRemoteUrl(asset.url);
        if (string.IsNullOrEmpty(remote))
        {
            onResult?.Invoke(null);
            yield break;
        }

        // Disposed when the coroutine leaves this scope.
        using var req = UnityEngine.Networking.UnityWebRequest.Get(remote);
        yield return req.SendWebRequest();

        // Network and HTTP errors both count as failure, and the asset's localPath is left
        // unchanged.
        if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
        {
            UnityEngine.Debug.LogError($"[AmbianceAssetCache] Download failed: {req.error} url={remote}");
            onResult?.Invoke(null);
            yield break;
        }

        // An empty response is rejected, so no zero-length file is cached and later taken as a
        // hit.
        var body = req.downloadHandler.data;
        if (body == null || body.Length == 0)
        {
            UnityEngine.Debug.LogWarning($"[AmbianceAssetCache] Empty body url={remote}");
            onResult?.Invoke(null);
            yield break;
        }

        // An exception from any file step is recorded here and reported after the try block, in
        // the same way as the other failures.
        string writeError = null;
        try
        {
            // Writing to a ".part" file first keeps the final name absent until all bytes are on
            // disk.
            var tmp = localPath + ".part";
            System.IO.File.WriteAllBytes(tmp, body);
            // File.Move throws when the target exists, so any file already at that path is removed
            // first.
            if (System.IO.File.Exists(localPath))
            {
                System.IO.File.Delete(localPath);
            }
            System.IO.File.Move(tmp, localPath);
            
            // Runs only after the new file is in place, so a failed download or write never
            // deletes the previously cached version.
            CleanupStaleVersions(asset.id, localPath);
        }
        catch (Exception e)
        {
            writeError = e.Message;
        }

        if (writeError != null)
        {
            UnityEngine.Debug.LogError($"[AmbianceAssetCache] Write failed: {writeError} path={localPath}");
            onResult?.Invoke(null);
            yield break;
        }

        // Set only on success and before the callback, so handlers can read it from the asset.
        asset.localPath = localPath;
        onResult?.Invoke(localPath);
    }

    public static string FileUrl(string localPath)
    {
        if (string.IsNullOrEmpty(localPath)) return null;
        return "file://" + localPath;
    }

    /// <summary>
    /// Deletes every file in CacheDir whose name starts with the id's file-name form and an
    /// underscore, except keepPath. Failures are only logged as warnings and never reach
    /// EnsureLocal, so cleanup cannot turn a good download into a failure.
    /// </summary>
    private static void CleanupStaleVersions(string assetId, string keepPath)
    {
        try
        {
            var safe    = SafeId(assetId) + "_";
            var keep    = System.IO.Path.GetFileName(keepPath);

            var entries = System.IO.Directory.GetFiles(CacheDir, $"{safe}*");
            foreach (var entry in entries)
            {
                var name = System.IO.Path.GetFileName(entry);
                // Compared by file name and ignoring case, since GetFiles returns full paths.
                if (string.Equals(name, keep, StringComparison.OrdinalIgnoreCase)) continue;

                try { System.IO.File.Delete(entry); }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning($"[AmbianceAssetCache] Stale cleanup failed: {e.Message}");
                }
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning($"[AmbianceAssetCache] Cleanup scan failed: {e.Message}");
        }
    }
    
    /// <summary>
    /// Known audio and image mime types map to fixed extensions. Any other type takes the extension
    /// of the url path, or ".bin" when there is none, so a url ending in /track.ogg with mime
    /// audio/ogg gives .ogg.
    /// </summary>
    private static string ExtensionFor(AmbianceAsset asset)
    {
        switch (asset.mime)
        {
            case "audio/mpeg":          return ".mp3";
            case "audio/wav":
            case "audio/wave":
            case "audio/x-wav":         return ".wav";
            case "audio/aac":           return ".aac";
            case "audio/mp4":           return ".m4a";
            
            case "image/jpeg":          return ".jpg";
            case "image/png":           return ".png";
            case "image/webp":          return ".webp";
            case "image/gif":           return ".gif";
        }
        var fromUrl = System.IO.Path.GetExtension(asset.url);
        return string.IsNullOrEmpty(fromUrl) ? ".bin" : fromUrl;
    }
    
    /// <summary>
    /// Absolute http or https urls and null or empty values come back unchanged. Any other value is
    /// a path on a fixed host, joined with exactly one slash, so "media/a.mp3" and "/media/a.mp3"
    /// resolve to the same url.
    /// </summary>
    private static string ResolveRemoteUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        if (url.StartsWith("http://") || url.StartsWith("https://")) return url;
        return "https://api.ambiance-host.example".TrimEnd('/')
               + (url.StartsWith("/") ? url : "/" + url);
    }
}
