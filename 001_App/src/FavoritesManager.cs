/*
 * Tracks which home view types are marked as favourites, as a type-to-flag map with a per-user
 * PlayerPrefs cache and a server copy. FetchFavoritesEnum first loads the cached set, then
 * replaces it with the server list if the request succeeds for the same user, rewriting the cache
 * and raising onFavoritesChanged. Saving writes the cache, raises the event and uploads the
 * favoured types. The map is created in Awake, so every other call must come after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.WebServices;
using App.Managers;
using ExternalTools.Common.Tools;

using UnityEngine;
using DG.Tweening;

public class FavoritesManager : MonoBehaviour
{
    private Dictionary<MenuHomeViewAssets.EViewType, bool> _visibility;
    /// <summary>
    /// Returns the live dictionary, not a copy.
    /// </summary>
    public Dictionary<MenuHomeViewAssets.EViewType, bool> visibility { get { return _visibility; } }

    public event Action onFavoritesChanged;

    public void ClearVisibilities(bool saveToPrefs = true)
    {
        // Each type is cleared with saving off, so at most one save covers the whole batch;
        // afterwards every enum value has an entry.
        foreach (MenuHomeViewAssets.EViewType value in Enum.GetValues(typeof(MenuHomeViewAssets.EViewType)))
        {
            SetVisibility(value, false, false);
        }

        if (saveToPrefs)
        {
            SaveVisibilities();
        }
    }

    /// <summary>
    /// Saving writes the cache, raises onFavoritesChanged and starts a server upload; pass saveToPrefs
    /// false when batching.
    /// </summary>
    public void SetVisibility(MenuHomeViewAssets.EViewType viewType, bool visible, bool saveToPrefs = true)
    {
        // The key is added if missing, so the type is present afterwards either way.
        if (_visibility.ContainsKey(viewType))
        {
            _visibility[viewType] = visible;
        }
        else
        {
            _visibility.Add(viewType, visible);
        }

        if (saveToPrefs)
        {
            SaveVisibilities();
        }
    }

    public bool GetVisibility(MenuHomeViewAssets.EViewType viewType)
    {
        // A type with no entry reads as not visible.
        return _visibility.ContainsKey(viewType) && _visibility[viewType];
    }

    public void LoadVisibilities(Dictionary<string, object> dic)
    {
        // Null leaves the current state untouched. Otherwise the map is replaced, names that
        // aren't enum values are skipped, and each value must be a boolean for the cast.
        if (dic != null)
        {
            _visibility.Clear();
            foreach (var item in dic)
            {
                if (Enum.TryParse(item.Key, out MenuHomeViewAssets.EViewType viewType))
                {
                    _visibility.Add(viewType, (bool)item.Value);
                }
            }
        }
    }

    public void SaveVisibilities()
    {
        // Only types set to true are uploaded; false entries live only in the local cache.
        var items = new List<string>();
        foreach (var item in _visibility)
        {
            if (item.Value)
            {
                items.Add(item.Key.ToString());
            }
        }

        WriteCache();
        onFavoritesChanged?.Invoke();

        StartCoroutine(SaveFavoritesEnum(items));
    }

    private IEnumerator SaveFavoritesEnum(List<string> items)
    {
        var ws = new WebServiceApiSetFavorites(AppManager.instance.userManager.token, items);
        yield return ws.Run();
    }

    public IEnumerator FetchFavoritesEnum()
    {
        // The user id is captured before the request so that a user switch during the wait can be
        // detected.
        int userId = AppManager.instance.userManager.userId;

        // Cleared first, so if the cache doesn't read as a dictionary the map stays empty.
        _visibility.Clear();
        LoadVisibilities(JSON.Deserialize(PlayerPrefs.GetString(CacheKey(userId), "")) as Dictionary<string, object>);

        string token = AppManager.instance.userManager.token;
        var ws = new WebServiceApiGetFavorites(token);
        yield return ws.Run();

        // On failure or a changed user, the cached set stays and no event is raised here.
        if (ws.hasFailed || AppManager.instance.userManager.userId != userId)
        {
            yield break;
        }

        var result = ws.GetResultAsList();
        if (result == null)
        {
            yield break;
        }

        var dic = new Dictionary<string, object>();
        foreach (var item in result)
        {
            if (item is string viewTypeName)
            {
                // The server returns the names of the favoured types, and each becomes true; types
                // it doesn't list have no entry and read as false.
                dic[viewTypeName] = true;
            }
        }

        LoadVisibilities(dic);
        WriteCache();
        onFavoritesChanged?.Invoke();
    }

    /// <summary>
    /// For example, user 42 gives "favorites_u42".
    /// </summary>
    private static string CacheKey(int userId) => "favorites_u" + userId;

    private void WriteCache()
    {
        var dic = new Dictionary<string, object>();
        foreach (var item in _visibility)
        {
            dic.Add(item.Key.ToString(), item.Value);
        }

        // With no user manager or an id of 0 or less, nothing is cached.
        int userId = AppManager.instance != null && AppManager.instance.userManager != null
            ? AppManager.instance.userManager.userId
            : 0;
        if (userId <= 0)
        {
            return;
        }

        PlayerPrefs.SetString(CacheKey(userId), JSON.Serialize(dic, false));
        ExternalTools.Common.Tools.PlayerPrefsExt.SetDirty();
    }

    private void Awake()
    {
        _visibility = new Dictionary<MenuHomeViewAssets.EViewType, bool>();

        // Deletes the shared "favorites" key, so the cache exists only under per-user keys.
        if (PlayerPrefs.HasKey("favorites"))
        {
            PlayerPrefs.DeleteKey("favorites");
            ExternalTools.Common.Tools.PlayerPrefsExt.SetDirty();
        }
    }

    private void OnDestroy()
    {
        _visibility = null;
    }
}
