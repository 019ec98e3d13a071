using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

/// <summary>
/// Ambiance = thème (image de fond + musique).
/// Champs : id, title, image (AmbianceAsset image), sound
/// (AmbianceAsset audio), updatedAt.
/// </summary>
[Serializable]
public class Ambiance
{
    public const string KEY_ID         = "id";
    public const string KEY_TITLE      = "title";
    public const string KEY_IMAGE      = "image";
    public const string KEY_SOUND      = "sound";
    public const string KEY_UPDATED_AT = "updated_at";

    public string id;
    public string title;
    public AmbianceAsset image = null;
    public AmbianceAsset sound = null;
    public DateTime updatedAt;

    /// <summary>Appelée quand l'ambiance est mise à jour.</summary>
    public event Action<Ambiance> onDataUpdatedAction;
        
    /// <summary>
    /// Contructeur à partir d'un dictionnaire de données.
    /// </summary>
    /// <param name="dic">Données à charger</param>
    public Ambiance(Dictionary<string, object> dic)
    {
        UpdateData(dic);
    }

    public Ambiance(string id, string title, AmbianceAsset image, AmbianceAsset sound)
    {
        this.id     = id;
        this.title  = title;
        this.image  = image;
        this.sound  = sound;
    }

    // Destructeur
    ~Ambiance()
    {
        onDataUpdatedAction = null;
    }

    /// <summary>
    /// Met à jour les données de l'ambiance.
    /// </summary>
    public void UpdateData(Dictionary<string, object> dic)
    {
        // Keys that are missing come back as null, so an entry without an id keeps a null id.
        id      = DicTools.GetValueString(dic, KEY_ID, null);
        title   = DicTools.GetValueString(dic, KEY_TITLE, null);

        Dictionary<string, object> dicImage   = DicTools.GetValueDictionary(dic, KEY_IMAGE);
        // Each update builds new asset objects, so handlers and localPath set on the previous
        // image or sound are lost.
        image   = (dicImage != null) ? new AmbianceAsset(dicImage) : null;

        Dictionary<string, object> dicSound   = DicTools.GetValueDictionary(dic, KEY_SOUND);
        sound   = (dicSound != null) ? new AmbianceAsset(dicSound) : null;

        // A missing or unparsable date leaves updatedAt at default(DateTime).
        DateTime.TryParse(DicTools.GetValueString(dic, KEY_UPDATED_AT, null), out updatedAt);

        // Fires on every update, including the one made by the constructor, when no handler can be
        // attached yet.
        onDataUpdatedAction?.Invoke(this);
    }

    public bool HasImage => image != null;
    public bool HasSound => sound != null;
}
