/*
 * Previews one ambiance in a popup: it sets the title, shows a static or animated image and plays
 * a sound, each loaded by its own coroutine from a locally cached file. Init decides which roots
 * are visible and starts the loaders. InitFromAsset also records a single asset, which shows the
 * delete button for non-builtin ids and stops the sound from looping. Audio play-state changes
 * pause and resume the animated image. Deleting asks for confirmation, calls a web service,
 * reloads the user's assets and closes the popup, while OnDestroy stops the loaders and destroys
 * the clip, sprite and texture the popup holds.
 */
using System.Collections;
using System.IO;
using App.Managers;
using App.WebServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>Plays the image (static or animated) and/or sound of an Ambiance.</summary>
    public class PopupPlayAmbiance : Popup
    {
        [Header("PopupPlayAmbiance")]
        [SerializeField] private TMPro.TextMeshProUGUI _titleLabel;
        [SerializeField] private GameObject _imageRoot;
        [SerializeField] private Image _imageStatic;
        [SerializeField] private RawImage _imageAnimated;
        [SerializeField] private AspectRatioFitter _imageStaticAspect;
        [SerializeField] private AspectRatioFitter _imageAnimatedAspect;
        [SerializeField] private GifPlayer _gifPlayer;
        [SerializeField] private GameObject _soundRoot;
        [SerializeField] private AudioPlayer _audioPlayer;
        [SerializeField] private WaveformPlaybackSlider _waveformSlider;
        [SerializeField] private Button _deleteButton;

        /// <summary>
        /// Handles kept so OnDestroy can stop loaders that are still running.
        /// </summary>
        private Coroutine _loadImageRoutine;
        private Coroutine _loadAudioRoutine;
        /// <summary>
        /// The popup owns these objects: each is destroyed when a new one replaces it, or in
        /// OnDestroy.
        /// </summary>
        private Texture2D _staticTexture;
        private Sprite _staticSprite;
        private AudioClip _audioClip;
        /// <summary>
        /// Set only by InitFromAsset. A non-null value marks a single-asset preview, which enables
        /// delete for non-builtin ids and plays audio once instead of looping.
        /// </summary>
        private AmbianceAsset _singleAsset;

        /// <summary>
        /// Wraps the asset in a temporary Ambiance with id "preview_" plus the asset id. The asset
        /// goes in the image slot, the sound slot, or both, according to IsImage and IsSound. A
        /// null asset clears the single-asset state and empties the view.
        /// </summary>
        public void InitFromAsset(AmbianceAsset asset)
        {
            _singleAsset = asset;
            if (asset == null)
            {
                Init(null);
                return;
            }
            AmbianceAsset img = asset.IsImage ? asset : null;
            AmbianceAsset snd = asset.IsSound ? asset : null;
            Init(new Ambiance("preview_" + asset.id, asset.title, img, snd));
        }

        /// <summary>
        /// Reads _singleAsset but never sets it, so calling Init directly keeps whatever
        /// InitFromAsset recorded last.
        /// </summary>
        public void Init(Ambiance ambiance)
        {
            if (_titleLabel != null) _titleLabel.text = ambiance != null ? ambiance.title : string.Empty;

            bool isBrowsePreview = _singleAsset != null && !BuiltinAmbiances.IsBuiltinAssetId(_singleAsset.id);
            if (_deleteButton != null) _deleteButton.gameObject.SetActive(isBrowsePreview);

            bool hasImage = ambiance != null && ambiance.HasImage;
            bool hasSound = ambiance != null && ambiance.HasSound;
            if (_imageRoot != null) _imageRoot.SetActive(hasImage);
            if (_soundRoot != null) _soundRoot.SetActive(hasSound);
            // Both image views start hidden. The image loader shows only the one that matches the
            // asset kind, and only once its bytes are ready.
            if (_imageStatic != null) _imageStatic.gameObject.SetActive(false);
            if (_imageAnimated != null) _imageAnimated.gameObject.SetActive(false);

            // Image and sound load in parallel as independent coroutines.
            if (hasImage) _loadImageRoutine = StartCoroutine(LoadImageEnum(ambiance.image));
            if (hasSound) _loadAudioRoutine = StartCoroutine(LoadAudioEnum(ambiance.sound));
        }

        protected override void Awake()
        {
            base.Awake();
            if (_deleteButton != null) _deleteButton.onClick.AddListener(OnDeleteClicked);
            // Paired with the unsubscription in OnDestroy.
            if (_audioPlayer != null) _audioPlayer.onPlayStateChanged += OnAudioPlayStateChanged;
        }

        protected override void OnDestroy()
        {
            if (_deleteButton != null) _deleteButton.onClick.RemoveListener(OnDeleteClicked);
            if (_audioPlayer != null) _audioPlayer.onPlayStateChanged -= OnAudioPlayStateChanged;
            if (_loadImageRoutine != null) StopCoroutine(_loadImageRoutine);
            if (_loadAudioRoutine != null) StopCoroutine(_loadAudioRoutine);
            // The player is stopped before the clip it uses is destroyed.
            if (_audioPlayer != null) _audioPlayer.Stop();
            if (_audioClip != null) Destroy(_audioClip);
            if (_staticSprite != null) Destroy(_staticSprite);
            if (_staticTexture != null) Destroy(_staticTexture);
            base.OnDestroy();
        }

        /// <summary>
        /// Keeps the GIF in step with the sound: it runs while audio plays and pauses otherwise.
        /// </summary>
        private void OnAudioPlayStateChanged(bool isPlaying)
        {
            if (_gifPlayer == null) return;
            if (isPlaying) _gifPlayer.Resume(); else _gifPlayer.Pause();
        }

        private IEnumerator LoadImageEnum(AmbianceAsset asset)
        {
            string localPath = null;
            // EnsureLocal reports the cached file path through the callback. A null or empty path
            // leaves the image hidden.
            yield return AmbianceAssetCache.EnsureLocal(asset, p => localPath = p);
            if (string.IsNullOrEmpty(localPath)) yield break;

            byte[] bytes = null;
            try { bytes = File.ReadAllBytes(localPath); }
            catch (System.Exception e) { Debug.LogWarning("[PopupPlayAmbiance] Image read failed: " + e.Message + " path=" + localPath); yield break; }

            if (asset.kind == AmbianceAsset.Kind.ImageAnimated)
            {
                // The aspect ratio is read from _imageAnimated.texture right after LoadAndPlay, so
                // it is set only if a texture is already assigned by then.
                if (_gifPlayer == null || _imageAnimated == null) yield break;
                _imageAnimated.gameObject.SetActive(true);
                _gifPlayer.LoadAndPlay(bytes);
                if (_imageAnimatedAspect != null && _imageAnimated.texture != null && _imageAnimated.texture.width > 0 && _imageAnimated.texture.height > 0)
                    _imageAnimatedAspect.aspectRatio = (float)_imageAnimated.texture.width / _imageAnimated.texture.height;
                yield break;
            }

            // A 2x2 placeholder that LoadImage resizes to the decoded image. For example, a
            // 1920x1080 file gives an aspect ratio of about 1.78.
            Texture2D tex = new Texture2D(2, 2);
            // On a decode failure or a missing Image, the new texture is destroyed so it does not
            // leak.
            if (!tex.LoadImage(bytes) || _imageStatic == null) { Destroy(tex); yield break; }
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            // The previous sprite and texture are released before the new ones take their place.
            if (_staticSprite != null) Destroy(_staticSprite);
            if (_staticTexture != null) Destroy(_staticTexture);
            _staticTexture = tex;
            _staticSprite = sprite;
            _imageStatic.sprite = sprite;
            _imageStatic.preserveAspect = true;
            if (_imageStaticAspect != null && tex.width > 0 && tex.height > 0)
                _imageStaticAspect.aspectRatio = (float)tex.width / tex.height;
            _imageStatic.gameObject.SetActive(true);
        }

        private IEnumerator LoadAudioEnum(AmbianceAsset asset)
        {
            if (_audioPlayer == null) yield break;
            string localPath = null;
            yield return AmbianceAssetCache.EnsureLocal(asset, p => localPath = p);
            if (string.IsNullOrEmpty(localPath)) yield break;

            // The cached file is loaded through a file URL with AudioType.UNKNOWN, so no format is
            // given to the request. The using block disposes the request on every exit path.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(AmbianceAssetCache.FileUrl(localPath), AudioType.UNKNOWN))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Debug.LogWarning("[PopupPlayAmbiance] Audio load failed: " + req.error + " path=" + localPath); yield break; }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip != null)
                {
                    // Only one clip is owned at a time, and the old one is destroyed when a
                    // different clip arrives.
                    if (_audioClip != null && _audioClip != clip) Destroy(_audioClip);
                    _audioClip = clip;
                }
                // _audioPlayer is checked again because the popup may have changed while the
                // request was pending.
                if (clip == null || _audioPlayer == null || _audioPlayer.audioSource == null) yield break;
                if (AppManager.instance != null && AppManager.instance.masterMixerGroup != null)
                    _audioPlayer.audioSource.outputAudioMixerGroup = AppManager.instance.masterMixerGroup;
                // Output goes to the master mixer group when one exists, and volume is bound to
                // the Ambiance channel.
                AudioVolumes.Bind(_audioPlayer.audioSource, AudioVolumes.Channel.Ambiance);
                _audioPlayer.audioSource.clip = clip;
                // A full ambiance loops; a single-asset preview plays once.
                _audioPlayer.audioSource.loop = _singleAsset == null;
                if (_waveformSlider != null) _waveformSlider.Bind(_audioPlayer, 0f);
                _audioPlayer.Play();
            }
        }

        private void OnDeleteClicked()
        {
            // Repeats the rule that decides the button's visibility, so builtin or missing assets
            // are never deleted.
            if (_singleAsset == null || BuiltinAmbiances.IsBuiltinAssetId(_singleAsset.id)) return;
            PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            popup.SetTitle(ExternalTools.LangManager.L.Get("PopupConfirm_DeleteAsset_Title"));
            popup.SetBody(ExternalTools.LangManager.L.Get("PopupConfirm_DeleteAsset_Body"));
            // _singleAsset is read when the user confirms, not when the dialog opens.
            popup.onValidPopup += () => { StartCoroutine(DeleteAssetEnum(_singleAsset)); };
        }

        private IEnumerator DeleteAssetEnum(AmbianceAsset asset)
        {
            string token = AppManager.instance.userManager.token;
            WebServiceApiAmbianceAssetDelete ws = new WebServiceApiAmbianceAssetDelete(token, asset.id);
            yield return ws.Run(0);
            if (ws.hasFailed)
            {
                Debug.LogError("[PopupPlayAmbiance] Delete asset " + asset.id + " failed: " + ws.errorCode + " " + ws.error);
                // A 409 error code shows an in-use message. Any other failure shows a generic
                // error, with a French fallback if the key has no translation.
                string msg = ws.errorCode == 409
                    ? ExternalTools.LangManager.L.Get("MenuWidgetMyAmbiances_DeleteAsset_InUse")
                    : LocText.GetOr("MenuWidgetMyAmbiances_DeleteAsset_Error", "Impossible de supprimer cet élément. Réessaie plus tard.");
                AppManager.instance.popupManager.OpenPopup<PopupShowMessage>(PopupManager.PopupId.ShowMessage, true).Init(msg);
                yield break;
            }
            // The user's ambiance assets are reloaded before the popup closes.
            yield return AppManager.instance.userManager.FetchAmbianceAssetsEnum();
            ClosePopup();
        }
    }
}
