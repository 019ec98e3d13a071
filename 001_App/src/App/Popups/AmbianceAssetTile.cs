using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// One selectable cell in the ambiance asset popup. Renders either a static thumbnail
    /// (read from the locally cached file and decoded with <c>Texture2D.LoadImage</c>)
    /// or an <b>animated</b> thumbnail (currently GIF only — first frame shown as the
    /// static probe). A music-note badge is shown for audio assets so the user
    /// can identify them in the grid.
    ///
    /// The tile emits a <see cref="onClicked"/> event and otherwise knows nothing
    /// about the popup that hosts it.
    /// </summary>
    public class AmbianceAssetTile : MonoBehaviour
    {
        /// <summary>Static-image display surface. Hidden when the asset is animated or audio.</summary>
        [SerializeField] private Image _thumbnail;
        /// <summary>Animated-thumbnail display surface.</summary>
        [SerializeField] private RawImage _animatedThumbnail;
        /// <summary>Sizes the animated thumbnail from the GIF's decoded first-frame aspect.</summary>
        [SerializeField] private AspectRatioFitter _animatedThumbnailAspect;
        [SerializeField] private GifPlayer _gifPlayer;
        /// <summary>Music-note icon shown only when the asset is an audio (<c>Kind.Sound</c>) asset.</summary>
        [SerializeField] private GameObject _soundIcon;
        /// <summary>Caption rendered under the tile thumbnail.</summary>
        [SerializeField] private TMPro.TextMeshProUGUI _titleLabel;
        /// <summary>Highlight overlay toggled by <see cref="SetSelected"/> to mark the user's current pick.</summary>
        [SerializeField] private GameObject _selectedOverlay;
        /// <summary>Spinner shown while async image / gif content is loading; hidden once the art is ready (or on failure).</summary>
        [SerializeField] private GameObject _loadingSpinner;
        /// <summary>Whole-tile click target. Fires <see cref="onClicked"/> to the host popup.</summary>
        [SerializeField] private Button _button;

        private AmbianceAsset _asset;
        private Coroutine _loadRoutine;
        /// <summary>Decoded first-frame texture for an animated tile. Owned here, destroyed in <see cref="OnDestroy"/>.</summary>
        private Texture2D _animatedFirstFrame;
        /// <summary>Decoded texture for a static-image tile. Owned here, destroyed in <see cref="OnDestroy"/>.</summary>
        private Texture2D _staticTexture;
        /// <summary>Sprite wrapper around <c>_staticTexture</c>. Owned here, destroyed in <see cref="OnDestroy"/>.</summary>
        private Sprite _staticSprite;

        /// <summary>The asset this tile was initialised with (or <c>null</c> if never initialised).</summary>
        public AmbianceAsset asset { get { return _asset; } }

        /// <summary>Fires when the user taps the tile. The host decides what to do (preview, select, …).</summary>
        public event Action<AmbianceAssetTile> onClicked;

        /// <summary>
        /// Bind an asset and populate the tile: title, static or animated thumbnail, and a
        /// sound-icon badge for audio assets.
        /// </summary>
        public void Init(AmbianceAsset asset)
        {
            // Null is accepted: the tile then shows an empty title, no art and no spinner.
            _asset = asset;

            if (_titleLabel != null)
            {
                _titleLabel.text = asset != null ? asset.title : string.Empty;
            }

            bool isImage = asset != null && asset.kind == AmbianceAsset.Kind.ImageStatic;
            bool isAnimated = asset != null && asset.kind == AmbianceAsset.Kind.ImageAnimated;
            bool isSound = asset != null && asset.kind == AmbianceAsset.Kind.Sound;

            if (_thumbnail != null)
            {
                _thumbnail.gameObject.SetActive(isImage);
            }
            if (_animatedThumbnail != null)
            {
                _animatedThumbnail.gameObject.SetActive(isAnimated);
            }
            if (_soundIcon != null)
            {
                _soundIcon.SetActive(isSound);
            }

            // Every Init starts unselected; the host re-applies selection afterwards.
            SetSelected(false);

            if (_loadRoutine != null)
            {
                StopCoroutine(_loadRoutine);
                _loadRoutine = null;
            }

            if (isImage)
            {
                // The handle is kept so OnDestroy can stop a load that is still running.
                _loadRoutine = StartCoroutine(LoadThumbnailEnum(asset));
            }
            else if (isAnimated)
            {
                _loadRoutine = StartCoroutine(LoadAnimatedEnum(asset));
            }
            else
            {
                // Sound and unknown kinds have nothing to load, so the spinner goes at once.
                HideSpinner();
            }
        }

        /// <summary>Hide the load spinner (terminal state for static / GIF thumbnail loads).</summary>
        private void HideSpinner()
        {
            if (_loadingSpinner != null)
            {
                _loadingSpinner.SetActive(false);
            }
        }

        /// <summary>Turn the selected-overlay on / off. Driven by the host popup as the user moves selection.</summary>
        public void SetSelected(bool selected)
        {
            if (_selectedOverlay != null)
            {
                _selectedOverlay.SetActive(selected);
            }
        }

        private void Awake()
        {
            if (_button != null)
            {
                _button.onClick.AddListener(OnClicked);
            }
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(OnClicked);
            }
            // Stops the load first so it cannot store a new texture after the ones below are
            // freed.
            if (_loadRoutine != null)
            {
                StopCoroutine(_loadRoutine);
            }
            if (_animatedFirstFrame != null)
            {
                Destroy(_animatedFirstFrame);
                _animatedFirstFrame = null;
            }
            if (_staticSprite != null)
            {
                // The sprite goes before the texture it wraps.
                Destroy(_staticSprite);
            }
            if (_staticTexture != null)
            {
                Destroy(_staticTexture);
            }
        }

        private void OnClicked()
        {
            // A local copy keeps the check and the call on the same delegate.
            var handler = onClicked;
            if (handler != null)
            {
                handler(this);
            }
        }

        /// <summary>
        /// Resolve the asset to a local file, decode the bytes into a Texture2D and apply it
        /// to the thumbnail Image. Any failure — missing source, read error, decode error —
        /// simply hides the spinner; the title is still shown.
        /// </summary>
        private IEnumerator LoadThumbnailEnum(AmbianceAsset asset)
        {
            string localPath = null;
            // The callback may leave localPath null when the asset cannot be made local.
            yield return AmbianceAssetCache.EnsureLocal(asset, p => localPath = p);

            // The thumbnail is checked again after the wait because the tile may have changed
            // meanwhile.
            if (string.IsNullOrEmpty(localPath) || _thumbnail == null)
            {
                HideSpinner();
                yield break;
            }

            byte[] bytes = null;
            try
            {
                bytes = File.ReadAllBytes(localPath);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(string.Format("[AmbianceAssetTile] Thumbnail read failed: {0} path={1}", ex.Message, localPath));
                HideSpinner();
                yield break;
            }

            // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(bytes) || _thumbnail == null)
            {
                Debug.LogWarning(string.Format("[AmbianceAssetTile] Thumbnail decode failed (unsupported format?) path={0}", localPath));
                // A texture that failed to decode is freed here since no field owns it.
                Destroy(tex);
                HideSpinner();
                yield break;
            }

            // The pivot is centred and the rect covers the whole decoded image.
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            // An earlier load's sprite and texture are freed before replacing them, so repeated
            // Init calls do not leak.
            if (_staticSprite != null) { Destroy(_staticSprite); }
            if (_staticTexture != null) { Destroy(_staticTexture); }
            _staticTexture = tex;
            _staticSprite = sprite;
            _thumbnail.sprite = sprite;
            _thumbnail.preserveAspect = true;
            HideSpinner();
        }

        /// <summary>
        /// Resolve an <see cref="AmbianceAsset.Kind.ImageAnimated"/> asset to a local GIF file, decode its
        /// FIRST FRAME with <see cref="GifDecoder.DecodeFirstFrame"/>, and apply that
        /// frame to the thumbnail's RawImage slot.
        /// </summary>
        private IEnumerator LoadAnimatedEnum(AmbianceAsset asset)
        {
            if (_animatedThumbnail == null)
            {
                HideSpinner();
                yield break;
            }

            string localPath = null;
            yield return AmbianceAssetCache.EnsureLocal(asset, p => localPath = p);

            if (string.IsNullOrEmpty(localPath))
            {
                HideSpinner();
                yield break;
            }

            byte[] bytes = null;
            try
            {
                bytes = File.ReadAllBytes(localPath);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(string.Format("[AmbianceAssetTile] Animated thumbnail read failed: {0} path={1}", ex.Message, localPath));
                HideSpinner();
                yield break;
            }

            Texture2D firstFrame = null;
            try
            {
                firstFrame = GifDecoder.DecodeFirstFrame(bytes);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(string.Format("[AmbianceAssetTile] Gif first-frame decode failed: {0} path={1}", ex.Message, localPath));
                HideSpinner();
                yield break;
            }
            if (firstFrame == null)
            {
                HideSpinner();
                yield break;
            }

            // Frees the frame from any earlier load before taking ownership of the new one.
            if (_animatedFirstFrame != null) { Destroy(_animatedFirstFrame); }
            _animatedFirstFrame = firstFrame;
            _animatedThumbnail.texture = firstFrame;
            if (_animatedThumbnailAspect != null)
            {
                // Width over height: a 320×240 frame gives 1.333.
                _animatedThumbnailAspect.aspectRatio = (float)firstFrame.width / firstFrame.height;
            }
            HideSpinner();
        }
    }
}
