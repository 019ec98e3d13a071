/*
 * Keeps a list of AmbianceAsset objects in step with payload lists, reusing each asset object by
 * id so that handlers on its own event stay attached. onListChangedAction fires only when assets
 * are added or removed; field changes reach listeners through each asset's onDataUpdatedAction.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

public class AmbianceAssets
{
    private List<AmbianceAsset> _assetList;

    public event Action<AmbianceAssets> onListChangedAction;

    public List<AmbianceAsset> assetList => _assetList;

    public AmbianceAssets(List<object> list)
    {
        _assetList = new List<AmbianceAsset>();
        Refresh(list);
    }

    /// <summary>
    /// A known id updates its asset, an unknown id adds a new one, and any held asset whose id is
    /// absent from the input is removed. A null list therefore empties the list, and items that are
    /// not dictionaries are skipped.
    /// </summary>
    public void Refresh(List<object> list)
    {
        if (_assetList == null)
        {
            _assetList = new List<AmbianceAsset>();
        }
        var listIds    = new HashSet<string>();
        var hasChanged = false;

        if (list != null)
        {
            foreach (var item in list)
            {
                var dicItem = item as Dictionary<string, object>;
                if (dicItem == null) continue;
                var id = DicTools.GetValueString(dicItem, AmbianceAsset.KEY_ID, null);
                // An item without an id is never recorded here, so an asset created for it is
                // dropped again by the removal pass.
                if (string.IsNullOrEmpty(id) == false) listIds.Add(id);

                // A repeated id in the input updates the asset created for its first occurrence.
                var asset = GetAssetFromId(id);
                if (asset != null) asset.UpdateData(dicItem);
                else
                {
                    asset = new AmbianceAsset(dicItem);
                    _assetList.Add(asset);
                    hasChanged = true;
                }
            }
        }
        // Iterates backwards so that RemoveAt does not shift entries still to be checked.
        for (var i = _assetList.Count - 1; i >= 0; i--)
        {
            if (listIds.Contains(_assetList[i].id) == false)
            {
                _assetList.RemoveAt(i);
                hasChanged = true;
            }
        }
        if (hasChanged) onListChangedAction?.Invoke(this);
    }

    ~AmbianceAssets() { onListChangedAction = null; }

    public AmbianceAsset GetAssetFromId(string id)
    {
        foreach (var a in _assetList) if (a.id == id) return a;
        return null;
    }

    /// <summary>Filtre par kind (ex: tous les sons disponibles).</summary>
    public List<AmbianceAsset> GetByKind(AmbianceAsset.Kind kind)
    {
        var result = new List<AmbianceAsset>();
        foreach (var a in _assetList) if (a.kind == kind) result.Add(a);
        return result;
    }

    /// <summary>Toutes les images.</summary>
    public List<AmbianceAsset> GetAllImages()
    {
        var result = new List<AmbianceAsset>();
        foreach (var a in _assetList) if (a.IsImage) result.Add(a);
        return result;
    }

    /// <summary>
    /// Adds or updates without removing anything; the list event fires only on an add.
    /// </summary>
    public void UpdateOrAddAsset(Dictionary<string, object> dic)
    {
        if (dic == null) return;
        var id = DicTools.GetValueString(dic, AmbianceAsset.KEY_ID, null);
        var a  = GetAssetFromId(id);
        if (a != null) a.UpdateData(dic);
        else
        {
            a = new AmbianceAsset(dic);
            _assetList.Add(a);
            onListChangedAction?.Invoke(this);
        }
    }

    /// <summary>
    /// Matches by reference, since AmbianceAsset declares no Equals.
    /// </summary>
    public void RemoveAsset(AmbianceAsset asset)
    {
        if (_assetList.Contains(asset))
        {
            _assetList.Remove(asset);
            onListChangedAction?.Invoke(this);
        }
    }
}
