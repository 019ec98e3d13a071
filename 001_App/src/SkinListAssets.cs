/*
 * Editor asset listing skins by id, each with a model and a dark variant id. GetEntryById returns
 * the first entry with that id, or null when none matches.
 */
using System.Collections.Generic;
using ExternalTools.Common.UI;
using UnityEngine;

[CreateAssetMenu(fileName = "SkinListAssets.asset", menuName = "ExternalTools/SkinList")]
public class SkinListAssets : ScriptableObject
{
    [System.Serializable]
    public class SkinEntry
    {
        public string id;
        public UISkinModel model;
        public string darkVariantId;
    }

    [SerializeField] private List<SkinEntry> _skins = new List<SkinEntry>();
    
    public List<SkinEntry> skins { get { return _skins; } }

    public SkinEntry GetEntryById(string id)
    {
        return _skins.Find(e => e.id == id);
    }
}
