using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ExternalTools.Common.UI;
using Unity.Samples.Controls;
using App.Managers;
using App.WebServices;

namespace App.Popups
{
    public class PopupDocument : Popup
    {
        [Header("PopupDocument")]
        [SerializeField] private TextLocalisation _title;
        [SerializeField] private TMP_InputField _nameInput;
        [SerializeField] private TMP_InputField _descInput;
        [SerializeField] private Button _okButton;
        [SerializeField] private Button _importPhotoButton;
        [SerializeField] private Button _importGalleryButton;
        [SerializeField] private Button _importFileButton;
        [SerializeField] private Button _deleteButton;
        [SerializeField] private GameObject _picturePlaceHolder;
        [SerializeField] private RawImage _picture;
        [SerializeField] private TextMeshProUGUI _pickedFileLabel;
        [SerializeField] private TextMeshProUGUI _errorLabel;

        [Header("Type selector (PR2)")]
        [SerializeField] private Button _typeFileButton;
        [SerializeField] private Button _typeUrlButton;
        [SerializeField] private Button _typeTextButton;
        [SerializeField] private GameObject _fileGroup;
        [SerializeField] private GameObject _urlGroup;
        [SerializeField] private GameObject _textGroup;

        [Header("URL flow (PR2)")]
        [SerializeField] private TMP_InputField _urlInput;
        [SerializeField] private RawImage _previewImage;
        [SerializeField] private AspectRatioFitter _previewImageFitter;
        [SerializeField] private TextMeshProUGUI _previewTitleLabel;
        [SerializeField] private TextMeshProUGUI _previewDescriptionLabel;
        private Texture _lastPreviewTexture;

        [Header("Text flow (PR2)")]
        [SerializeField] private TMP_InputField _textContentInput;
        [SerializeField] private TextMeshProUGUI _textCounterLabel;
        private const int TEXT_MAX_CHARS = 3000;

        [Header("Campus tagging")]
        [SerializeField] private GameObject _campusGroup;
        [SerializeField] private MultiSelectDropdown _campusDropdown;
        private List<UserCampus> _campusOptions;

        public event Action onDocSubmittedAction;

        private Texture2D _currentTex;
        private bool _pictureChanged;

        private string _currentName;
        private string _currentDesc;

        private UserDocument _editDoc; // NULL if creation

        // For edit
        private string _texUrl;
        private Texture2D _tex;
        private DateTime _texUpdatedAt; // PR5 — cache-buster

        // PR2 — fichier choisi via FilePicker (non encore uploadé).
        private byte[] _currentFileBytes;
        private string _currentFileName;
        private string _currentFileMime;

        // PR2 — type courant + état formulaires URL/TEXT.
        private UserDocument.DocType _selectedType;
        private string _currentExternalUrl;
        private string _ogPreviewTitle;
        private string _ogPreviewDescription;
        private string _ogPreviewImageUrl;
        private string _currentTextContent;
        private Coroutine _urlPreviewRoutine;
        private const float URL_PREVIEW_DEBOUNCE_SEC = 0.6f;

        public void HideCampusSelector()
        {
            if (_campusGroup != null) _campusGroup.SetActive(false);
            _campusOptions = null;
        }

        // PR3 — tag de provenance envoyé avec le multipart create/update.
        private string _contextToSend;
        public void SetContext(string context) { _contextToSend = context; }

        public void EditDocument(UserDocument doc)
        {
            _title.SetId("PopupDocument_Title_Edit");

            _editDoc = doc;
            _currentName = doc.name;
            _currentDesc = doc.description;
            _nameInput.text = doc.name;
            _descInput.text = doc.description;

            // Pre-select the campus dropdown — by id when the doc has one,
            // else fall back on "Tous les campus" rather than the generic
            // "Uncategorized" (which is for items with NO campus at all).
            PreselectCampusForDoc(doc.campusId);

            SelectType(doc.type);

            if (doc.IsFile)
            {
                // PR-vignette — load the server thumbnail when the doc
                // carries one, else the file itself when it is an image.
                bool isImage = !string.IsNullOrEmpty(doc.mime) && doc.mime.StartsWith("image/");
                if (!string.IsNullOrEmpty(doc.thumbnailUrl))
                    _texUrl = doc.thumbnailUrl;
                else if (isImage)
                    _texUrl = doc.url;
                else
                    _texUrl = null;
                _tex = doc.tex;
                _texUpdatedAt = doc.updatedAt;
                if (!string.IsNullOrEmpty(doc.mime)
                    && !doc.mime.StartsWith("image/")
                    && _pickedFileLabel != null)
                {
                    string filename = string.IsNullOrEmpty(doc.url) ? doc.name : Path.GetFileName(doc.url);
                    _pickedFileLabel.gameObject.SetActive(true);
                    _pickedFileLabel.text = filename;
                }
                LoadPicture();
                return;
            }
            if (doc.IsUrl)
            {
                _currentExternalUrl = doc.externalUrl;
                _ogPreviewTitle = doc.previewTitle;
                _ogPreviewDescription = doc.previewDescription;
                _ogPreviewImageUrl = ResolveOgImageUrl(doc.previewImageUrl, doc.externalUrl);
                if (_urlInput != null) _urlInput.text = doc.externalUrl ?? string.Empty;
                ApplyUrlPreviewUi();
                return;
            }
            if (doc.IsText)
            {
                _currentTextContent = doc.textContent;
                if (_textContentInput != null) _textContentInput.text = doc.textContent ?? string.Empty;
                UpdateTextCounter();
            }
        }

        private async void LoadPicture()
        {
            if (_tex != null)
            {
                _currentTex = _tex;
            }
            else if (!string.IsNullOrEmpty(_texUrl))
            {
                string url = _texUrl.StartsWith("https://") ? _texUrl : "https://api.docs-service.example" + _texUrl;
                // _texUpdatedAt is passed along as the cache-buster, so a document updated on the
                // server does not keep showing a thumbnail cached from an earlier version.
                var tex = await AppManager.instance.spriteManager.LoadTexture(url, _texUpdatedAt);
                // The camera may have replaced the picture while we were downloading.
                if (this == null || _pictureChanged || _currentFileBytes != null) return;
                _currentTex = tex;
            }

            // The _tex branch and the no-URL branch reach here without any await, but after the
            // awaited branch the object may already be gone, so this check must stay after the
            // download.
            if (this == null || _picture == null) return;
            _picture.texture = _currentTex;

            _picturePlaceHolder.SetActive(false);
            _picture.gameObject.SetActive(true);
        }

        protected override void Awake()
        {
            base.Awake();

            // Guide tour anchors.
            App.Guides.GuideAnchors.Register(this, "TypeText", _typeTextButton);
            App.Guides.GuideAnchors.Register(this, "Name", _nameInput);
            App.Guides.GuideAnchors.Register(this, "Text", _textContentInput);
            App.Guides.GuideAnchors.Register(this, "Ok", _okButton);

            _okButton.onClick.AddListener(OnOkClicked);

            _importPhotoButton.onClick.AddListener(OnImportPhotoClicked);
            _importGalleryButton.onClick.AddListener(OnImportGalleryClicked);
            if (_importFileButton != null)
                _importFileButton.onClick.AddListener(OnImportFileClicked);
            _deleteButton.onClick.AddListener(OnDeleteClicked);

            _nameInput.onValueChanged.AddListener(OnNameChanged);
            _descInput.onValueChanged.AddListener(OnDescChanged);

            // PR2 — type selector + flows URL/TEXT.
            if (_typeFileButton != null) _typeFileButton.onClick.AddListener(() => SelectType(UserDocument.DocType.File));
            if (_typeUrlButton != null) _typeUrlButton.onClick.AddListener(() => SelectType(UserDocument.DocType.Url));
            if (_typeTextButton != null) _typeTextButton.onClick.AddListener(() => SelectType(UserDocument.DocType.Text));
            if (_urlInput != null) _urlInput.onValueChanged.AddListener(OnUrlChanged);
            if (_textContentInput != null)
            {
                _textContentInput.characterLimit = TEXT_MAX_CHARS;
                _textContentInput.onValueChanged.AddListener(OnTextContentChanged);
                if (_textContentInput.placeholder is TMP_Text ph) ph.text = ExternalTools.LangManager.L.Get("PopupDocument_TextContent_PlaceHolder");
            }

            _picturePlaceHolder.SetActive(true);
            _picture.gameObject.SetActive(false);
            _errorLabel.gameObject.SetActive(false);

            InitCampusDropdown();
            SelectType(UserDocument.DocType.File);
            ApplyUrlPreviewUi();
        }

        private void InitCampusDropdown()
        {
            if (_campusDropdown == null) return;

            var esta = AppManager.instance?.userManager?.establishment;
            // _campusOptions stays null when there is no establishment or manager. Both
            // PreselectCampusForDoc and GetCampusIdToSend treat null as "no campus picker".
            _campusOptions = esta?.campusesSelected;

            bool hasCampuses = _campusOptions != null && _campusOptions.Count > 0;
            if (_campusGroup != null) _campusGroup.SetActive(hasCampuses);
            if (!hasCampuses) return;

            // Treat as single-select.
            _campusDropdown.multiSelect = false;

            var options = new List<MultiSelectDropdown.OptionData>();
            options.Add(new MultiSelectDropdown.OptionData { text = ExternalTools.LangManager.L.Get("PopupProfil_Field_CampusNone") });
            foreach (var c in _campusOptions)
                options.Add(new MultiSelectDropdown.OptionData { text = c.name });

            _campusDropdown.options = options;
            // SetValueWithoutNotify selects the "all campuses" entry without firing the dropdown's
            // change callbacks while the popup is still being built.
            _campusDropdown.SetValueWithoutNotify(0);
        }

        /// <summary>
        /// Edit flow. Selects the dropdown entry matching the doc's
        /// campusId, or falls back to "Tous les campus" (option 0) when
        /// campusId is null/0 so the radio doesn't show "Uncategorized".
        /// </summary>
        private void PreselectCampusForDoc(int? campusId)
        {
            if (_campusDropdown == null || _campusOptions == null) return;
            int index = 0;
            if (campusId.HasValue && campusId.Value > 0)
            {
                for (int i = 0; i < _campusOptions.Count; i++)
                {
                    // The dropdown index is one more than the list index, because entry 0 is the
                    // "all campuses" option. An id that is not found keeps index 0.
                    if (_campusOptions[i].id == campusId.Value) { index = i + 1; break; }
                }
            }
            _campusDropdown.SetValueWithoutNotify(index);
        }

        /// <summary>
        /// Returns a name guaranteed not to collide with an existing doc the
        /// user owns. Collision is detected client-side against the cached
        /// docList (which mirrors the server's in-memory state at popup
        /// open). When `desired` is already taken, we suffix it `(2)`, `(3)`,
        /// etc until free. The user can type fresh at any time, so the
        /// suffix is only as stable as the last keystroke — re-running on
        /// submit avoids any race with edits made while the popup was open.
        ///
        /// When editing an existing doc we exclude that doc from the
        /// collision check, so saving without renaming works normally.
        /// </summary>
        private string MakeUniqueDocName(string desired)
        {
            if (string.IsNullOrEmpty(desired)) return desired;
            var docs = AppManager.instance?.userManager?.docs;
            if (docs?.docList == null) return desired;

            var taken = new HashSet<string>();
            foreach (var d in docs.docList)
            {
                // Reference equality, not id comparison, excludes the document being edited, so
                // saving an edit without renaming never suffixes its own name. This only works
                // while _editDoc is the same instance held in docList.
                if (_editDoc != null && ReferenceEquals(d, _editDoc)) continue;
                if (!string.IsNullOrEmpty(d.name)) taken.Add(d.name);
            }
            // Empty names are never checked, and a name that is free is returned unchanged, so no
            // suffix is added on the first try.
            if (!taken.Contains(desired)) return desired;

            // Suffixes start at 2. With "Notes" and "Notes (2)" already taken, "Notes (3)" is
            // returned. The loop always ends, because taken is a finite set.
            int n = 2;
            string candidate;
            do { candidate = $"{desired} ({n++})"; }
            while (taken.Contains(candidate));
            return candidate;
        }

        /// <summary>
        /// Returns the campus id to send:
        ///   * > 0   → user picked a specific campus
        ///   *  0    → explicit "Tous les campus" on edit (clears the field)
        ///   * null  → don't send the field at all (no campus picker shown,
        ///                 campus list is empty, or "Tous les campus" on create)
        /// The `isEdit` flag distinguishes "user picked all campuses" on
        /// create vs edit: on edit, we want to actively clear campusId;
        /// on create, no campusId means no tag.
        /// </summary>
        private int? GetCampusIdToSend(bool isEdit)
        {
            if (_campusOptions == null || _campusOptions.Count == 0) return null;
            if (_campusDropdown == null) return null;
            int sel = _campusDropdown.value;
            // Option 0 is the "all campuses" entry added first in InitCampusDropdown, so dropdown
            // index sel maps to _campusOptions[sel - 1]. The bound check covers a dropdown value
            // left over from an older, longer list.
            if (sel > 0 && sel - 1 < _campusOptions.Count)
                return _campusOptions[sel - 1].id;
            // On edit, 0 tells the server to clear the campus. On create, null leaves the field
            // out entirely.
            return isEdit ? (int?)0 : null;
        }

        // Shrink-to-fit for the URL preview image: sync an
        // `AspectRatioFitter` whose ratio is fed from the texture's real
        // pixel size, so the image is never stretched into its slot.
        private void Update()
        {
            if (_previewImage == null || _previewImageFitter == null) return;
            Texture tex = _previewImage.texture;
            // Update runs every frame, so the ratio is only recomputed when the texture reference
            // changes. LoadInto swaps the texture asynchronously, which is why this is polled
            // instead of set once.
            if (tex == _lastPreviewTexture) return;
            _lastPreviewTexture = tex;
            // A zero height is skipped to avoid dividing by zero. For example, a 1200x630 texture
            // gives a ratio of about 1.905.
            if (tex != null && tex.height > 0)
                _previewImageFitter.aspectRatio = (float)tex.width / tex.height;
        }

        protected override void OnDestroy()
        {
            _okButton.onClick.RemoveListener(OnOkClicked);

            _importPhotoButton.onClick.RemoveListener(OnImportPhotoClicked);
            _importGalleryButton.onClick.RemoveListener(OnImportGalleryClicked);
            if (_importFileButton != null)
                _importFileButton.onClick.RemoveListener(OnImportFileClicked);
            _deleteButton.onClick.RemoveListener(OnDeleteClicked);

            _nameInput.onValueChanged.RemoveListener(OnNameChanged);
            _descInput.onValueChanged.RemoveListener(OnDescChanged);

            if (_typeFileButton != null) _typeFileButton.onClick.RemoveAllListeners();
            if (_typeUrlButton != null) _typeUrlButton.onClick.RemoveAllListeners();
            if (_typeTextButton != null) _typeTextButton.onClick.RemoveAllListeners();
            if (_urlInput != null) _urlInput.onValueChanged.RemoveListener(OnUrlChanged);
            if (_textContentInput != null) _textContentInput.onValueChanged.RemoveListener(OnTextContentChanged);

            base.OnDestroy();
        }

        // ---------------- PR2 : type selector ----------------

        private void SelectType(UserDocument.DocType type)
        {
            _selectedType = type;
            if (_fileGroup != null) _fileGroup.SetActive(type == UserDocument.DocType.File);
            if (_urlGroup != null) _urlGroup.SetActive(type == UserDocument.DocType.Url);
            if (_textGroup != null) _textGroup.SetActive(type == UserDocument.DocType.Text);

            // Visual feedback on the buttons' SkinnedImage (selected skin = 3).
            SetTypeButtonLook(_typeFileButton, type == UserDocument.DocType.File);
            SetTypeButtonLook(_typeUrlButton, type == UserDocument.DocType.Url);
            SetTypeButtonLook(_typeTextButton, type == UserDocument.DocType.Text);

            _errorLabel.gameObject.SetActive(false);
        }

        private static void SetTypeButtonLook(Button button, bool selected)
        {
            if (button == null) return;
            var img = button.GetComponentInChildren<SkinnedImage>(true);
            if (img != null)
                img.skin = selected
                    ? UISkinDefinition.SkinColorDefinitions.ButtonDefaultHighlighted
                    : UISkinDefinition.SkinColorDefinitions.ButtonDefaultNormal;
            var txt = button.GetComponentInChildren<SkinnedTMProUGUI>(true);
            if (txt != null)
            {
                txt.skin = selected
                    ? UISkinDefinition.SkinColorDefinitions.TextDefaultHighlightedButton
                    : UISkinDefinition.SkinColorDefinitions.TextDefaultNormalButton;
                txt.UpdateSkin();
            }
        }

        private void OnOkClicked()
        {
            if (string.IsNullOrEmpty(_currentName))
            {
                _errorLabel.text = ExternalTools.LangManager.L.Get("PopupDocument_Error_MissingName");
                _errorLabel.gameObject.SetActive(true);
                return;
            }
            // Auto-rename to the next free slot if the desired name collides
            // with an existing doc the user owns. Avoids the 409 round-trip.
            _currentName = MakeUniqueDocName(_currentName);

            switch (_selectedType)
            {
                case UserDocument.DocType.File:
                    // An edited file document may be saved without a new picture or file. In that
                    // case only its metadata is sent, with a null texture.
                    if (_currentTex == null && _currentFileBytes == null && _editDoc == null)
                    {
                        _errorLabel.text = ExternalTools.LangManager.L.Get("PopupDocument_Error_MissingDoc");
                        _errorLabel.gameObject.SetActive(true);
                        return;
                    }
                    if (_editDoc != null)
                    {
                        // Bytes picked with the file picker take priority over a texture. Choosing
                        // a photo clears the bytes, and picking a file clears the texture, so only
                        // one of them is normally set.
                        if (_currentFileBytes != null)
                            StartCoroutine(UpdateDocumentBytesEnum(_editDoc.id, _currentName, _currentDesc, _currentFileBytes, _currentFileName, _currentFileMime, GetCampusIdToSend(isEdit: true), _contextToSend));
                        else
                            StartCoroutine(UpdateDocumentEnum(_editDoc.id, _currentName, _currentDesc, _pictureChanged ? _currentTex : null, GetCampusIdToSend(isEdit: true), _contextToSend));
                    }
                    else
                    {
                        if (_currentFileBytes != null)
                            StartCoroutine(ImportDocumentBytesEnum(_currentName, _currentDesc, _currentFileBytes, _currentFileName, _currentFileMime, GetCampusIdToSend(isEdit: false), _contextToSend));
                        else
                            StartCoroutine(ImportDocumentEnum(_currentName, _currentDesc, _currentTex, GetCampusIdToSend(isEdit: false), _contextToSend));
                    }
                    break;

                case UserDocument.DocType.Url:
                    if (string.IsNullOrEmpty(_currentExternalUrl))
                    {
                        _errorLabel.text = ExternalTools.LangManager.L.Get("PopupDocument_Error_MissingUrl");
                        _errorLabel.gameObject.SetActive(true);
                        return;
                    }
                    StartCoroutine(_editDoc != null ? UpdateUrlDocEnum() : SubmitUrlDocEnum());
                    break;

                case UserDocument.DocType.Text:
                    if (string.IsNullOrEmpty(_currentTextContent))
                    {
                        _errorLabel.text = ExternalTools.LangManager.L.Get("PopupDocument_Error_MissingText");
                        _errorLabel.gameObject.SetActive(true);
                        return;
                    }
                    StartCoroutine(_editDoc != null ? UpdateTextDocEnum() : SubmitTextDocEnum());
                    break;
            }
        }

        private IEnumerator UpdateDocumentEnum(string id, string name, string desc, Texture2D tex, int? campusId, string context)
        {
            var user = AppManager.instance.userManager;
            var ws = new WebServiceApiDocumentUpdate(user.token, id, name, desc, tex, campusId, context: context);
            yield return ws.Run(0);

            if (!ws.hasFailed)
            {
                RouteSubmittedDoc(ws.GetResultAsDic());
                onDocSubmittedAction?.Invoke();
                ClosePopup();
            }
            else if (!HandleSubmitFailure(ws)) ClosePopup();
        }

        private IEnumerator ImportDocumentEnum(string name, string desc, Texture2D tex, int? campusId, string context)
        {
            var user = AppManager.instance.userManager;
            var ws = new WebServiceApiDocumentAdd(user.token, name, desc, tex, campusId, context: context);
            yield return ws.Run(0);

            if (!ws.hasFailed)
            {
                RouteSubmittedDoc(ws.GetResultAsDic());
                onDocSubmittedAction?.Invoke();
                ClosePopup();
            }
            else if (!HandleSubmitFailure(ws)) ClosePopup();
        }

        private IEnumerator ImportDocumentBytesEnum(string name, string desc, byte[] bytes, string filename, string mime, int? campusId, string context)
        {
            var user = AppManager.instance.userManager;
            var ws = new WebServiceApiDocumentAdd(user.token, name, desc, bytes, filename, mime, campusId, context: context);
            yield return ws.Run(0);

            if (!ws.hasFailed)
            {
                RouteSubmittedDoc(ws.GetResultAsDic());
                onDocSubmittedAction?.Invoke();
                ClosePopup();
            }
            else if (!HandleSubmitFailure(ws)) ClosePopup();
        }

        private IEnumerator UpdateDocumentBytesEnum(string id, string name, string desc, byte[] bytes, string filename, string mime, int? campusId, string context)
        {
            var user = AppManager.instance.userManager;
            var ws = new WebServiceApiDocumentUpdate(user.token, id, name, desc, bytes, filename, mime, campusId, context: context);
            yield return ws.Run(0);

            if (!ws.hasFailed)
            {
                RouteSubmittedDoc(ws.GetResultAsDic());
                onDocSubmittedAction?.Invoke();
                ClosePopup();
            }
            else if (!HandleSubmitFailure(ws)) ClosePopup();
        }

        // ---------------- PR2 : submit URL ----------------

        private IEnumerator SubmitUrlDocEnum()
        {
            // Normalise AVANT envoi : un user qui colle "ecosia.org" doit
            // arriver au backend en `https://ecosia.org` — sinon le serveur
            // archive la forme schemeless et l'image OG retournée est
            // relative au mauvais host.
            string urlToSend = NormalizeUrlInput(_currentExternalUrl) ?? _currentExternalUrl;
            // The normalised URL is written back, so the field the user sees and the value that is
            // stored stay the same if the popup is still open.
            if (urlToSend != _currentExternalUrl) _currentExternalUrl = urlToSend;

            var user = AppManager.instance.userManager;
            var ws = new WebServiceApiDocumentAddUrl(
                user.token,
                _currentName,
                _currentDesc,
                urlToSend,
                _ogPreviewImageUrl,
                _ogPreviewTitle,
                _ogPreviewDescription,
                campusId: GetCampusIdToSend(isEdit: false), context: _contextToSend);
            yield return ws.Run(0);

            if (!ws.hasFailed) { RouteSubmittedDoc(ws.GetResultAsDic()); onDocSubmittedAction?.Invoke(); ClosePopup(); yield break; }
            if (!HandleSubmitFailure(ws)) ClosePopup();
        }

        private IEnumerator SubmitTextDocEnum()
        {
            var user = AppManager.instance.userManager;
            var ws = new WebServiceApiDocumentAddText(
                user.token,
                _currentName,
                _currentDesc,
                _currentTextContent,
                GetCampusIdToSend(isEdit: false), context: _contextToSend);
            yield return ws.Run(0);

            if (!ws.hasFailed) { RouteSubmittedDoc(ws.GetResultAsDic()); onDocSubmittedAction?.Invoke(); ClosePopup(); yield break; }
            if (!HandleSubmitFailure(ws)) ClosePopup();
        }

        private IEnumerator UpdateUrlDocEnum()
        {
            string urlToSend = NormalizeUrlInput(_currentExternalUrl) ?? _currentExternalUrl;

            var user = AppManager.instance.userManager;
            var ws = new WebServiceApiDocumentUpdateUrl(
                user.token,
                _editDoc.id,
                _currentName,
                _currentDesc,
                urlToSend,
                _ogPreviewImageUrl,
                _ogPreviewTitle,
                _ogPreviewDescription,
                campusId: GetCampusIdToSend(isEdit: true), context: _contextToSend);
            yield return ws.Run(0);

            // The local fallback closure writes the edited values into _editDoc only when the
            // server response does not include an id.
            if (!ws.hasFailed) { ApplyServerResponseOrLocalEdits(ws, () => { _editDoc.name = _currentName; _editDoc.description = _currentDesc; _editDoc.externalUrl = urlToSend; _editDoc.previewImageUrl = _ogPreviewImageUrl; _editDoc.previewTitle = _ogPreviewTitle; _editDoc.previewDescription = _ogPreviewDescription; }); onDocSubmittedAction?.Invoke(); ClosePopup(); yield break; }
            if (!HandleSubmitFailure(ws)) ClosePopup();
        }

        private IEnumerator UpdateTextDocEnum()
        {
            var user = AppManager.instance.userManager;
            var ws = new WebServiceApiDocumentUpdateText(
                user.token,
                _editDoc.id,
                _currentName,
                _currentDesc,
                _currentTextContent,
                campusId: GetCampusIdToSend(isEdit: true), context: _contextToSend);
            yield return ws.Run(0);

            if (!ws.hasFailed) { ApplyServerResponseOrLocalEdits(ws, () => { _editDoc.name = _currentName; _editDoc.description = _currentDesc; _editDoc.textContent = _currentTextContent; }); onDocSubmittedAction?.Invoke(); ClosePopup(); yield break; }
            if (!HandleSubmitFailure(ws)) ClosePopup();
        }

        /// <summary>
        /// PR-consistency — route the server response through
        /// `UpdateOrAddDocument` when it carries an `id`, so a doc that
        /// transitioned URL/TEXT → FILE during the PUT (kind switch)
        /// lands in its new list, not the old one. Falls back to a
        /// file-only in-place local mutation when the response is
        /// empty/minimal (pre-patch backend, older callers).
        /// </summary>
        private void ApplyServerResponseOrLocalEdits(WebServiceBase ws, System.Action applyLocalEdits)
        {
            System.Collections.Generic.Dictionary<string, object> dic = null;
            // GetResultAsDic may throw on an empty or non-JSON body, and that case is treated the
            // same as a response without an id.
            try { dic = ws.GetResultAsDic(); } catch { }

            // A response that has an id is routed through UpdateOrAddDocument, so the document is
            // placed according to its type on the server.
            if (dic != null && !string.IsNullOrEmpty(ExternalTools.Common.Tools.DicTools.GetValueString(dic, "id")))
            {
                RouteSubmittedDoc(dic);
                return;
            }

            // The local fallback only changes the existing document, so there is nothing to apply
            // on create.
            if (_editDoc == null) return;
            applyLocalEdits?.Invoke();
            _editDoc.NotifyDataChanged();
        }

        private void RouteSubmittedDoc(System.Collections.Generic.Dictionary<string, object> dic)
        {
            if (dic == null) return;
            AppManager.instance.userManager.docs.UpdateOrAddDocument(dic);
        }

        private bool HandleSubmitFailure(WebServiceBase ws)
        {
            if (ws.errorCode == 409)
            {
                // Server-side rejection — race between client's local cache
                // and the server's actual `docList`. Surface it as a clean
                // localised error rather than the generic RESPONSE_ERROR
                // dump the popup-call-error layer would produce.
                _errorLabel.text = ExternalTools.LangManager.L.Get("PopupDocument_Error_SameName");
                _errorLabel.gameObject.SetActive(true);
                return true;
            }
            return false;
        }

        private void OnImportPhotoClicked()
        {
            AppManager.TakePhoto(tex =>
            {
                // Make the image square
                _currentTex = TextureTools.MakeSquare(tex);
                _pictureChanged = true;
                // Clearing the picked file here makes the texture the one that gets submitted,
                // since OnOkClicked prefers bytes whenever they are set.
                _currentFileBytes = null;
                _currentFileName = null;
                _currentFileMime = null;

                _picture.texture = _currentTex;
                _picturePlaceHolder.SetActive(false);
                _picture.gameObject.SetActive(true);
                ApplyPickedFileUi();
            });
        }

        private void OnImportGalleryClicked()
        {
            AppManager.GetPhotoFromGallery(tex =>
            {
                _currentTex = TextureTools.MakeSquare(tex);
                _pictureChanged = true;
                _currentFileBytes = null;
                _currentFileName = null;
                _currentFileMime = null;

                _picture.texture = _currentTex;
                _picturePlaceHolder.SetActive(false);
                _picture.gameObject.SetActive(true);
                ApplyPickedFileUi();
            });
        }

        private void OnImportFileClicked()
        {
            var allowed = new[]
            {
                "application/pdf",
                "application/msword",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                "application/vnd.ms-excel",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            };
            AppFilePicker.PickFile(path =>
            {
                // An empty or null path means the picker was cancelled, and the current state is
                // left unchanged.
                if (string.IsNullOrEmpty(path)) return;
                try
                {
                    // ReadAllBytes loads the whole file into memory. A read failure is only
                    // logged, and the earlier selection may then be partly overwritten.
                    _currentFileBytes = File.ReadAllBytes(path);
                    _currentFileName = Path.GetFileName(path);

                    // Best-effort MIME guess for common doc types; unknown
                    // extensions go through as `application/octet-stream`.
                    _currentFileMime = MimeFromExtension(_currentFileName);

                    // The texture is cleared so the picked file replaces any photo.
                    // ApplyPickedFileUi then hides the image, because there is no preview for
                    // these files.
                    _currentTex = null;

                    // Pre-fill the doc name with the file name (sans extension)
                    // if the user hasn't typed anything yet — friendlier ingest.
                    if (string.IsNullOrEmpty(_currentName))
                    {
                        _currentName = Path.GetFileNameWithoutExtension(_currentFileName);
                        if (_nameInput != null) _nameInput.text = _currentName;
                    }

                    ApplyPickedFileUi();
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[PopupDocument] file picker read failed: {e.Message}");
                }
            }, allowed);
        }

        /// <summary>
        /// Maps the common doc types to the proper server MIME; everything
        /// else falls through to `application/octet-stream`.
        /// </summary>
        private static string MimeFromExtension(string filename)
        {
            // Extension matching ignores case, so ".PDF" maps the same as ".pdf". A null or empty
            // filename gives "application/octet-stream".
            var ext = Path.GetExtension(filename ?? string.Empty).ToLowerInvariant();
            switch (ext)
            {
                case ".pdf":  return "application/pdf";
                case ".doc":  return "application/msword";
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xls":  return "application/vnd.ms-excel";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                default:      return "application/octet-stream";
            }
        }

        private void ApplyPickedFileUi()
        {
            bool hasFile = _currentFileBytes != null;
            if (_pickedFileLabel != null)
            {
                _pickedFileLabel.gameObject.SetActive(hasFile);
                if (hasFile) _pickedFileLabel.text = _currentFileName;
            }
            // Hide the placeholder when a file is displayed; keep the image
            // hidden when a non-image file is selected (no preview available).
            if (_picturePlaceHolder != null)
                _picturePlaceHolder.SetActive(!hasFile && _currentTex == null);
            if (_picture != null)
                _picture.gameObject.SetActive(_currentTex != null && !hasFile);
        }

        private void OnDeleteClicked()
        {
            // _pictureChanged is not reset here, so on edit a later submit sends a null texture
            // along with the changed flag.
            _currentTex = null;
            _currentFileBytes = null;
            _currentFileName = null;
            _currentFileMime = null;

            _picturePlaceHolder.SetActive(true);
            _picture.gameObject.SetActive(false);
            ApplyPickedFileUi();
        }

        private void OnNameChanged(string name)
        {
            _currentName = name;
            _errorLabel.gameObject.SetActive(false);
        }

        private void OnDescChanged(string desc)
        {
            _currentDesc = desc;
            _errorLabel.gameObject.SetActive(false);
        }

        // ---------------- PR2 : URL flow ----------------

        private void OnUrlChanged(string url)
        {
            _errorLabel.gameObject.SetActive(false);
            _currentExternalUrl = url;

            // Reset preview, then debounce. If the user just typed a bare
            // host ("ecosia.org") we try `https://` first and fall back to
            // `http://` on failure.
            if (_urlPreviewRoutine != null) StopCoroutine(_urlPreviewRoutine);
            string normalizedFirst = NormalizeUrlInput(url);
            if (string.IsNullOrEmpty(normalizedFirst))
            {
                // Empty input clears the preview at once, without waiting for the debounce or
                // calling the server.
                _ogPreviewTitle = _ogPreviewDescription = _ogPreviewImageUrl = null;
                ApplyUrlPreviewUi();
                return;
            }
            // The http fallback is only allowed when the scheme was added by NormalizeUrlInput,
            // never when the user typed one.
            bool userTypedScheme = url.TrimStart().StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                 || url.TrimStart().StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            _urlPreviewRoutine = StartCoroutine(FetchUrlPreviewWithSchemeFallbackEnum(normalizedFirst, userTypedScheme));
        }

        /// <summary>
        /// Ensures the URL carries a scheme so `System.Uri` and Unity's
        /// web stack can parse it. Prepends `https://` when missing —
        /// case-insensitive check, so "HTTPS://…" round-trips unchanged.
        /// Surrounding whitespace stripped. Returns null when the input is
        /// null/empty/whitespace.
        /// </summary>
        private static string NormalizeUrlInput(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string trimmed = raw.Trim();
            if (trimmed.Length == 0) return null;
            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return trimmed;
            return "https://" + trimmed.TrimStart('/');
        }

        /// <summary>
        /// OG `og:image` values are usually absolute, but some publishers emit
        /// relative paths (`/images/hero.jpg`). Resolve against the page URL so
        /// the preview still loads; leave absolute URLs untouched.
        /// </summary>
        private static string ResolveOgImageUrl(string ogImage, string contextUrl)
        {
            if (string.IsNullOrEmpty(ogImage)) return null;
            if (ogImage.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                ogImage.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return ogImage;
            if (!string.IsNullOrEmpty(contextUrl) &&
                Uri.TryCreate(contextUrl, UriKind.Absolute, out var baseUri) &&
                Uri.TryCreate(baseUri, ogImage, out var resolved))
                return resolved.AbsoluteUri;
            return ogImage;
        }

        /// <summary>
        /// Debounce + attempt preview on the normalised URL. If that fails
        /// AND `normalizedFirst` looks like "https://host" and the user did
        /// NOT explicitly type a scheme, retry once with "http://host".
        /// If the http try also fails an error is shown and the normalised
        /// URL is kept.
        /// </summary>
        private IEnumerator FetchUrlPreviewWithSchemeFallbackEnum(string firstTry, bool userTypedScheme)
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so the delay still runs if the game
            // time is paused.
            yield return new WaitForSecondsRealtime(URL_PREVIEW_DEBOUNCE_SEC);
            // The old preview is cleared before fetching, so values from a previous URL are never
            // submitted with the new one.
            _ogPreviewTitle = _ogPreviewDescription = _ogPreviewImageUrl = null;

            bool firstOk = false;
            yield return TryFetchPreviewEnum(firstTry, ok => firstOk = ok);
            if (firstOk)
            {
                // Keep the canonical scheme in the outgoing field so the
                // submit path persists a full URL (editable back in the
                // popup "Edit" view in scheme-prefilled form).
                _currentExternalUrl = firstTry;
                ApplyOgTitleSuggestion();
                ApplyUrlPreviewUi();
                yield break;
            }

            // First-try failed. If the user typed a bare host and https
            // simply was not negotiable, fall back to http:// once. We
            // KEEP the normalised https:// as the canonical stored form
            // when that fails too — the fact that THIS preview failed
            // doesn't mean the https:// is the wrong state to persist.
            //
            // PR4 keeps the URL visible even when it is not navigable,
            // rather than clearing it from submission.
            if (!userTypedScheme && firstTry.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                string httpUrl = "http://" + firstTry.Substring("https://".Length);
                bool httpOk = false;
                yield return TryFetchPreviewEnum(httpUrl, ok => httpOk = ok);
                if (httpOk)
                {
                    _currentExternalUrl = httpUrl;
                    ApplyOgTitleSuggestion();
                    ApplyUrlPreviewUi();
                    yield break;
                }
            }

            _currentExternalUrl = firstTry; // PR4 – keep visible
            _errorLabel.text = ExternalTools.LangManager.L.Get("PopupDocument_UrlPreviewFailed");
            _errorLabel.gameObject.SetActive(true);
            ApplyUrlPreviewUi();
        }

        private IEnumerator TryFetchPreviewEnum(string url, Action<bool> onDone)
        {
            var user = AppManager.instance.userManager;
            var ws = new WebServiceApiDocumentGetUrlPreview(user.token, url);
            yield return ws.Run(0);
            if (ws.hasFailed)
            {
                onDone?.Invoke(false);
                yield break;
            }

            string t = ws.GetTitle();
            string d = ws.GetDescription();
            string img = ResolveOgImageUrl(ws.GetImageUrl(), url);
            // A successful response with no title, description or image still counts as a failure,
            // so that an empty page can trigger the http retry and the error message.
            bool anyOg = !string.IsNullOrEmpty(t) || !string.IsNullOrEmpty(d) || !string.IsNullOrEmpty(img);
            if (anyOg)
            {
                _ogPreviewTitle = t;
                _ogPreviewDescription = d;
                _ogPreviewImageUrl = img;
            }
            onDone?.Invoke(anyOg);
        }

        /// <summary>
        /// PR4 — only overwrite the doc name with an OG-sourced suggestion
        /// when the user hasn't typed a name themselves (`_currentName`
        /// empty), so a user-typed name is never overwritten by a URL
        /// preview return.
        /// </summary>
        private void ApplyOgTitleSuggestion()
        {
            // The title is only suggested when no name has been typed, so a name the user entered
            // is never overwritten.
            if (string.IsNullOrEmpty(_currentName) && !string.IsNullOrEmpty(_ogPreviewTitle))
            {
                _currentName = _ogPreviewTitle;
                if (_nameInput != null) _nameInput.text = _ogPreviewTitle;
            }
        }

        private void ApplyUrlPreviewUi()
        {
            if (_previewTitleLabel != null)
            {
                _previewTitleLabel.text = _ogPreviewTitle ?? string.Empty;
                _previewTitleLabel.gameObject.SetActive(!string.IsNullOrEmpty(_ogPreviewTitle));
            }
            if (_previewDescriptionLabel != null)
            {
                _previewDescriptionLabel.text = _ogPreviewDescription ?? string.Empty;
                _previewDescriptionLabel.gameObject.SetActive(!string.IsNullOrEmpty(_ogPreviewDescription));
            }
            if (_previewImage != null)
            {
                // PR-vignette — pre-filter obvious non-raster hints (e.g. an
                // `og:image` pointing at an SVG logo) that would fail to
                // decode and leave an empty slot in the preview.
                bool wantImg = !string.IsNullOrEmpty(_ogPreviewImageUrl) &&
                               DocumentView.IsDecodableImageUrl(_ogPreviewImageUrl);
                _previewImage.gameObject.SetActive(wantImg);
                if (wantImg)
                {
                    bool isAbsHttp = _ogPreviewImageUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                     _ogPreviewImageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                    // Images that are still relative after resolution are hidden, because the
                    // sprite manager needs an absolute http(s) URL.
                    _previewImage.gameObject.SetActive(isAbsHttp);
                    if (isAbsHttp)
                    {
                        // UtcNow is passed as the cache-buster, which forces a fresh load each
                        // time the preview is shown.
                        AppManager.instance.spriteManager.LoadInto(_previewImage, _ogPreviewImageUrl, DateTime.UtcNow);
                    }
                }
            }
        }

        // ---------------- PR2 : TEXT flow ----------------

        private void OnTextContentChanged(string text)
        {
            _currentTextContent = text;
            _errorLabel.gameObject.SetActive(false);
            UpdateTextCounter();
        }

        private void UpdateTextCounter()
        {
            if (_textCounterLabel == null) return;
            int len = _currentTextContent != null ? _currentTextContent.Length : 0;
            // The counter uses the same limit that Awake applies as characterLimit. For example,
            // it shows "120 / 3000".
            _textCounterLabel.text = $"{len} / {TEXT_MAX_CHARS}";
        }
    }
}
