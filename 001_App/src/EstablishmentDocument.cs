/*
 * Holds one establishment-level document read from a server dictionary keyed by the KEY_
 * constants. The constructor runs UpdateData, which overwrites every field from the dictionary and
 * then raises onDataUpdatedAction, so a handler attached after construction hears each later
 * refresh. The call made from the constructor reaches nobody, because no handler can be attached
 * yet. EstablishmentDocuments creates and refreshes these objects by id.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

/// <summary>
/// Document associé à un établissement. Structure volontairement proche de
/// <see cref="UserDocument"/>.
/// </summary>
[System.Serializable]
public class EstablishmentDocument
{
    // dictionary keys
    public const string KEY_ID = "id";
    public const string KEY_ESTABLISHMENT_ID = "establishment_id";
    public const string KEY_TITLE = "title";
    public const string KEY_DESCRIPTION = "description";
    public const string KEY_EXTERNAL_URL = "external_url";
    public const string KEY_FILE_URL = "file_url";
    public const string KEY_IMAGE_URL = "image_url";
    public const string KEY_THUMBNAIL_URL = "thumbnail_url";
    public const string KEY_CAMPUS_ID = "campus_id";
    public const string KEY_POSITION = "position";
    public const string KEY_CREATED_AT = "created_at";
    public const string KEY_UPDATED_AT = "updated_at";
    public const string KEY_ESTABLISHMENT_NAME = "establishment_name";
    public const string KEY_ESTABLISHMENT_SLUG = "establishment_slug";
    public const string KEY_SOURCE = "source";
    public const string SOURCE_ESTABLISHMENT = "establishment";

    public const string KEY_TEXT_CONTENT = "text_content";

    public string id;
    public string establishmentId;
    public string title;
    public string description;
    public string externalUrl;
    public string fileUrl;
    public string imageUrl;
    public string thumbnailUrl;
    public int? campusId;
    public int position;
    public DateTime createdAt;
    public DateTime updatedAt;
    public string establishmentName;
    public string establishmentSlug;
    public string source;
    public string textContent;

    /// <summary>
    /// tex is not filled by UpdateData, so it keeps its value across refreshes.
    /// </summary>
    public UnityEngine.Texture2D tex;

    public bool IsOwnedByEstablishment
    {
        // True when source is null, empty or exactly "establishment"; any other value, for example
        // "user", gives false, so rows without a source count as the establishment's own.
        get { return string.IsNullOrEmpty(source) || source == SOURCE_ESTABLISHMENT; }
    }

    public EstablishmentDocument(Dictionary<string, dynamic> dic)
    {
        UpdateData(dic);
    }
    ~EstablishmentDocument()
    {
        onDataUpdatedAction = null;
    }

    public event Action<EstablishmentDocument> onDataUpdatedAction;

    public void UpdateData(Dictionary<string, dynamic> dic)
    {
        this.id              = DicTools.GetValueString(dic, KEY_ID);
        this.establishmentId = DicTools.GetValueString(dic, KEY_ESTABLISHMENT_ID);
        this.title           = DicTools.GetValueString(dic, KEY_TITLE);
        this.description     = DicTools.GetValueString(dic, KEY_DESCRIPTION);
        this.externalUrl     = DicTools.GetValueString(dic, KEY_EXTERNAL_URL);
        this.fileUrl         = DicTools.GetValueString(dic, KEY_FILE_URL);
        this.imageUrl        = DicTools.GetValueString(dic, KEY_IMAGE_URL);
        this.thumbnailUrl    = DicTools.GetValueString(dic, KEY_THUMBNAIL_URL);
        // campusId stays null when DicTools.GetValue yields null for campus_id, so a missing
        // campus is kept apart from campus 0 instead of going through GetValueInt32.
        this.campusId        = DicTools.GetValue(dic, KEY_CAMPUS_ID) != null
                               ? DicTools.GetValueInt32(dic, KEY_CAMPUS_ID)
                               : (int?)null;
        this.position        = DicTools.GetValueInt32(dic, KEY_POSITION);
        this.establishmentName = DicTools.GetValueString(dic, KEY_ESTABLISHMENT_NAME);
        this.establishmentSlug = DicTools.GetValueString(dic, KEY_ESTABLISHMENT_SLUG);
        this.source          = DicTools.GetValueString(dic, KEY_SOURCE);
        this.textContent = DicTools.GetValueString(dic, KEY_TEXT_CONTENT);
        // DateTime.TryParse leaves DateTime.MinValue in the field when the string is null or does
        // not parse, so a bad created_at or updated_at never throws and shows up as MinValue.
        DateTime.TryParse(DicTools.GetValueString(dic, KEY_CREATED_AT), out this.createdAt);
        DateTime.TryParse(DicTools.GetValueString(dic, KEY_UPDATED_AT), out this.updatedAt);

        // Raised last so handlers see every field already updated.
        onDataUpdatedAction?.Invoke(this);
    }
}
