using System.Collections;
using System.Collections.Generic;
using System.IO;
using ExternalTools.Common.Tools;
using ExternalTools.Common.Version;
using ExternalTools.LangManager;
using UnityEngine;

using App.WebServices;
using LangManager = ExternalTools.LangManager;

/// <summary>
/// Délivre les textes depuis l'API et les cache en local.
/// <para>
/// Flux : <see cref="ApplyCachedBundle"/> recharge le dernier bundle mis en cache
/// (⇒ offline). <see cref="SyncEnum"/> interroge l'API avec la date de dernière mise à jour,
/// et si de nouveaux textes existent, les fusionne dans le cache disque et recharge LangManager.
/// </para>
/// </summary>
public static class TextsSync
{
    const string CACHE_DIR = "TextsCache";
    const string CACHE_FILE = "bundle.json";

    static string CacheFolder => Path.Combine(Application.persistentDataPath, CACHE_DIR);
    static string CachePath => Path.Combine(CacheFolder, CACHE_FILE);

    /// <summary>
    /// Recharge le bundle caché (s'il appartient bien à cette build).
    /// À appeler très tôt, avant toute lecture de texte.
    /// </summary>
    public static void ApplyCachedBundle()
    {
        try
        {
            if (!File.Exists(CachePath))
            {
                return;
            }

            // Cache from another build is removed together with its sync keys, so the next sync
            // starts again from the build date.
            if (IsCacheFromAnotherBuild())
            {
                ClearCache();
                return;
            }

            var json = File.ReadAllText(CachePath);
            if (string.IsNullOrEmpty(json))
            {
                return;
            }

            var sources = new List<string>();
            sources.Add(json);
            LangManager.L.LoadLocalisation(sources);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[TextsSync] ApplyCachedBundle failed: " + e.Message);
        }
    }

    /// <summary>
    /// Récupère les nouveaux textes (si la connexion le permet), met à jour le cache disque
    /// et recharge LangManager dans la langue courante.
    /// </summary>
    public static IEnumerator SyncEnum(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            yield break;
        }

        // Asks only for texts changed since the last applied update.
        string since = PlayerPrefs.GetString("texts_updated_at", string.Empty);
        if (string.IsNullOrEmpty(since))
        {
            since = BuildDateSince();
        }

        var ws = new WebServiceTexts(token, since);
        yield return ws.Run();

        if (ws.hasFailed || string.IsNullOrEmpty(ws.response))
        {
            yield break;
        }

        // Only treat the response as valid when it is the expected JSON object.
        if (!(JSON.Deserialize(ws.response) is Dictionary<string, object> body))
        {
            Debug.LogWarning("[TextsSync] 200 response is not a JSON object — ignored.");
            yield break;
        }

        var textsObject = DicTools.GetValue(body, "texts") as Dictionary<string, object>;
        if (textsObject == null || textsObject.Count == 0)
        {
            Debug.LogWarning("[TextsSync] 200 response has empty/invalid 'texts' — ignored.");
            yield break;
        }

        // The response only holds changed texts: they are merged into the cached bundle.
        var merged = LoadCachedTexts();
        MergeTexts(merged, textsObject);
        var bundleJson = JSON.Serialize(merged, false);
        // Not applied in memory when the disk write fails, so memory and cache stay consistent.
        if (!SaveBundleToDisk(bundleJson))
        {
            yield break;
        }

        var sources = new List<string>();
        sources.Add(bundleJson);
        LangManager.L.LoadLocalisation(sources);
        // Re-selecting the current language refreshes texts already on screen.
        LangManager.L.SetLanguage(LangManager.L.CurrentLanguageIdx);

        string updatedAt = DicTools.GetValueString(body, "updated_at");
        object versionValue = DicTools.GetValue(body, "version");
        int version = versionValue != null ? ConvertTools.ToInt32(versionValue) : 0;

        if (!string.IsNullOrEmpty(updatedAt))
        {
            PlayerPrefs.SetString("texts_updated_at", updatedAt);
        }
        PlayerPrefs.SetInt("texts_version", version);
        // Stamps the cache with this build so ApplyCachedBundle accepts it on the next launch.
        PlayerPrefs.SetString("texts_build", Version.GetVersionNumber());
        PlayerPrefs.Save();

        Debug.Log($"[TextsSync] New texts bundle v{version} ({updatedAt}) cached & applied to current session.");
    }

    // Without a stored update date, falls back to the part of the build date before the
    // first space, with '/' replaced by '-'.
    static string BuildDateSince()
    {
        string buildDate = Version.GetDate();
        if (string.IsNullOrEmpty(buildDate))
        {
            return string.Empty;
        }

        int space = buildDate.IndexOf(' ');
        string datePart = space > 0 ? buildDate.Substring(0, space) : buildDate;
        return datePart.Replace('/', '-');
    }

    // A bundle is only valid for the build that downloaded it: texts added in a later build
    // must not be shadowed by the cache of an older one.
    static bool IsCacheFromAnotherBuild()
    {
        return PlayerPrefs.GetString("texts_build", string.Empty) != Version.GetVersionNumber();
    }

    static void ClearCache()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                File.Delete(CachePath);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[TextsSync] ClearCache failed: " + e.Message);
        }

        PlayerPrefs.DeleteKey("texts_updated_at");
        PlayerPrefs.DeleteKey("texts_version");
        PlayerPrefs.DeleteKey("texts_build");
        PlayerPrefs.Save();

        Debug.Log("[TextsSync] Cached bundle belongs to another build — dropped.");
    }

    static Dictionary<string, object> LoadCachedTexts()
    {
        try
        {
            if (File.Exists(CachePath) && !IsCacheFromAnotherBuild()
                && JSON.Deserialize(File.ReadAllText(CachePath)) is Dictionary<string, object> cached)
            {
                return cached;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[TextsSync] LoadCachedTexts failed: " + e.Message);
        }
        return new Dictionary<string, object>();
    }

    static void MergeTexts(Dictionary<string, object> target, Dictionary<string, object> changes)
    {
        foreach (var pair in changes)
        {
            if (pair.Value is Dictionary<string, object> sub
                && target.TryGetValue(pair.Key, out var existing)
                && existing is Dictionary<string, object> existingSub)
            {
                MergeTexts(existingSub, sub);
            }
            else
            {
                target[pair.Key] = pair.Value;
            }
        }
    }

    static bool SaveBundleToDisk(string json)
    {
        try
        {
            if (!Directory.Exists(CacheFolder))
            {
                Directory.CreateDirectory(CacheFolder);
            }
            File.WriteAllText(CachePath, json);
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[TextsSync] SaveBundleToDisk failed: " + e.Message);
            return false;
        }
    }
}
