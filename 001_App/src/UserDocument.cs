/*
 * Models one user document, which is an uploaded file, a web link with preview data, or a text
 * note. UpdateData copies every field from a server dictionary and then raises
 * onDataUdpdatedAction. NotifyDataChanged raises the same event when fields are changed locally,
 * so views refresh the same way in both cases. The Is* properties derive display categories from
 * the type, mime, url, context and establishmentId values that UpdateData stores.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;



[System.Serializable]
public class UserDocument
{
    public enum DocType
    {
        File = 0,
        Url  = 1,
        Text = 2
    }

    // dictionary keys
    public const string KEY_ID = "id";
    public const string KEY_NAME = "name";
    public const string KEY_DESCRIPTION = "description";
    public const string KEY_URL = "media_url";
    public const string KEY_MIME = "media_mime";
    public const string KEY_UPDATED_AT = "updated_at";
    public const string KEY_THUMBNAIL_URL = "media_thumbnail_url";
    public const string KEY_CAMPUS_ID = "campus_id";
    public const string KEY_ESTABLISHMENT_ID = "establishment_id";
    public const string KEY_CONTEXT = "context";
    public const string CONTEXT_PERSONAL = "personal";
    public const string CONTEXT_CAMPUS_INFO = "campus_info";
    public const string KEY_TYPE = "type";
    public const string KEY_EXTERNAL_URL = "external_url";
    public const string KEY_PREVIEW_IMAGE_URL = "preview_image_url";
    public const string KEY_PREVIEW_TITLE = "preview_title";
    public const string KEY_PREVIEW_DESCRIPTION = "preview_description";

    public const string KEY_TEXT_CONTENT = "text_content";

    public const string TYPE_FILE = "file";
    public const string TYPE_URL = "url";
    public const string TYPE_TEXT = "text";

    public string id;
    public string name;
    public string description;
    public string url;
    public string mime;
    public string thumbnailUrl;
    public int? campusId;
    public int? establishmentId;
    public string context;
    
    public UnityEngine.Texture2D tex;
    public DateTime updatedAt;

    // type de document (fichier, lien web ou texte)
    public DocType type = DocType.File;
    public string externalUrl;
    public string previewImageUrl;
    public string previewTitle;
    public string previewDescription;
    public string textContent;

    public UserDocument(Dictionary<string, dynamic> dic)
    {
        UpdateData(dic);
    }

    ~UserDocument()
    {
        onDataUdpdatedAction = null;
    }
    public event Action<UserDocument> onDataUdpdatedAction;
    // méthodes

    public void UpdateData(Dictionary<string, dynamic> dic)
    {
        this.id = DicTools.GetValueString(dic, KEY_ID);
        this.name = DicTools.GetValueString(dic, KEY_NAME);
        this.description = DicTools.GetValueString(dic, KEY_DESCRIPTION);
        this.url = DicTools.GetValueString(dic, KEY_URL);
        this.mime = DicTools.GetValueString(dic, KEY_MIME);
        this.thumbnailUrl = DicTools.GetValueString(dic, KEY_THUMBNAIL_URL);
        // Both ids stay null when DicTools.GetValue yields null for their key, so a missing value
        // is not confused with id 0; IsCampusInfo relies on this for establishmentId.
        this.campusId = DicTools.GetValue(dic, KEY_CAMPUS_ID) != null ? DicTools.GetValueInt32(dic, KEY_CAMPUS_ID) : (int?)null;
        this.establishmentId = DicTools.GetValue(dic, KEY_ESTABLISHMENT_ID) != null ? DicTools.GetValueInt32(dic, KEY_ESTABLISHMENT_ID) : (int?)null;
        this.context = DicTools.GetValueString(dic, KEY_CONTEXT);
        // A null or unparsable updated_at leaves DateTime.MinValue rather than throwing.
        DateTime.TryParse(DicTools.GetValueString(dic, KEY_UPDATED_AT), out this.updatedAt);

        // type
        var typeStr = DicTools.GetValueString(dic, KEY_TYPE);
        // Only the exact strings "url" and "text" select Url and Text; a missing, empty or unknown
        // type, such as "URL", falls back to File.
        this.type = typeStr == TYPE_URL ? DocType.Url
                  : typeStr == TYPE_TEXT ? DocType.Text
                                         : DocType.File;
        this.externalUrl        = DicTools.GetValueString(dic, KEY_EXTERNAL_URL);
        this.previewImageUrl    = DicTools.GetValueString(dic, KEY_PREVIEW_IMAGE_URL);
        this.previewTitle       = DicTools.GetValueString(dic, KEY_PREVIEW_TITLE);
        this.previewDescription = DicTools.GetValueString(dic, KEY_PREVIEW_DESCRIPTION);
        this.textContent        = DicTools.GetValueString(dic, KEY_TEXT_CONTENT);

        this.onDataUdpdatedAction?.Invoke(this);
    }

    /// <summary>Déclenche les observateurs après une modif locale.</summary>
    public void NotifyDataChanged()
    {
        this.onDataUdpdatedAction?.Invoke(this);
    }

    public bool IsPdf
    {
        get
        {
            // A file counts as a PDF when mime is exactly "application/pdf", or when mime is null
            // or empty and url ends in ".pdf" in any case. For example, url "scan.PDF" with no
            // mime gives true, while mime "image/png" with the same url gives false. Url and Text
            // documents are never PDFs.
            return type == DocType.File && (mime == "application/pdf" || (string.IsNullOrEmpty(mime) && url != null && url.ToLowerInvariant().EndsWith(".pdf")));
        }
    }

    public bool IsCampusInfo
    {
        get
        {
            // le context est l'indicateur principal ; à défaut (anciennes lignes) on retombe sur établissement présent.
            if (string.IsNullOrEmpty(context))
                return establishmentId.HasValue;
            // Once context is set, it alone decides: "personal" gives false even when
            // establishmentId has a value.
            return context == CONTEXT_CAMPUS_INFO;
        }
    }

    /// <summary>
    /// Exactly one of IsUrl, IsText and IsFile is true as long as type holds one of its three named
    /// values.
    /// </summary>
    public bool IsUrl  { get { return type == DocType.Url; } }
    public bool IsText { get { return type == DocType.Text; } }
    public bool IsFile { get { return type == DocType.File; } }
}
