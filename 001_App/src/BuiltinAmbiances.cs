using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Managers;
using UnityEngine;
using ExternalTools;

/// <summary>
/// Materialises the built-in (bundled) Ambiance compositions and library
/// assets from <see cref="AmbianceCatalog"/> into ready-to-play
/// AmbianceAsset / Ambiance objects.
///
/// The catalog's .bytes TextAssets ride along inside the build, so no network
/// is needed. Their bytes are extracted to the asset cache path and the asset's
/// `localPath` is set to that file.
///
/// Built-in IDs use a `builtin_` prefix so they're easy to spot in logs and
/// trivially distinguishable from server UUIDs.
/// </summary>
public static class BuiltinAmbiances
{
    public const string CARDIAC_IMG_ID = "builtin_cardiac_coherence_gif";
    public const string CARDIAC_SND_ID = "builtin_cardiac_coherence_audio";

    // ── Composition catalog ───────────────────────────────────────────────────
    public const string HEART_QUARANTINE_IMG_ID = "builtin_heart_quarantine_gif";

    public const string RELAXATION_IMG_ID = "builtin_relaxation_gif";
    public const string PLEASE_CALM_MY_MIND_SND_ID = "builtin_please_calm_my_mind_audio";
    public const string SOOTHING_RELAXATION_SND_ID = "builtin_soothing_relaxation_audio";
    public const string HARMONY_RELAXATION_TUNES_SND_ID = "builtin_harmony_relaxation_tunes_audio";

    public const string CALM_IMG_ID = "builtin_calm_nothing_gif";
    public const string CALM_SND_ID = "builtin_calm_nothing_audio";

    /// <summary>
    /// Builds one AmbianceAsset from a catalog entry. The entry's
    /// ID and title are used verbatim; the bytes are extracted to the cache.
    /// </summary>
    public static AmbianceAsset BuildBuiltinAsset(
        string id,
        AmbianceAsset.Kind kind,
        string title,
        string mime,
        TextAsset bytes)
    {
        var asset = new AmbianceAsset(id, kind, title, mime);
        ExtractRawBytes(asset, bytes);
        return asset;
    }

    /// <summary>
    /// Builds a composition (gif image + audio) from a catalog entry:
    /// constructs the AmbianceAsset wrappers for the composition's image and
    /// audio bytes and links them on a new Ambiance.
    /// </summary>
    public static Ambiance GetComposition(AmbianceCatalog.Composition c)
    {
        // A null entry gives null rather than an empty ambiance, so callers must check.
        if (c == null) return null;

        string title = LocalizeTitle(c.title);

        // Suffixes derive the asset IDs from the composition ID, e.g. "builtin_calm_nothing" gives
        // "builtin_calm_nothing_gif" and "builtin_calm_nothing_audio", which match CALM_IMG_ID and
        // CALM_SND_ID.
        var img = BuildBuiltinAsset(
            id: c.id + "_gif",
            kind: AmbianceAsset.Kind.ImageAnimated,
            title: title,
            mime: "image/gif",
            bytes: c.gifBytes);

        var snd = BuildBuiltinAsset(
            id: c.id + "_audio",
            kind: AmbianceAsset.Kind.Sound,
            title: title,
            mime: "audio/mpeg",
            bytes: c.audioBytes);

        return new Ambiance(c.id, title, img, snd);
    }

    /// <summary>
    /// Builds one standalone library asset from a catalog entry.
    /// </summary>
    public static AmbianceAsset BuildLibraryAsset(AmbianceCatalog.Asset a)
    {
        if (a == null) return null;

        string title = LocalizeTitle(a.title);
        string mime = MimeFor(a.kind);
        return BuildBuiltinAsset(a.id, a.kind, title, mime, a.bytes);
    }

    // ── Library builder ───────────────────────────────────────────────────────

    /// <summary>
    /// Builds the (sounds, images) library: the server-fetched assets are taken
    /// in their server order, then the built-ins are prepended in their
    /// configured order.
    ///
    /// A built-in is skipped when it has no bytes, when this user already uploaded
    /// a server copy of it (GetUploadedServerId non-empty), or when an asset with
    /// the same title is already present in the list of its kind.
    /// </summary>
    public static void BuildLibrary(
        AmbianceCatalog catalog,
        AmbianceAssets assets,
        out List<AmbianceAsset> sounds,
        out List<AmbianceAsset> images)
    {
        // Source assets first, in their server order.
        sounds = assets != null
            ? assets.GetByKind(AmbianceAsset.Kind.Sound)
            : new List<AmbianceAsset>();
        // Server lists are taken as returned and then changed in place by InsertRange below.
        images = assets != null
            ? assets.GetAllImages()
            : new List<AmbianceAsset>();

        // With no catalog the server-only lists are still returned, never null.
        if (catalog == null || catalog.libraryAssets == null) return;

        // Title presence sets — O(1) duplicate lookups, scoped by kind so a sound
        // and an image sharing a name can't wrongly shadow one another.
        var soundTitles = TitleSet(sounds);
        var imageTitles = TitleSet(images);

        var builtinSounds = new List<AmbianceAsset>();
        var builtinImages = new List<AmbianceAsset>();

        // Titles of earlier built-ins are not added to the sets, so two built-ins with the same
        // title both survive; only server titles block one.
        foreach (var a in catalog.libraryAssets)
        {
            // Checked before BuildLibraryAsset so no cache file is written for an entry that would
            // be dropped.
            if (a == null || a.bytes == null) continue;
            // The uploaded server copy is already in the server list,
            // so the built-in is skipped here.
            if (!string.IsNullOrEmpty(GetUploadedServerId(a.id))) continue;

            // Building writes the bytes to the cache, so every kept built-in costs a disk write on
            // each library build.
            var asset = BuildLibraryAsset(a);
            if (asset == null) continue;

            // Anything that is not a sound, whether static or animated image, goes to the image
            // list.
            if (asset.IsSound)
            {
                // Titles are compared after localization, so a clash depends on the active
                // language.
                if (!soundTitles.Contains(asset.title)) builtinSounds.Add(asset);
            }
            else
            {
                if (!imageTitles.Contains(asset.title)) builtinImages.Add(asset);
            }
        }
        // Prepend the whole built-in block ahead of the (server) existing list.
        sounds.InsertRange(0, builtinSounds);
        images.InsertRange(0, builtinImages);
    }

    // ── Built-in detection ────────────────────────────────────────────────────

    /// <summary>True when the ambiance ID carries the built-in prefix.</summary>
    public static bool IsBuiltin(string ambianceId)
    {
        // The prefix check is case-sensitive and uses the current culture of StartsWith(string).
        return !string.IsNullOrEmpty(ambianceId) // Just a sanity check.
            && ambianceId.StartsWith("builtin_"); // Every built-in ID starts with this prefix, compositions and assets alike.
    }

    /// <summary>Library assets share the same prefix rule as compositions.</summary>
    public static bool IsBuiltinAssetId(string assetId)
    {
        return !string.IsNullOrEmpty(assetId) && assetId.StartsWith("builtin_");
    }

    // ── Uploaded-server-copy mapping ─────────────────────────────────────────

    /// <summary>
    /// Returns the server UUID the current user uploaded this built-in ID to, or
    /// null if it hasn't been uploaded yet for the CURRENT user.
    ///
    /// The pref key is scoped to the active userId and only counts when the ID
    /// names an asset this account owns.
    /// </summary>
    public static string GetUploadedServerId(string builtinId)
    {
        return GetUploadedServerId(
            builtinId,
            CurrentUserId(),
            AppManager.instance?.userManager?.ambianceAssets);
    }

    /// <summary>Deterministic core of <see cref="GetUploadedServerId(string)"/>:
    /// the signed-in userId and the owned-asset ledger are passed explicitly
    /// instead of being read from AppManager singletons.</summary>
    public static string GetUploadedServerId(string builtinId, int userId, AmbianceAssets userAssets)
    {
        // A null base key means the ID is null or empty; such IDs are never looked up.
        string compositionKey = BasePrefKey(builtinId);
        if (compositionKey == null) return null;
        // No signed-in user (0) or an invalid ID returns null, so a signed-out session never sees
        // another account's uploads.
        if (userId <= 0) return null;

        string scopedKey = ScopedPrefKey(compositionKey, userId);
        string serverId = PlayerPrefs.GetString(scopedKey, "");
        // A stored ID the account no longer owns is ignored, so a stale or foreign mapping reads
        // as not uploaded.
        if (IsOwned(userAssets, serverId)) return serverId;

        // Migration fallback: the pre-scoping legacy string key may hold this account's upload;
        // adopt it under the scoped key once it is ownership-backed.
        string legacy = PlayerPrefs.GetString(compositionKey, "");
        // The legacy key is adopted only when this account owns its ID; otherwise it is left in
        // place for the account that does.
        if (IsOwned(userAssets, legacy))
        {
            PlayerPrefs.SetString(scopedKey, legacy);
            // The unscoped key is removed once moved so a later user cannot adopt it too.
            PlayerPrefs.DeleteKey(compositionKey);
            PlayerPrefs.Save();
            return legacy;
        }

        return null;
    }

    /// <summary>Persists that this CURRENT user uploaded the given built-in to
    /// the given server UUID. Storage is per-user-scoped at
    /// <c>&lt;base&gt;_u&lt;userId&gt;</c>.</summary>
    public static void SetUploadedServerId(string builtinId, string serverId)
    {
        SetUploadedServerId(builtinId, serverId, CurrentUserId());
    }

    /// <summary>Deterministic core of <see cref="SetUploadedServerId(string, string)"/> with an explicit userId.</summary>
    public static void SetUploadedServerId(string builtinId, string serverId, int userId)
    {
        string baseKey = BasePrefKey(builtinId);
        if (baseKey == null) return;
        // Writes for no user or an empty server ID are dropped silently, matching the read side.
        if (userId <= 0) return;
        if (string.IsNullOrEmpty(serverId)) return;
        // Example: user 42 and CALM_SND_ID gives the key "BuiltinCalmAudioServerId_u42".
        PlayerPrefs.SetString(ScopedPrefKey(baseKey, userId), serverId);
        PlayerPrefs.Save();
    }

    /// <summary>Returns the PlayerPrefs key base for a given built-in ID.
    /// Known built-in assets map to fixed keys; any other ID gets
    /// <c>builtin_srv_&lt;id&gt;</c>.</summary>
    public static string BasePrefKey(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // These fixed key names are what existing stored entries use; renaming one orphans those
        // entries.
        switch (id)
        {
            case CARDIAC_IMG_ID: return "BuiltinCardiacImageServerId";
            case CARDIAC_SND_ID: return "BuiltinCardiacAudioServerId";
            case HEART_QUARANTINE_IMG_ID: return "BuiltinHeartQuarantineImageServerId";
            case RELAXATION_IMG_ID: return "BuiltinRelaxationImageServerId";
            case PLEASE_CALM_MY_MIND_SND_ID: return "BuiltinPleaseCalmMyMindAudioServerId";
            case SOOTHING_RELAXATION_SND_ID: return "BuiltinSoothingRelaxationAudioServerId";
            case HARMONY_RELAXATION_TUNES_SND_ID: return "BuiltinHarmonyRelaxationTunesAudioServerId";
            case CALM_IMG_ID: return "BuiltinCalmImageServerId";
            case CALM_SND_ID: return "BuiltinCalmAudioServerId";
            default: return "builtin_srv_" + id;
        }
    }

    /// <summary>PlayerPrefs key for a built-in's uploaded-server-copy entry, scoped to one signed-in
    /// user: <c>&lt;baseKey&gt;_u&lt;userId&gt;</c>.</summary>
    public static string ScopedPrefKey(string baseKey, int userId) => baseKey + "_u" + userId;

    /// <summary>Library titles are localization keys translated at display time; the lookup falls
    /// back to the raw key when the active table has no entry.</summary>
    static string LocalizeTitle(string title)
    {
        // Only the displayed title is localized; the IDs stay stable across languages.
        return ExternalTools.LangManager.L.HasKey(title) ? ExternalTools.LangManager.L.Get(title) : title;
    }

    /// <summary>Default mime per kind for library assets.</summary>
    static string MimeFor(AmbianceAsset.Kind kind)
    {
        switch (kind)
        {
            case AmbianceAsset.Kind.Sound: return "audio/mpeg";
            case AmbianceAsset.Kind.ImageAnimated: return "image/gif";
            case AmbianceAsset.Kind.ImageStatic: return "image/png";
            default: return "application/octet-stream";
        }
    }

    /// <summary>Title set over a library list, for built-in duplicate prevention.</summary>
    static HashSet<string> TitleSet(List<AmbianceAsset> assets)
    {
        var set = new HashSet<string>();
        foreach (var a in assets)
        {
            // Null or empty titles are left out, so built-ins are never deduplicated against them.
            if (a != null && !string.IsNullOrEmpty(a.title)) set.Add(a.title);
        }
        return set;
    }

    /// <summary>Active signed-in userId, or 0 when no session is loaded.</summary>
    static int CurrentUserId() => AppManager.instance?.userManager?.userId ?? 0;

    /// <summary>True when the id is non-empty and names an asset in this account's asset ledger.</summary>
    static bool IsOwned(AmbianceAssets userAssets, string serverId)
    {
        // Needs the account's asset ledger loaded; with null assets nothing counts as owned.
        return !string.IsNullOrEmpty(serverId) && userAssets != null && userAssets.GetAssetFromId(serverId) != null;
    }

    // ── Byte extraction ───────────────────────────────────────────────────────

    /// <summary>
    /// Writes the raw bytes of a binary TextAsset (.bytes) to the asset's cache
    /// path and points the asset's localPath at it.
    /// </summary>
    static void ExtractRawBytes(AmbianceAsset asset, TextAsset bytesAsset)
    {
        string dest = AmbianceAssetCache.LocalPath(asset);
        // With no cache path the asset keeps no localPath and nothing is written.
        if (string.IsNullOrEmpty(dest)) return;

        if (bytesAsset == null)
        {
            Debug.LogError($"[BuiltinAmbiances] TextAsset is null for {asset.id} — wire the .bytes asset in the AmbianceCatalog.");
            return;
        }
        // Binary .bytes assets copy through with zero re-encoding.
        WriteBytes(dest, bytesAsset.bytes);

        // localPath is set even if WriteBytes failed, since that method only logs errors.
        asset.localPath = dest;
    }

    static void WriteBytes(string dest, byte[] bytes)
    {
        try
        {
            string dir = Path.GetDirectoryName(dest);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(dest, bytes);
        }
        catch (Exception e)
        {
            Debug.LogError($"[BuiltinAmbiances] Write failed {dest}: {e.Message}");
        }
    }
}
