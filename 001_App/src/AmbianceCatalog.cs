/*
 * ScriptableObject asset, created from the editor's Create menu, that lists the bundled ambiance
 * compositions and library assets set in the Inspector. Both arrays start empty rather than null.
 * A Composition pairs audio and GIF TextAssets, and an Asset holds one TextAsset with its
 * AmbianceAsset.Kind.
 */
using System;
using UnityEngine;

/// <summary>
/// Catalog of bundled ambiance compositions and library assets.
/// </summary>
[CreateAssetMenu(fileName = "AmbianceCatalog", menuName = "AMI/Ambiance Catalog")]
public class AmbianceCatalog : ScriptableObject
{
    [SerializeField]
    private Composition[] _compositions = Array.Empty<Composition>();

    [SerializeField]
    private Asset[] _libraryAssets = Array.Empty<Asset>();

    public Composition[] compositions => _compositions;
    public Asset[] libraryAssets      => _libraryAssets;


    [Serializable]
    public class Composition
    {
        public string      id;
        public string      title;
        public TextAsset  audioBytes;
        public TextAsset  gifBytes;

        public Composition() { }
    }

    [Serializable]
    public class Asset
    {
        public string               id;
        public AmbianceAsset.Kind   kind;
        public string               title;
        public TextAsset            bytes;

        public Asset() { }
    }
}
