/*
 * Builds two tile grids, images and sounds, from a catalog plus the user's asset pool, and lets
 * the user pick one of each and enter a title to create an ambiance on the server. Tiles are
 * created by a coroutine over several frames. Each selection or title edit re-checks whether Save
 * is enabled. Saving turns each selected asset into a numeric server id, uploading a builtin asset
 * first when needed. It then calls the create web service, refreshes the user's assets, raises
 * onAmbianceComposed and closes. A failure while resolving ids or in the create call shows a
 * localized error and lets the user retry.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools;
using App.Managers;
using App.WebServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Popup d'assemblage d'une ambiance : choix d'une image ET d'un son.
    /// Deux grilles de tuiles (images / sons) — une tuile de chaque et un
    /// titre non vide sont requis pour enregistrer.
    /// </summary>
    public class PopupComposeAmbiance : Popup
    {
        [Header("PopupComposeAmbiance")]
        [SerializeField] TMP_InputField _titleInput;

        [SerializeField] private Transform _imageTilesParent;
        [SerializeField] private Transform _soundTilesParent;
        [SerializeField] private AmbianceAssetTile _tilePrefab;

        [SerializeField] private GameObject _emptyImagesLabel;
        [SerializeField] private GameObject _emptySoundsLabel;
        [SerializeField] private GameObject _errorLabel;

        [SerializeField] private Button _saveButton;
        [SerializeField] private Button _cancelButton;

        public UnityEvent onAmbianceComposed;

        /// <summary>
        /// Number of tiles created before the build coroutine waits one frame.
        /// </summary>
        const int kInstantiateBatch = 4;

        readonly List<AmbianceAssetTile> _imageTiles = new List<AmbianceAssetTile>();
        readonly List<AmbianceAssetTile> _soundTiles = new List<AmbianceAssetTile>();
        AmbianceAsset _selectedImage;
        AmbianceAsset _selectedSound;
        /// <summary>
        /// Set from the start of a submission until ShowError clears it; on success the popup
        /// closes with it still set. While it is true, OnSaveClicked returns early and Save stays
        /// disabled.
        /// </summary>
        bool _submitting;
        Coroutine _buildTilesRoutine;
        AmbianceCatalog _catalog;

        public void Init(AmbianceCatalog catalog)
        {
            _catalog = catalog;
            // Stops a build still running from an earlier Init, since both would fill the same
            // tile lists.
            if (_buildTilesRoutine != null) StopCoroutine(_buildTilesRoutine);
            _buildTilesRoutine = StartCoroutine(BuildTilesEnum());
            RefreshSaveEnabled();
        }

        protected override void Awake()
        {
            base.Awake();
            if (_titleInput != null) _titleInput.onValueChanged.AddListener(OnTitleChanged);
            if (_saveButton != null) _saveButton.onClick.AddListener(OnSaveClicked);
            if (_cancelButton != null) _cancelButton.onClick.AddListener(OnCancelClicked);

            if (_errorLabel != null) _errorLabel.SetActive(false);
        }

        protected override void OnDestroy()
        {
            if (_titleInput != null) _titleInput.onValueChanged.RemoveListener(OnTitleChanged);
            if (_saveButton != null) _saveButton.onClick.RemoveListener(OnSaveClicked);
            if (_cancelButton != null) _cancelButton.onClick.RemoveListener(OnCancelClicked);

            // Tiles keep a handler that points at this popup, so it is removed along with stopping
            // any unfinished build.
            if (_buildTilesRoutine != null)
            {
                StopCoroutine(_buildTilesRoutine);
                _buildTilesRoutine = null;
            }
            foreach (AmbianceAssetTile tile in _imageTiles)
                if (tile != null) tile.onClicked -= OnTileClicked;
            foreach (AmbianceAssetTile tile in _soundTiles)
                if (tile != null) tile.onClicked -= OnTileClicked;

            base.OnDestroy();
        }

        IEnumerator BuildTilesEnum()
        {
            ClearTiles(_imageTiles);
            ClearTiles(_soundTiles);

            AmbianceAssets pool = App.Managers.AppManager.instance?.userManager?.ambianceAssets;
            List<AmbianceAsset> sounds, images;
            // The pool may be null when the app or user manager is missing; BuildLibrary receives
            // it as it is.
            BuiltinAmbiances.BuildLibrary(_catalog, pool, out sounds, out images);

            if (_emptyImagesLabel != null) _emptyImagesLabel.SetActive(images.Count == 0);
            if (_emptySoundsLabel != null) _emptySoundsLabel.SetActive(sounds.Count == 0);

            // The counter runs across both loops. For example, with 6 images and 3 sounds the
            // coroutine yields after tiles 4 and 8, that is after the 4th image and the 2nd sound.
            int counter = 0;
            foreach (AmbianceAsset asset in images)
            {
                _imageTiles.Add(InstantiateTile(asset, _imageTilesParent));
                if (++counter % kInstantiateBatch == 0) yield return null;
            }
            foreach (AmbianceAsset asset in sounds)
            {
                _soundTiles.Add(InstantiateTile(asset, _soundTilesParent));
                if (++counter % kInstantiateBatch == 0) yield return null;
            }
        }

        AmbianceAssetTile InstantiateTile(AmbianceAsset asset, Transform parent)
        {
            AmbianceAssetTile tile = Instantiate(_tilePrefab, parent);
            tile.Init(asset);
            tile.onClicked += OnTileClicked;
            return tile;
        }

        void ClearTiles(List<AmbianceAssetTile> list)
        {
            foreach (AmbianceAssetTile tile in list)
            {
                if (tile == null) continue;
                tile.onClicked -= OnTileClicked;
                Destroy(tile.gameObject);
            }
            list.Clear();
        }

        void OnTileClicked(AmbianceAssetTile tile)
        {
            Debug.Log($"[PopupComposeAmbiance] Tile clicked: asset.id={tile?.asset?.id} kind={tile?.asset?.kind}");
            // Any asset not flagged as an image is treated as a sound. Selecting highlights only
            // the clicked tile within its own grid and leaves the other grid's choice alone.
            if (tile == null || tile.asset == null) return;

            if (tile.asset.IsImage)
            {
                _selectedImage = tile.asset;
                foreach (AmbianceAssetTile t in _imageTiles)
                    if (t != null) t.SetSelected(t == tile);
            }
            else
            {
                _selectedSound = tile.asset;
                foreach (AmbianceAssetTile t in _soundTiles)
                    if (t != null) t.SetSelected(t == tile);
            }
            RefreshSaveEnabled();
        }

        void OnTitleChanged(string _) => RefreshSaveEnabled();

        void RefreshSaveEnabled()
        {
            // A title of only whitespace counts as empty.
            bool title = _titleInput != null && !string.IsNullOrWhiteSpace(_titleInput.text);
            bool ready = !_submitting && title && _selectedImage != null && _selectedSound != null;
            if (_saveButton != null) _saveButton.interactable = ready;
        }

        void OnSaveClicked()
        {
            Debug.Log($"[PopupComposeAmbiance] OnSaveClicked submitting={_submitting} title='{(_titleInput != null ? _titleInput.text : null)}' img={(_selectedImage != null ? _selectedImage.id : "null")} snd={(_selectedSound != null ? _selectedSound.id : "null")}");
            if (_submitting) return;
            StartCoroutine(SubmitEnum());
        }

        void OnCancelClicked() => ClosePopup();

        IEnumerator SubmitEnum()
        {
            // Save is disabled for the whole submission. The two ids are resolved one after the
            // other; -1 is the starting value, so any id that is not positive counts as failure.
            _submitting = true;
            RefreshSaveEnabled();
            if (_errorLabel != null) _errorLabel.SetActive(false);

            long imgId = -1;
            long sndId = -1;
            yield return ResolveServerIdEnum(_selectedImage, id => imgId = id);
            yield return ResolveServerIdEnum(_selectedSound, id => sndId = id);
            if (imgId <= 0 || sndId <= 0)
            {
                ShowError();
                yield break;
            }

            string token = AppManager.instance.userManager.token;
            WebServiceApiAmbianceCreate ws = new WebServiceApiAmbianceCreate(
                token, _titleInput.text, imgId, sndId);
            yield return ws.Run(0);

            if (ws.hasFailed)
            {
                Debug.LogError($"[PopupComposeAmbiance] Create failed: {ws.errorCode} {ws.error}");
                ShowError();
                yield break;
            }

            // Waits for the asset refresh to finish before notifying listeners and closing.
            yield return AppManager.instance.userManager.FetchAmbianceAssetsEnum();
            onAmbianceComposed?.Invoke();

            ClosePopup();
        }

        /// <summary>
        /// Resolves the numeric server id for an asset, re-materializing builtins on demand.
        /// Numeric ids return directly. Builtin ids return their cached upload id when
        /// already materialized, or upload asset.localPath through AmbianceAssetCreate first.
        /// </summary>
        IEnumerator ResolveServerIdEnum(AmbianceAsset asset, System.Action<long> onResult)
        {
            // Each exit path calls onResult once, and -1 means failure. A numeric id is already a
            // server id; for example, "42" gives 42.
            if (asset == null) { onResult?.Invoke(-1); yield break; }
            if (long.TryParse(asset.id, out long direct)) { onResult?.Invoke(direct); yield break; }

            if (!BuiltinAmbiances.IsBuiltinAssetId(asset.id))
            {
                Debug.LogError($"[PopupComposeAmbiance] Asset id not numeric and not a known builtin: {asset.id}");
                onResult?.Invoke(-1); yield break;
            }

            // A cached upload id is reused, so a builtin that was already uploaded is not sent
            // again.
            string cached = BuiltinAmbiances.GetUploadedServerId(asset.id);
            if (!string.IsNullOrEmpty(cached) && long.TryParse(cached, out long cachedId))
            { onResult?.Invoke(cachedId); yield break; }

            if (string.IsNullOrEmpty(asset.localPath) || !System.IO.File.Exists(asset.localPath))
            {
                Debug.LogError($"[PopupComposeAmbiance] Builtin asset has no localPath: {asset.id} path='{asset.localPath}'");
                onResult?.Invoke(-1); yield break;
            }
            byte[] bytes;
            try { bytes = System.IO.File.ReadAllBytes(asset.localPath); }
            catch (System.Exception e)
            { Debug.LogError($"[PopupComposeAmbiance] Builtin bytes read failed: {e.Message}"); onResult?.Invoke(-1); yield break; }

            string filename = System.IO.Path.GetFileName(asset.localPath);
            string token = AppManager.instance.userManager.token;
            WebServiceApiAmbianceAssetCreate up = new WebServiceApiAmbianceAssetCreate(
                token, bytes, filename, asset.mime, AmbianceAsset.KindToString(asset.kind), asset.title);
            yield return up.Run(0);

            if (up.hasFailed)
            {
                Debug.LogError($"[PopupComposeAmbiance] Builtin upload failed: {up.errorCode} {up.error}");
                onResult?.Invoke(-1); yield break;
            }

            string createdId = up.GetCreatedAssetId();
            if (string.IsNullOrEmpty(createdId) || !long.TryParse(createdId, out long serverId))
            {
                Debug.LogError($"[PopupComposeAmbiance] Builtin upload returned no usable id (raw='{createdId}')");
                onResult?.Invoke(-1); yield break;
            }

            // Caches the new id and adds the created asset to the pool, so later saves skip the
            // upload.
            BuiltinAmbiances.SetUploadedServerId(asset.id, createdId);
            AmbianceAssets pool = AppManager.instance.userManager.ambianceAssets;
            pool?.UpdateOrAddAsset(up.GetCreatedAssetDic());
            onResult?.Invoke(serverId);
        }

        void ShowError()
        {
            // Clearing the flag lets the user retry. Save comes back only if the title and both
            // selections are still valid.
            _submitting = false;
            if (_errorLabel != null)
            {
                _errorLabel.SetActive(true);
                TextMeshProUGUI label = _errorLabel.GetComponentInChildren<TextMeshProUGUI>();
                if (label != null)
                    label.text = ExternalTools.LangManager.L.Get("PopupComposeAmbiance_Error");
            }
            RefreshSaveEnabled();
        }
    }
}
