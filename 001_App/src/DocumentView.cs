using System.Collections;
using TMPro;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;
using LangManager = ExternalTools.LangManager;

/// <summary>
/// Card for one document, bound to either a UserDocument or an EstablishmentDocument; the click,
/// edit, delete and fallback paths each check which one is set, with the user document taking
/// precedence when both are.
/// </summary>
public class DocumentView : MonoBehaviour
{
    [SerializeField] Button _button;
    [SerializeField] Button _editButton;
    [SerializeField] Button _deleteButton;
    [SerializeField] TextMeshProUGUI _title;
    [SerializeField] TextMeshProUGUI _description;
    [SerializeField] RawImage _picture;
    [SerializeField] AspectRatioFitter _pictureFitter;
    [Header("Image fallback (no thumbnail)")]
    [SerializeField] Image _formatIcon;
    [SerializeField] Sprite _pdfSprite;
    [SerializeField] Sprite _genericDocSprite;
    [SerializeField] Sprite _urlSprite;
    [SerializeField] Sprite _notesSprite;
    [SerializeField] TextMeshProUGUI _urlFallbackText;

    UserDocument _userDoc;
    EstablishmentDocument _establishmentDoc;
    bool _lastHasTexture;
    string _localHideId;
    System.Action<string> _onLocalHide;

    public void InitDoc(UserDocument doc)
    {
        _userDoc = doc;
        // Unsubscribed in OnDestroy; calling InitDoc twice on the same view subscribes twice and
        // refreshes twice per update.
        _userDoc.onDataUdpdatedAction += OnDocUpdated;
        // Starts hidden so Update and ApplyImageFallback treat the card as pictureless until a
        // texture actually arrives.
        _picture.enabled = false;
        UpdateData();
        ApplyImageFallback();
    }

    /// <summary>
    /// Make the button show a delete button (and hide the edit button) and call
    /// onHide when clicked rather than deleting the document on the server.
    /// </summary>
    public void EnableLocalHide(string hideId, System.Action<string> onHide)
    {
        _localHideId = hideId;
        _onLocalHide = onHide;
        // Null checks here allow prefabs without these buttons, unlike
        // InitDoc(EstablishmentDocument) and Awake, which dereference them directly.
        if (_editButton != null) _editButton.gameObject.SetActive(false);
        if (_deleteButton != null) _deleteButton.gameObject.SetActive(true);
    }

    public void InitDoc(EstablishmentDocument doc)
    {
        _establishmentDoc = doc;
        _establishmentDoc.onDataUpdatedAction += OnEstablishmentDocUpdated;
        _picture.enabled = false;
        
        // Hide edit/delete buttons if document is owned by establishment
        bool isSharedDoc = !doc.IsOwnedByEstablishment;
        // Edit and delete are shown only for documents the establishment does not own;
        // OnEditClicked checks the same flag again.
        _editButton.gameObject.SetActive(isSharedDoc);
        _deleteButton.gameObject.SetActive(isSharedDoc);
        
        UpdateEstablishmentData();
        ApplyImageFallback();
    }

    private void UpdateEstablishmentData()
    {
        _title.text = _establishmentDoc.title;
        _description.text = !string.IsNullOrEmpty(_establishmentDoc.textContent)
            ? _establishmentDoc.textContent
            : ShortLink(_establishmentDoc.description);
        
        LoadEstablishmentPicture();
    }

    private void LoadEstablishmentPicture()
    {
        if (_establishmentDoc == null)
            return;
        
        // If texture is already loaded, use it directly
        if (_establishmentDoc.tex != null)
        {
            _picture.texture = _establishmentDoc.tex;
            _picture.enabled = true;
            return;
        }
        
        // Otherwise load from thumbnail or image URL
        string url = !string.IsNullOrEmpty(_establishmentDoc.thumbnailUrl) ? _establishmentDoc.thumbnailUrl :
                     !string.IsNullOrEmpty(_establishmentDoc.imageUrl) ? _establishmentDoc.imageUrl :
                     _establishmentDoc.fileUrl;
        
        if (string.IsNullOrEmpty(url))
            return;
        
        // Ensure URL is absolute
        if (!url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
        {
            // Relative paths are prefixed verbatim, so they are expected to begin with a slash.
            url = "https://api.docs.example" + url;
        }
        
        // Use the sprite manager to load the image
        App.Managers.AppManager.instance.spriteManager.LoadInto(_picture, url, _establishmentDoc.updatedAt);
    }

    private void OnEstablishmentDocUpdated(EstablishmentDocument doc)
    {
        _establishmentDoc = doc;
        UpdateEstablishmentData();
        ApplyImageFallback();
    }

    void UpdateData()
    {
        // Falls back to previewTitle when the user has not named the document.
        _title.text = !string.IsNullOrEmpty(_userDoc.name) ? _userDoc.name : _userDoc.previewTitle;
        if (_userDoc.IsText && !string.IsNullOrEmpty(_userDoc.textContent))
            _description.text = _userDoc.textContent;
        else if (string.IsNullOrEmpty(_userDoc.description) && _userDoc.IsUrl
                 && !string.IsNullOrEmpty(_userDoc.externalUrl))
            _description.text = ShortLink(_userDoc.externalUrl);
        else
            _description.text = ShortLink(_userDoc.description);
        LoadPicture();
    }

    /// <summary>
    /// Pick the image to show for this document and hand it to the shared sprite
    /// manager. A link document only shows its own preview image (previewImageUrl)
    /// or stays empty so the link surfaces as text; a text document shows none;
    /// a file shows its thumbnail, or the file itself when it is an image.
    /// </summary>
    void LoadPicture()
    {
        if (_userDoc == null)
            return;

        // User texture already loaded, use it directly.
        if (_userDoc.tex != null)
        {
            _picture.texture = _userDoc.tex;
            _picture.enabled = true;
            return;
        }

        string url;
        bool fromExternalUrl = false;
        if (_userDoc.IsUrl)
        {
            // Link document: only its own preview image. previewImageUrl may
            // be a relative path or an absolute external URL; if missing or
            // not decodable, leave the picture empty so the link
            // (externalUrl) shows as text instead.
            url = _userDoc.previewImageUrl;
            if (string.IsNullOrEmpty(url))
                return;
            // ICO and SVG previews are skipped because they cannot be decoded; the URL fallback
            // text shows instead.
            if (!IsDecodableImageUrl(url))
                return;
            fromExternalUrl = true;
        }
        else if (_userDoc.IsText)
        {
            // Text notes never get a picture; the notes icon stands in.
            return;
        }
        else
        {
            // File / image / PDF: prefer the stored download thumbnail.
            if (!string.IsNullOrEmpty(_userDoc.thumbnailUrl))
            {
                url = _userDoc.thumbnailUrl;
            }
            else
            {
                // No thumbnail: only use the file itself when its mime/extension
                // says it is an image.
                url = _userDoc.url;
                if (string.IsNullOrEmpty(url))
                    return;
                // A non-image file would fail to decode as a texture, so the generic icon is shown
                // instead.
                if (!IsImageMime(_userDoc.mime, url))
                    return;
            }
        }

        // Ensure the URL is absolute before handing it to the sprite manager.
        if (!url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
        {
            if (fromExternalUrl)
            {
                // previewImageUrl is relative to the site's origin
                // (e.g. /favicon.png), resolve against the document's own
                // externalUrl rather than falling back to our API.
                string abs = ResolveAgainstExternal(url, _userDoc.externalUrl);
                // No usable externalUrl means a relative preview path cannot be resolved; the
                // picture stays empty.
                if (abs == null) return;
                url = abs;
            }
            else
            {
                url = "https://api.docs.example" + url;
            }
        }

        App.Managers.AppManager.instance.spriteManager.LoadInto(_picture, url, _userDoc.updatedAt);
    }

    void OnDocUpdated(UserDocument doc)
    {
        _userDoc = doc;
        UpdateData();
        ApplyImageFallback();
    }

    void Awake()
    {
        _button.onClick.AddListener(OnClicked);
        _editButton.onClick.AddListener(OnEditClicked);
        _deleteButton.onClick.AddListener(OnDeleteClicked);
    }

    void OnDestroy()
    {
        _button.onClick.RemoveListener(OnClicked);
        _editButton.onClick.RemoveListener(OnEditClicked);
        _deleteButton.onClick.RemoveListener(OnDeleteClicked);
        if (_userDoc != null)
            _userDoc.onDataUdpdatedAction -= OnDocUpdated;
        if (_establishmentDoc != null)
            _establishmentDoc.onDataUpdatedAction -= OnEstablishmentDocUpdated;
    }

    /// <summary>
    /// Returns a normalised http/https URL for relative API asset paths and absolute external web
    /// URLs. Returns null if the value isn't a valid http/https URL, so OpenURL is never called
    /// with javascript:, data: or any other scheme. External (possibly user-supplied) URLs
    /// without a scheme get https:// prepended instead of being resolved against our API.
    /// </summary>
    static string WebUrl(string url, bool external = false)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        url = url.Trim();
        if (external && !url.Contains("://"))
            url = "https://" + url;
        if (!url.Contains("://"))
        {
            // Relative asset path: resolve against our API origin.
            if (!System.Uri.TryCreate(new System.Uri("https://api.docs.example"), url, out var rel))
                return null;
            url = rel.AbsoluteUri;
        }
        if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri))
            return null;
        // The scheme check runs last, after every rewrite, so nothing other than http or https
        // ever reaches OpenURL.
        if (uri.Scheme != System.Uri.UriSchemeHttps && uri.Scheme != System.Uri.UriSchemeHttp)
            return null;
        return uri.AbsoluteUri;
    }

    void OnClicked()
    {
        // Document type shortcuts
        if (_userDoc != null)
        {
            // URL documents open their target directly
            if (_userDoc.IsUrl && !string.IsNullOrEmpty(_userDoc.externalUrl))
            {
                var conditionalUrl = WebUrl(_userDoc.externalUrl, external: true);
                if (conditionalUrl != null) Application.OpenURL(conditionalUrl);
                return;
            }
            
            // PDF documents always open directly
            if (_userDoc.IsPdf && !string.IsNullOrEmpty(_userDoc.url))
            {
                var pdfUrl = WebUrl(_userDoc.url);
                if (pdfUrl != null) Application.OpenURL(pdfUrl);
                return;
            }
        }
        else if (_establishmentDoc != null)
        {
            // Establishment documents: a PDF file opens directly
            if (IsPdfUrl(_establishmentDoc.fileUrl))
            {
                var conditionalUrl = WebUrl(_establishmentDoc.fileUrl);
                if (conditionalUrl != null) Application.OpenURL(conditionalUrl);
                return;
            }
        }

        var popupImage = App.Managers.AppManager.instance.popupManager.OpenPopup<App.Popups.PopupImage>(App.Popups.PopupManager.PopupId.Image, true);
        // The texture may be null when no picture has loaded; the popup still gets the title, body
        // or URL.
        popupImage.SetTexture(_picture.texture);
        
        // Extract title and url from document
        if (_establishmentDoc != null)
        {
            popupImage.SetTitle(_establishmentDoc.title);
            if (!string.IsNullOrEmpty(_establishmentDoc.externalUrl))
                popupImage.SetUrl(_establishmentDoc.externalUrl);
        }
        else if (_userDoc != null)
        {
            popupImage.SetTitle(_userDoc.name);
            if (_userDoc.IsText && !string.IsNullOrEmpty(_userDoc.textContent))
            {
                popupImage.SetBody(_userDoc.textContent);
            }
            else if (!string.IsNullOrEmpty(_userDoc.description) && _userDoc.description.StartsWith("https://"))
            {
                popupImage.SetUrl(_userDoc.description);
            }
        }
    }

    void OnEditClicked()
    {
        if (_userDoc != null)
        {
            // User documents can be edited
            var popupDocument = App.Managers.AppManager.instance.popupManager.OpenPopup<App.Popups.PopupDocument>(App.Popups.PopupManager.PopupId.Document, true);
            popupDocument.HideCampusSelector();
            popupDocument.EditDocument(_userDoc);
        }
        else if (_establishmentDoc != null && !_establishmentDoc.IsOwnedByEstablishment)
        {
            // Establishment documents also use PopupDocument for editing, but only if not owned by establishment
            var userDoc = App.Managers.AppManager.instance.userManager.docs?.GetDocumentFromId(_establishmentDoc.id);
            if (userDoc == null)
                return;
            
            var popupDocument = App.Managers.AppManager.instance.popupManager.OpenPopup<App.Popups.PopupDocument>(App.Popups.PopupManager.PopupId.Document, true);
            popupDocument.SetContext("campus_info");
            // After a submit, the establishment list is fetched again so this card shows the
            // edited values.
            popupDocument.onDocSubmittedAction += RefetchEstablishmentDocs;
            popupDocument.EditDocument(userDoc);
        }
    }
    
    static void RefetchEstablishmentDocs()
    {
        var am = App.Managers.AppManager.instance;
        if (am == null) return;
        // Skips the refetch when the establishment-documents feature is off.
        if (!am.configManager.features.HasEstablishmentDocs) return;
        am.StartCoroutine(am.userManager.FetchEstablishmentDocumentsEnum());
    }

    void OnDeleteClicked()
    {
        // Local-only entry: no server document to remove,
        // hand the deletion back to the caller instead.
        if (_onLocalHide != null)
        {
            // Local-hide entries are handed back to the caller with no confirmation popup and no
            // server call.
            _onLocalHide(_localHideId);
            return;
        }
        var popupConfirm = App.Managers.AppManager.instance.popupManager.OpenPopup<App.Popups.PopupConfirm>(App.Popups.PopupManager.PopupId.Confirm, true);
        popupConfirm.SetTitle(LangManager.L.Get("PopupConfirm_DeleteDocument_Title"));
        popupConfirm.SetBody(LangManager.L.Get("PopupConfirm_DeleteDocument_Body"));
        popupConfirm.onValidPopup += DeleteDocument;
    }

    void DeleteDocument()
    {
        // The coroutine runs on the app manager, so it keeps going if the card is destroyed before
        // the request finishes.
        App.Managers.AppManager.instance.StartCoroutine(DeleteDocumentEnum());
    }

    /// <summary>
    /// Polls every frame because the sprite manager fills _picture asynchronously and gives no
    /// callback here; work runs only when picture presence changes.
    /// </summary>
    void Update()
    {
        // Show only one of the two at a time: the picture when it has
        // a texture, otherwise the fallback icon or URL text.
        bool hasPicture = _picture != null && _picture.enabled && _picture.texture != null;
        if (hasPicture != _lastHasTexture)
        {
            _lastHasTexture = hasPicture;
            ApplyImageFallback();
            // Documents without a picture use a square card (1:1).
            if (_pictureFitter != null)
            {
                // The height check prevents a division by zero. Example: a 1200x800 texture gives
                // an aspect ratio of 1.5.
                if (hasPicture && _picture.texture.height > 0)
                    _pictureFitter.aspectRatio = (float)_picture.texture.width / _picture.texture.height;
                else
                    _pictureFitter.aspectRatio = 1f;
            }
        }
    }

    /// <summary>
    /// Fallback displayed when the document has no usable picture:
    ///  - a typed format icon (pdf, url, notes, generic file),
    ///  - otherwise the raw external URL.
    /// </summary>
    private void ApplyImageFallback()
    {
        // Prefabs with neither fallback element skip all of this.
        if (_formatIcon == null && _urlFallbackText == null)
            return;

        // Picture already loaded, nothing to fall back to.
        if (_picture != null && _picture.enabled && _picture.texture != null)
        {
            if (_formatIcon != null) _formatIcon.gameObject.SetActive(false);
            if (_urlFallbackText != null) _urlFallbackText.gameObject.SetActive(false);
            return;
        }

        var sprite = ResolveFormatSprite();
        var urlFallback = ResolveUrlFallback();
        bool showSprite = sprite != null;
        // The icon takes priority over the URL text; at most one of the two is ever shown.
        bool showUrl = !showSprite && !string.IsNullOrEmpty(urlFallback);

        if (_formatIcon != null)
        {
            if (showSprite) _formatIcon.sprite = sprite;
            _formatIcon.gameObject.SetActive(showSprite);
        }
        if (_urlFallbackText != null)
        {
            if (showUrl) _urlFallbackText.text = urlFallback;
            _urlFallbackText.gameObject.SetActive(showUrl);
        }
    }

    private Sprite ResolveFormatSprite()
    {
        if (_userDoc != null)
        {
            if (_userDoc.IsPdf) return _pdfSprite;
            if (_userDoc.IsUrl) return _urlSprite;
            if (_userDoc.IsText) return _notesSprite;
            // Image files return null (no icon) because their own picture is expected to appear.
            if (_userDoc.IsFile && !IsImageMime(_userDoc.mime, _userDoc.url))
                return _genericDocSprite;
        }
        else if (_establishmentDoc != null)
        {
            var url = _establishmentDoc.fileUrl;
            // This check compares the whole URL, unlike IsPdfUrl, so "x.pdf?v=2" misses the PDF
            // icon here and gets the generic one.
            if (!string.IsNullOrEmpty(url) && url.ToLowerInvariant().EndsWith(".pdf"))
                return _pdfSprite;
            if (!string.IsNullOrEmpty(url) && !IsImageUrl(url))
                return _genericDocSprite;
            if (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(_establishmentDoc.imageUrl)
                && !string.IsNullOrEmpty(_establishmentDoc.externalUrl))
                return _urlSprite;
        }
        return null;
    }

    private string ResolveUrlFallback()
    {
        if (_userDoc != null && _userDoc.IsUrl && !string.IsNullOrEmpty(_userDoc.externalUrl))
            return _userDoc.externalUrl;
        if (_establishmentDoc != null && !string.IsNullOrEmpty(_establishmentDoc.externalUrl))
            return _establishmentDoc.externalUrl;
        return null;
    }

    private static bool IsImageMime(string mime, string url)
    {
        // No mime on the document: fall back to the file's extension.
        if (!string.IsNullOrEmpty(mime))
            return mime.StartsWith("image/");
        return IsImageUrl(url);
    }

    private static bool IsImageUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        int q = url.IndexOf('?');
        // The query string is dropped first, so "a.PNG?w=200" counts as an image.
        var path = (q >= 0 ? url.Substring(0, q) : url).ToLowerInvariant();
        return path.EndsWith(".jpg") || path.EndsWith(".jpeg") || path.EndsWith(".png")
            || path.EndsWith(".webp") || path.EndsWith(".gif") || path.EndsWith(".bmp");
    }

    private static bool IsPdfUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        int q = url.IndexOf('?');
        return (q >= 0 ? url.Substring(0, q) : url).ToLowerInvariant().EndsWith(".pdf");
    }
    /// <summary>
    /// Resolves a relative image path of a link document against the origin of its external URL.
    /// </summary>
    private static string ResolveAgainstExternal(string relative, string contextUrl)
    {
        if (string.IsNullOrEmpty(relative)) return null;
        if (string.IsNullOrEmpty(contextUrl)) return null;
        if (!System.Uri.TryCreate(contextUrl, System.UriKind.Absolute, out var ext)) return null;
        if (relative.StartsWith("//")) return ext.Scheme + ":" + relative;
        // The port and the link's own path are dropped; only the scheme and host are kept.
        if (relative.StartsWith("/")) return ext.Scheme + "://" + ext.Host + relative;
        return ext.Scheme + "://" + ext.Host + "/" + relative;
    }

    /// <summary>
    /// True if the URL is one we'd actually try to decode. Web-asset native formats (ICO header
    /// unsupported by UnityWebRequestTexture, SVG is vector with no native decoder) are excluded.
    /// </summary>
    public static bool IsDecodableImageUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        int q = url.IndexOf('?');
        var path = q >= 0 ? url.Substring(0, q) : url;
        path = path.ToLowerInvariant();
        // Anything that is neither ICO nor SVG passes, including URLs with no extension.
        return !path.EndsWith(".ico") && !path.EndsWith(".svg");
    }

    IEnumerator DeleteDocumentEnum()
    {
        string docId = _userDoc != null ? _userDoc.id
                      : _establishmentDoc?.id;
        if (string.IsNullOrEmpty(docId)) yield break;
        // Lock is paired with the Unlock below; the coroutine runs on the app manager, so Unlock
        // is reached even if the view is destroyed mid-request.
        App.Managers.AppManager.instance.Lock(true);
        var ws = new App.WebServices.WebServiceApiDocumentRemove(
            App.Managers.AppManager.instance.userManager.token, docId);
        yield return ws.Run(0);
        App.Managers.AppManager.instance.Unlock();
        // On failure the card stays and no message is shown here.
        if (!ws.hasFailed)
        {
            if (_userDoc != null)
                App.Managers.AppManager.instance.userManager.docs.RemoveDocument(_userDoc);
            else if (_establishmentDoc != null)
                App.Managers.AppManager.instance.userManager.establishmentDocs?.RemoveDocument(_establishmentDoc);
        }
    }

    /// Shorten an absolute http(s) url to its host and the start of its path so headings stay readable.
    static string ShortLink(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var trimmed = text.Trim();
        // Text that contains spaces or is not an absolute http(s) URL is returned unchanged.
        if (trimmed.IndexOf(' ') >= 0
            || !System.Uri.TryCreate(trimmed, System.UriKind.Absolute, out var uri)
            || (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps))
            return text;
        var host = uri.Host.StartsWith("www.") ? uri.Host.Substring(4) : uri.Host;
        var path = uri.AbsolutePath.Trim('/');
        if (string.IsNullOrEmpty(path)) return host;
        return host + "/" + (path.Length > 12 ? path.Substring(0, 12) + "…" : path);
    }
}
