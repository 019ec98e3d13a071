/*
 * Builds and refreshes a stacked menu of ambiance compositions, sound assets and image assets, and
 * sends taps on them to the play, delete, compose and upload flows. OnMenuReady starts background
 * fetches on the user manager, subscribes to its two list-changed events and redraws every section
 * straight away from the lists already held. Compositions are instantiated synchronously, while
 * each asset section is rebuilt by its own coroutine that waits between tiles. Deleting, composing
 * and uploading only refetch through the user manager, so this widget redraws after them only when
 * its subscribed list-changed handlers are invoked. OnDestroy undoes the button wiring and the
 * subscriptions, then stops the coroutines and destroys every spawned object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using App.Managers;
using App.Popups;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// Manages the "My ambiances" submenu — sections stacked vertically:
//
//   [AMBIANCES]  (views parent)
//     - Built-in compositions (isPredefined, not deletable)
//     - User compositions (deletable)
//     - "Compose" button (end of section)
//
//   [Sounds]
//     - Built-in sounds, then user sounds
//
//   [Images]
//     - Built-in images, then user photos + user GIFs
//
// All lists are refetched on OnMenuReady. Predefined entries appear first so they
// stay anchored at the top of each section.
public class MenuWidgetMyAmbiances : MenuWidgetBase
{
    // How many tile prefabs we instantiate before yielding during a section rebuild.
    private const int kInstantiateBatch = 1;

    // Larger of width/height is clamped to this before upload.
    private const int MAX_IMAGE_DIMENSION = 1024;

    [Header("Compositions list")]
    [SerializeField] AmbianceView _viewPrefab;
    /// <summary>
    /// The compose button lives under this parent too and is moved back to the last child after
    /// every composition rebuild.
    /// </summary>
    [SerializeField] Transform _viewsParent;
    [SerializeField] TextMeshProUGUI _compositionsHeaderLabel;
    [SerializeField] Button _composeButton;

    [Header("Assets — sounds")]
    [SerializeField] TextMeshProUGUI _soundsHeaderLabel;
    [SerializeField] Transform _soundsTilesParent;
    [SerializeField] GameObject _soundsEmptyLabel;
    [SerializeField] Button _addSoundAssetButton;

    [Header("Assets — images")]
    [SerializeField] TextMeshProUGUI _imagesHeaderLabel;
    [SerializeField] Transform _imagesTilesParent;
    [SerializeField] GameObject _imagesEmptyLabel;
    [SerializeField] Button _addImagePhotoButton;
    [SerializeField] Button _addImageGifButton;

    [Header("Built-in ambiances")]
    [SerializeField] AmbianceCatalog _catalog;

    [Header("Common")]
    [SerializeField] AmbianceAssetTile _assetTilePrefab;

    /// <summary>
    /// Every spawned composition view, built-in ones first and then the user's, in display order;
    /// PLAY stops audio on each entry and ClearViews destroys them all.
    /// </summary>
    List<AmbianceView> _views = new List<AmbianceView>();
    /// <summary>
    /// Each section has its own tile list, so rebuilding one section never touches the other's
    /// tiles.
    /// </summary>
    List<AmbianceAssetTile> _soundTiles = new List<AmbianceAssetTile>();
    List<AmbianceAssetTile> _imagesTiles = new List<AmbianceAssetTile>();

    /// <summary>
    /// Handles to the running section rebuilds, so that a new rebuild can stop a half-finished one
    /// before it clears and refills the same list and parent.
    /// </summary>
    Coroutine _rebuildSoundsRoutine;
    Coroutine _rebuildImagesRoutine;

    protected override void Awake()
    {
        base.Awake();

        App.Guides.GuideAnchors.RegisterList(this, "List", _viewsParent);
        App.Guides.GuideAnchors.Register(this, "Compose", _composeButton);

        // Each button reference is optional; a missing one simply leaves that action unavailable.
        if (_composeButton != null)
        {
            _composeButton.onClick.AddListener(OnComposeClicked);
        }

        if (_addSoundAssetButton != null)
        {
            _addSoundAssetButton.onClick.AddListener(OnAddSoundAssetClicked);
        }

        if (_addImagePhotoButton != null)
        {
            _addImagePhotoButton.onClick.AddListener(OnAddImagePhotoClicked);
        }

        if (_addImageGifButton != null)
        {
            _addImageGifButton.onClick.AddListener(OnAddImageGifClicked);
        }
    }

    protected override void OnDestroy()
    {
        if (_composeButton != null)
        {
            _composeButton.onClick.RemoveListener(OnComposeClicked);
        }
        if (_addSoundAssetButton != null)
        {
            _addSoundAssetButton.onClick.RemoveListener(OnAddSoundAssetClicked);
        }
        if (_addImagePhotoButton != null)
        {
            _addImagePhotoButton.onClick.RemoveListener(OnAddImagePhotoClicked);
        }
        if (_addImageGifButton != null)
        {
            _addImageGifButton.onClick.RemoveListener(OnAddImageGifClicked);
        }

        // The app manager may already be gone during teardown, hence the null-conditional;
        // unsubscribing keeps the user manager's lists from calling into this destroyed widget.
        UserManager um = App.Managers.AppManager.instance?.userManager;
        if (um != null)
        {
            if (um.ambiances != null)
            {
                um.ambiances.onListChangedAction -= OnAmbiancesChanged;
            }
            if (um.ambianceAssets != null)
            {
                um.ambianceAssets.onListChangedAction -= OnAssetsChanged;
            }
        }

        // ClearAll stops the section coroutines before destroying tiles, so no routine keeps
        // instantiating into a parent that is going away.
        ClearAll();
        base.OnDestroy();
    }

    /// <summary>
    /// Runs each time the menu is shown; the two fetches continue in the background, while
    /// RebuildAll at the end draws at once from whatever lists the user manager already holds.
    /// </summary>
    public override void OnMenuReady()
    {
        base.OnMenuReady();

        UserManager userManager = App.Managers.AppManager.instance.userManager;

        StartCoroutine(userManager.FetchAmbianceAssetsEnum());
        StartCoroutine(userManager.FetchAmbiancesEnum());

        // The next lines dereference ambiances, so a missing list is first set through
        // UpdateAmbiances(null).
        if (userManager.ambiances == null)
        {
            userManager.UpdateAmbiances(null);
        }
        // Removing before adding keeps exactly one subscription even though this runs on every
        // opening; removing a handler that is not attached does nothing, and without it each
        // reopen would add one more rebuild per change.
        userManager.ambiances.onListChangedAction -= OnAmbiancesChanged;
        userManager.ambiances.onListChangedAction += OnAmbiancesChanged;

        if (userManager.ambianceAssets == null)
        {
            userManager.UpdateAmbianceAssets(null);
        }
        userManager.ambianceAssets.onListChangedAction -= OnAssetsChanged;
        userManager.ambianceAssets.onListChangedAction += OnAssetsChanged;

        RebuildAll();
    }

    /// <summary>
    /// The event argument is ignored; each handler rebuilds its whole section from the user
    /// manager's current list.
    /// </summary>
    void OnAmbiancesChanged(Ambiances a) => RebuildCompositions();
    void OnAssetsChanged(AmbianceAssets a) => RebuildAssets();

    void RebuildAll()
    {
        RebuildAssets();
        RebuildCompositions();
    }

    /// <summary>
    /// Views are never reused: every rebuild destroys all existing views and instantiates a fresh
    /// set.
    /// </summary>
    void RebuildCompositions()
    {
        ClearViews();

        // Built-ins first (order from the catalog), user ambiances appended.
        foreach (Ambiance ambiance in GetBuiltinCompositions())
        {
            AmbianceView view0 = Instantiate(_viewPrefab, _viewsParent);
            view0.onAmbianceViewEvents.AddListener(OnAmbianceViewEvent);
            // Built-ins are flagged predefined, which blocks DELETE later, and all share the same
            // 0.2 delay.
            view0.InitFromAmbiance(ambiance, true, 0.2f);
            _views.Add(view0);
        }

        Ambiances ambiances = App.Managers.AppManager.instance.userManager.ambiances;
        if (ambiances != null)
        {
            // User views get increasing delays, 0.5 apart: the first gets 0.2, the second 0.7 and
            // the third 1.2.
            float delay = 0.2f;
            foreach (Ambiance ambiance in ambiances.ambianceList)
            {
                AmbianceView view = Instantiate(_viewPrefab, _viewsParent);
                view.onAmbianceViewEvents.AddListener(OnAmbianceViewEvent);
                view.InitFromAmbiance(ambiance, false, delay);
                _views.Add(view);
                delay += 0.5f;
            }
        }

        // New views are appended after the existing children, so the button is moved back to the
        // end to stay below them.
        if (_composeButton != null)
        {
            _composeButton.transform.SetAsLastSibling();
        }

        // The count covers built-in and user compositions together, for example 3 built-ins plus 2
        // user compositions gives "(5)" after the localized label.
        SetSectionHeader(_compositionsHeaderLabel, "MenuWidgetMyAmbiances_AmbiancesSection", _views.Count);
    }

    // Rebuild each asset section (sound, images) in its own coroutine so we can
    // stagger tile instantiation across frames.
    void RebuildAssets()
    {
        // Any missing link in the chain yields null userAssets, which is still passed to
        // BuildLibrary.
        AmbianceAssets userAssets = App.Managers.AppManager.instance?.userManager?.ambianceAssets;
        BuiltinAmbiances.BuildLibrary(_catalog, userAssets, out List<AmbianceAsset> sounds, out List<AmbianceAsset> images);
        // Headers take their counts from the full lists at once, before any tile exists.
        SetSectionHeader(_soundsHeaderLabel, "MenuWidgetMyAmbiances_SoundsSection", sounds.Count);
        SetSectionHeader(_imagesHeaderLabel, "MenuWidgetMyAmbiances_ImagesSection", images.Count);

        // Stopping a rebuild leaves the tiles it already made in its list; the new routine
        // destroys them first through ClearTiles.
        if (_rebuildSoundsRoutine != null)
        {
            StopCoroutine(_rebuildSoundsRoutine);
        }
        if (_rebuildImagesRoutine != null)
        {
            StopCoroutine(_rebuildImagesRoutine);
        }

        // StartCoroutine runs each routine up to its first yield immediately, so old tiles are
        // cleared here and both sections then fill in parallel, one tile per wait.
        _rebuildSoundsRoutine = StartCoroutine(RebuildAssetSectionEnum(sounds, _soundsTilesParent, _soundsEmptyLabel, _soundTiles));
        _rebuildImagesRoutine = StartCoroutine(RebuildAssetSectionEnum(images, _imagesTilesParent, _imagesEmptyLabel, _imagesTiles));
    }

    IEnumerator RebuildAssetSectionEnum(List<AmbianceAsset> assets, Transform parent, GameObject emptyLabel, List<AmbianceAssetTile> tiles)
    {
        ClearTiles(tiles);

        // Without a parent or prefab the section stays empty after clearing, and its empty label
        // is not updated.
        if (parent == null || _assetTilePrefab == null)
        {
            yield break;
        }

        if (emptyLabel != null)
        {
            // The label shows only when there are zero assets.
            emptyLabel.SetActive(assets.Count == 0);
        }

        int instantiated = 0;
        foreach (AmbianceAsset asset in assets)
        {
            AmbianceAssetTile tile = Instantiate(_assetTilePrefab, parent);
            tile.Init(asset);
            tile.onClicked += OnAssetTileClicked;
            tiles.Add(tile);
            instantiated++;

            // With kInstantiateBatch at 1 the remainder is zero after every tile, so each tile is
            // followed by a 0.2 s wait: 5 assets take about 1 s. A batch of 3 would wait only
            // after tiles 3, 6 and so on.
            if (instantiated % kInstantiateBatch == 0)
            {
                yield return new WaitForSeconds(0.2f);
            }
        }
    }

    void SetSectionHeader(TextMeshProUGUI label, string locKey, int count)
    {
        if (label == null)
        {
            return;
        }
        // A localized label L with a count of 4 gives "L (4)".
        label.text = string.Format("{0} ({1})", LangManager.L.Get(locKey), count);
    }

    /// <summary>
    /// Unlike RebuildAssets, this also nulls the coroutine handles, since no new routine replaces
    /// them.
    /// </summary>
    void ClearAll()
    {
        if (_rebuildSoundsRoutine != null)
        {
            StopCoroutine(_rebuildSoundsRoutine);
            _rebuildSoundsRoutine = null;
        }
        if (_rebuildImagesRoutine != null)
        {
            StopCoroutine(_rebuildImagesRoutine);
            _rebuildImagesRoutine = null;
        }

        ClearViews();
        ClearTiles(_soundTiles);
        ClearTiles(_imagesTiles);
    }

    void ClearViews()
    {
        foreach (AmbianceView v in _views)
        {
            // Unity's null check skips entries that were already destroyed elsewhere.
            if (v != null)
            {
                // Destroy takes effect at the end of the frame, so the listener is removed first
                // to stop events raised in between from reaching this widget.
                v.onAmbianceViewEvents.RemoveListener(OnAmbianceViewEvent);
                Destroy(v.gameObject);
            }
        }
        _views.Clear();
    }

    void ClearTiles(List<AmbianceAssetTile> tiles)
    {
        foreach (AmbianceAssetTile t in tiles)
        {
            if (t != null)
            {
                // Same order as for views: unhook the click before the deferred Destroy.
                t.onClicked -= OnAssetTileClicked;
                Destroy(t.gameObject);
            }
        }
        tiles.Clear();
    }

    // --- Asset tile click → popup ---
    void OnAssetTileClicked(AmbianceAssetTile tile)
    {
        // Stale tiles or tiles without an asset are ignored.
        if (tile == null || tile.asset == null)
        {
            return;
        }
        OpenAssetPopup(tile.asset);
    }

    void OpenAssetPopup(AmbianceAsset asset)
    {
        PopupPlayAmbiance popup = App.Managers.AppManager.instance.popupManager.OpenPopup<PopupPlayAmbiance>(PopupManager.PopupId.PlayAmbiance, true);
        popup.InitFromAsset(asset);
    }

    // --- View events ---
    void OnAmbianceViewEvent(AmbianceView view, AmbianceView.AmbianceViewEvent evt)
    {
        // Events other than DELETE and PLAY are ignored.
        switch (evt)
        {
            case AmbianceView.AmbianceViewEvent.DELETE:
                // Predefined views ignore DELETE; only user compositions reach the confirmation
                // popup.
                if (!view.isPredefined)
                {
                    ConfirmDeleteAmbiance(view.id);
                }
                break;

            case AmbianceView.AmbianceViewEvent.PLAY:
                // Audio on every view, the tapped one included, is stopped before the play popup
                // opens.
                foreach (AmbianceView v in _views)
                {
                    v.StopAudio();
                }
                OpenPlayPopup(view);
                break;
        }
    }

    void ConfirmDeleteAmbiance(string id)
    {
        PopupConfirm confirm = App.Managers.AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
        confirm.SetTitle(LangManager.L.Get("PopupConfirm_DeleteAmbiance_Title"));
        confirm.SetBody(LangManager.L.Get("PopupConfirm_DeleteAmbiance_Body"));
        // The delete starts only when the popup is validated; it runs as a coroutine on this
        // widget, so it stops if the widget is destroyed first.
        confirm.onValidPopup += () => StartCoroutine(DeleteAmbianceEnum(id));
    }

    // Built-in composition → runtime Ambiance.
    IEnumerable<Ambiance> GetBuiltinCompositions()
    {
        // The enumeration is lazy: it is evaluated during the foreach in RebuildCompositions, and
        // with no catalog it lists no built-ins.
        if (_catalog == null)
        {
            yield break;
        }
        foreach (AmbianceCatalog.Composition c in _catalog.compositions)
        {
            yield return BuiltinAmbiances.GetComposition(c);
        }
    }

    // Resolves a built-in composition id to an Ambiance for playback.
    Ambiance ResolveBuiltinComposition(string id)
    {
        if (_catalog != null)
        {
            foreach (AmbianceCatalog.Composition c in _catalog.compositions)
            {
                // The first catalog entry whose id matches wins.
                if (c != null && c.id == id)
                {
                    return BuiltinAmbiances.GetComposition(c);
                }
            }
        }
        // Null means no catalog or no match, which makes OpenPlayPopup return without opening
        // anything.
        return null;
    }

    void OpenPlayPopup(AmbianceView view)
    {
        // The id decides the source: built-in ids resolve from the catalog and the rest from the
        // user's list, where any null link also yields null.
        Ambiance ambiance = BuiltinAmbiances.IsBuiltin(view.id) ?
            ResolveBuiltinComposition(view.id) :
            App.Managers.AppManager.instance?.userManager?.ambiances?.GetAmbianceFromId(view.id);
        if (ambiance == null)
        {
            return;
        }

        PopupPlayAmbiance popup = App.Managers.AppManager.instance.popupManager.OpenPopup<PopupPlayAmbiance>(PopupManager.PopupId.PlayAmbiance, true);
        popup.Init(ambiance);
    }

    /// <summary>
    /// On failure it logs and leaves every list unchanged; on success it refetches, and the deleted
    /// view disappears only when the change handler rebuilds the compositions.
    /// </summary>
    IEnumerator DeleteAmbianceEnum(string id)
    {
        string token = App.Managers.AppManager.instance.userManager.token;
        App.WebServices.WebServiceApiAmbianceDelete ws = new App.WebServices.WebServiceApiAmbianceDelete(token, id);
        yield return ws.Run(0);

        if (ws.hasFailed)
        {
            Debug.LogError(string.Format("[MenuWidgetMyAmbiances] Delete ambiance {0} failed: {1} {2}", id, ws.errorCode, ws.error));
            yield break;
        }

        UserManager userManager = App.Managers.AppManager.instance.userManager;
        yield return userManager.FetchAmbiancesEnum();
    }

    void OnComposeClicked()
    {
        PopupComposeAmbiance popup = App.Managers.AppManager.instance.popupManager.OpenPopup<PopupComposeAmbiance>(PopupManager.PopupId.ComposeAmbiance, true);
        popup.Init(_catalog);
        // A composed ambiance refetches the user list through OnAmbianceComposed.
        popup.onAmbianceComposed.AddListener(OnAmbianceComposed);
    }

    void OnAmbianceComposed()
    {
        StartCoroutine(App.Managers.AppManager.instance.userManager.FetchAmbiancesEnum());
    }

    // --- Add-asset buttons ---
    void OnAddSoundAssetClicked()
    {
        Debug.Log("[MenuWidgetMyAmbiances] OnAddSoundAssetClicked — opening picker");
        // An empty or null path from the callback ends the flow with no upload.
        NativeFilePicker.PickFile(path =>
        {
            Debug.Log(string.Format("[MenuWidgetMyAmbiances] Sound picker returned path='{0}'", path));
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // The MIME type comes from the file extension, not from the picker filter.
            StartCoroutine(UploadAssetEnum(path, AmbianceAsset.Kind.Sound, ResolveMime(path, AmbianceAsset.Kind.Sound)));
        }, new string[] { "audio/*" });
    }

    void OnAddImagePhotoClicked()
    {
        // The permission result is only logged; the gallery opens either way.
        bool granted = NativeGallery.CheckPermission(NativeGallery.PermissionType.Read, NativeGallery.MediaType.Image);
        Debug.Log(string.Format("[MenuWidgetMyAmbiances] OnAddImagePhotoClicked — opening gallery (permissionGranted={0})", granted));
        NativeGallery.GetImageFromGallery(path =>
        {
            Debug.Log(string.Format("[MenuWidgetMyAmbiances] Photo picker returned path='{0}' (empty = user cancel or permission denied)", path));
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            StartCoroutine(UploadAssetEnum(path, AmbianceAsset.Kind.ImageStatic, ResolveMime(path, AmbianceAsset.Kind.ImageStatic)));
        }, "", "image/*");
    }

    void OnAddImageGifClicked()
    {
        Debug.Log("[MenuWidgetMyAmbiances] OnAddImageGifClicked — opening file picker");
        NativeFilePicker.PickFile(path =>
        {
            Debug.Log(string.Format("[MenuWidgetMyAmbiances] GIF picker returned path='{0}' (empty = user cancel or permission denied)", path));
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // GIFs are sent as image/gif without an extension check and are never resized.
            StartCoroutine(UploadAssetEnum(path, AmbianceAsset.Kind.ImageAnimated, "image/gif"));
        }, new string[] { "image/gif" });
    }

    // Loads the source file as a Texture2D, downscales it to fit inside
    // maxDim × maxDim (aspect ratio preserved), then encodes to JPG or PNG.
    //
    // Returns `sourceBytes` unchanged when the image can't be loaded or is
    // already small enough.
    static byte[] ClampImageToMaxDimension(byte[] sourceBytes, int maxDim, ref string filename, ref string mime)
    {
        // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded image.
        Texture2D original = new Texture2D(2, 2);
        if (!original.LoadImage(sourceBytes, markNonReadable: false))
        {
            Debug.LogWarning(string.Format("[MenuWidgetMyAmbiances] Resize skipped (LoadImage failed): {0} {1}B mime={2}",
                filename, sourceBytes.Length, mime));
            Destroy(original);
            return sourceBytes;
        }

        int origW = original.width;
        int origH = original.height;
        // Example: 4000×3000 has a largest side of 4000, which is over 1024, so scale is 0.256 and
        // the result is 1024×768. A 900×600 image is returned untouched.
        int largest = Mathf.Max(origW, origH);
        if (largest <= maxDim)
        {
            Destroy(original);
            return sourceBytes;
        }

        float scale = maxDim / (float)largest;
        // The Max(1, …) guard keeps extreme shapes valid: 5000×2 scales the height to 0.41, which
        // rounds to 0 and is raised to 1.
        int newW = Mathf.Max(1, Mathf.RoundToInt(origW * scale));
        int newH = Mathf.Max(1, Mathf.RoundToInt(origH * scale));

        RenderTexture rt = RenderTexture.GetTemporary(newW, newH, 0, RenderTextureFormat.ARGB32);
        // ReadPixels reads from the active render target, so the previous one is saved here and
        // restored once the pixels are copied.
        RenderTexture prev = RenderTexture.active;
        // Blit draws the source into the smaller render texture on the GPU, which performs the
        // downscale.
        Graphics.Blit(original, rt);

        RenderTexture.active = rt;
        Texture2D resized = new Texture2D(newW, newH, TextureFormat.RGBA32, mipChain: false);
        // This copies the scaled pixels into a CPU-side texture; Apply is needed before encoding.
        resized.ReadPixels(new Rect(0, 0, newW, newH), 0, 0);
        resized.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        Destroy(original);

        // Encode as JPG when the source was JPEG (photos — no alpha needed, much
        // smaller); PNG otherwise so transparent stills keep alpha.
        bool preferJpg = mime == "image/jpeg" || mime == "image/jpg";
        byte[] encoded;
        string outExt;
        string outMime;
        if (preferJpg)
        {
            encoded = resized.EncodeToJPG(quality: 85);
            outExt = ".jpg";
            outMime = "image/jpeg";
        }
        else
        {
            encoded = resized.EncodeToPNG();
            outExt = ".png";
            outMime = "image/png";
        }
        Destroy(resized);

        // Only the extension changes, for example "beach.jpeg" becomes "beach.jpg", and a resized
        // PNG keeps its name.
        string basename = Path.GetFileNameWithoutExtension(filename);
        string outFilename = basename + outExt;
        Debug.Log(string.Format("[MenuWidgetMyAmbiances] Resized {0} {1}x{2} ({3}B) → {4} {5}x{6} ({7}B)",
            filename, origW, origH, sourceBytes.Length,
            outFilename, newW, newH, encoded.Length));
        // The ref parameters change only on this path; the early returns leave filename and mime
        // as they came in.
        filename = outFilename;
        mime = outMime;
        return encoded;
    }

    // Derives MIME from extension so users can pick whatever they want and we
    // still send it as the canonical type.
    static string ResolveMime(string path, AmbianceAsset.Kind kind)
    {
        // GetExtension includes the dot and returns an empty string when there is none;
        // lowercasing lets ".JPG" match.
        string ext = Path.GetExtension(path)?.ToLowerInvariant() ?? "";
        switch (ext)
        {
            case ".mp3": return "audio/mpeg";
            case ".wav": return "audio/wav";
            case ".aac": return "audio/aac";
            case ".m4a": return "audio/mp4";
            case ".jpg":
            case ".jpeg": return "image/jpeg";
            case ".png": return "image/png";
            case ".webp": return "image/webp";
            case ".gif": return "image/gif";
            default:
                Debug.LogWarning(string.Format("[MenuWidgetMyAmbiances] Unknown extension '{0}' for path '{1}', kind={2}", ext, path, kind));
                // The fallback depends on the kind, for example "clip.ogg" picked as a sound is
                // sent as audio/mpeg.
                switch (kind)
                {
                    case AmbianceAsset.Kind.Sound: return "audio/mpeg";
                    case AmbianceAsset.Kind.ImageStatic: return "image/jpeg";
                    case AmbianceAsset.Kind.ImageAnimated: return "image/gif";
                    default: return "application/octet-stream";
                }
        }
    }

    // Check the extension first, then the first-4-bytes "GIF8" signature.
    static bool IsGifFile(string path)
    {
        if (Path.GetExtension(path)?.ToLowerInvariant() == ".gif")
        {
            return true;
        }
        try
        {
            using FileStream fs = File.OpenRead(path);
            byte[] header = new byte[4];
            if (fs.Read(header, 0, 4) < 4)
            {
                return false;
            }
            return header[0] == 'G' && header[1] == 'I' && header[2] == 'F' && header[3] == '8';
        }
        catch
        {
            return false;
        }
    }

    IEnumerator UploadAssetEnum(string localPath, AmbianceAsset.Kind kind, string mime)
    {
        Debug.Log(string.Format("[MenuWidgetMyAmbiances] UploadAssetEnum start — path='{0}' kind={1} mime={2}", localPath, kind, mime));
        // Every failure below only logs and ends the coroutine; nothing is shown to the user and
        // nothing is retried.
        if (!File.Exists(localPath))
        {
            Debug.LogError("[MenuWidgetMyAmbiances] Source file missing on disk: '" + localPath + "'");
            yield break;
        }

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(localPath);
        }
        catch (System.Exception e)
        {
            Debug.LogError("[MenuWidgetMyAmbiances] Read failed: " + e.Message);
            yield break;
        }

        // The filename keeps its extension and may be renamed by the resize; the extensionless
        // name is sent separately and stays as picked.
        string filename = Path.GetFileName(localPath);
        string name = Path.GetFileNameWithoutExtension(localPath);

        // Pre-downscale large photos so the upload stays small. Skipped for
        // sounds (nothing to resize) and GIFs (would destroy the animation by
        // reading only frame 0).
        if (kind == AmbianceAsset.Kind.ImageStatic)
        {
            // Only static images are clamped to 1024 on the largest side; filename and mime may
            // come back changed to match the new encoding.
            bytes = ClampImageToMaxDimension(bytes, MAX_IMAGE_DIMENSION, ref filename, ref mime);
        }

        string token = App.Managers.AppManager.instance.userManager.token;
        string kindStr = AmbianceAsset.KindToString(kind);

        Debug.Log(string.Format("[MenuWidgetMyAmbiances] Posting asset — filename='{0}' size={1}B hasToken={2} kindStr='{3}'", filename, bytes.Length, !string.IsNullOrEmpty(token), kindStr));
        App.WebServices.WebServiceApiAmbianceAssetCreate ws = new App.WebServices.WebServiceApiAmbianceAssetCreate(token, bytes, filename, mime, kindStr, name);
        // The upload uses the token read just above; whether a token is present is only logged,
        // not checked.
        yield return ws.Run(0);

        if (ws.hasFailed)
        {
            Debug.LogError(string.Format("[MenuWidgetMyAmbiances] Upload asset failed: {0} {1}", ws.errorCode, ws.error));
            yield break;
        }

        Debug.Log("[MenuWidgetMyAmbiances] Upload OK — refetching ambiance assets");
        UserManager userManager = App.Managers.AppManager.instance.userManager;
        // After a successful upload the asset list is refetched; the tiles redraw only if that
        // fetch raises the assets change event.
        yield return userManager.FetchAmbianceAssetsEnum();
        Debug.Log("[MenuWidgetMyAmbiances] FetchAmbianceAssetsEnum returned — UI refresh should follow");
    }
}
