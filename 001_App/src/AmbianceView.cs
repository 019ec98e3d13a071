/*
 * Fills a card from an Ambiance: it stores the id and title, hides the delete button for
 * predefined entries, toggles the image and sound roots, and starts one coroutine for each asset
 * present. Both loaders first wait on AmbianceAssetCache.EnsureLocal for a local path and stop
 * quietly if none arrives. Images are read from disk and decoded either as a Gif's first frame
 * into the RawImage or as a still into a Sprite. Sounds are loaded with UnityWebRequest into a
 * looping AudioSource, and the waveform is built after a delay. Delete clicks and play-state
 * changes go out through onAmbianceViewEvents, wired in Awake and removed in OnDestroy.
 */
using App.Managers;
using App.Views;
using ExternalTools;
using System;
using System.Collections;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Visual card for one Ambiance. Branches its layout based on which kinds the
/// composition has:
///
///   - Image side (a static image asset, or the first frame of a Gif asset).
///   - Sound side (from the composition's Sound asset), looped with a waveform.
///
/// <see cref="AmbianceAssetCache"/> provides the local files; the textures and
/// sprites decoded from them are owned by this view and released on destroy.
/// </summary>
public class AmbianceView : MonoBehaviour
{
    [Header("Common")]
    [SerializeField] TextMeshProUGUI _title;
    [SerializeField] Button _deleteButton;

    [Header("Image side (composition or predefined)")]
    [SerializeField] GameObject _imageRoot;
    [SerializeField] Image _imageStatic;
    [SerializeField] RawImage _imageAnimated;
    [SerializeField] AspectRatioFitter _imageAnimatedAspect;
    [SerializeField] GifPlayer _gifPlayer;

    [Header("Sound side (composition)")]
    [SerializeField] GameObject _soundRoot;
    [SerializeField] AudioPlayer _audioPlayer;
    [SerializeField] WaveformRenderer _waveform;

    /// <summary>
    /// Actions reported through onAmbianceViewEvents; this class raises DELETE from the delete
    /// button and PLAY or STOP from the audio player's play-state callback.
    /// </summary>
    public enum AmbianceViewEvent
    {
        DELETE,
        EDIT,
        PLAY,
        STOP
    }

    public enum BreathingPreset
    {
        CardiacCoherence,
        Box4444
    }

    /// <summary>
    /// The card passes itself as the first argument so a listener holding many cards can tell which
    /// one acted.
    /// </summary>
    public UnityEvent<AmbianceView, AmbianceViewEvent> onAmbianceViewEvents;

    string _id;
    string _titleText;
    bool _isPredefined;
    /// <summary>
    /// Runtime objects created by the loaders; each is destroyed in OnDestroy, and the static
    /// texture, sprite and clip are also destroyed when a later load replaces them.
    /// </summary>
    Texture2D _animatedFirstFrame;
    Texture2D _staticTexture;
    Sprite _staticSprite;
    AudioClip _soundClip;

    public string id => _id;
    public string title => _titleText;
    public bool isPredefined => _isPredefined;

    /// <summary>
    /// The roots are toggled at once, so a missing kind is hidden right away while present kinds
    /// fill in when their coroutines finish; delayToShowWaveform is only passed on to the audio
    /// loader.
    /// </summary>
    public void InitFromAmbiance(Ambiance ambiance, bool isPredefined = false, float delayToShowWaveform = 0.2f)
    {
        _id = ambiance.id;
        _titleText = ambiance.title;

        if (_title != null)
        {
            _title.text = _titleText;
        }

        _isPredefined = isPredefined;
        if (_deleteButton != null)
        {
            // Predefined ambiances hide the delete button, so this card cannot raise DELETE for
            // them.
            _deleteButton.gameObject.SetActive(!isPredefined);
        }

        ShowImage(ambiance.HasImage);
        ShowSound(ambiance.HasSound);

        // The loads run as coroutines on this MonoBehaviour, so Unity stops them if the card's
        // GameObject is destroyed or deactivated before they finish.
        if (ambiance.HasImage)
        {
            StartCoroutine(LoadImageAsset(ambiance.image));
        }
        if (ambiance.HasSound)
        {
            StartCoroutine(LoadAudioAsset(ambiance.sound,  delayToShowWaveform));
        }
    }

    /// <summary>
    /// Stops the audio player on this card, if it has one. No-op for image-only compositions.
    /// </summary>
    public void StopAudio()
    {
        if (_audioPlayer != null)
        {
            _audioPlayer.Stop();
        }
    }

    void ShowImage(bool show)
    {
        if (_imageRoot != null)
        {
            _imageRoot.SetActive(show);
        }
    }

    void ShowSound(bool show)
    {
        if (_soundRoot != null)
        {
            _soundRoot.SetActive(show);
        }
    }

    IEnumerator LoadImageAsset(AmbianceAsset asset)
    {
        string localPath = null;
        // EnsureLocal hands the path back through the callback; a null or empty path means no
        // local file, and the image area stays empty.
        yield return AmbianceAssetCache.EnsureLocal(asset, p => localPath = p);
        if (string.IsNullOrEmpty(localPath)) yield break;

        byte[] data;
        try
        {
            data = File.ReadAllBytes(localPath);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[AmbianceView] Image read failed: {ex.Message} path={localPath}");
            yield break;
        }

        // A Gif is shown as a still of its first frame in the RawImage, and the static Image is
        // hidden so only one of the two is visible.
        if (asset.kind == AmbianceAsset.Kind.ImageAnimated)
        {
            if (_imageAnimated == null) yield break;
            if (_imageStatic != null) _imageStatic.gameObject.SetActive(false);
            _imageAnimated.gameObject.SetActive(true);

            // First frame only.
            Texture2D frame = null;
            try
            {
                frame = GifDecoder.DecodeFirstFrame(data);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[AmbianceView] Gif first-frame decode failed: {ex.Message} path={localPath}");
                yield break;
            }
            if (frame == null) yield break;

            _animatedFirstFrame = frame;
            _imageAnimated.texture = frame;
            // A 640x480 frame gives 640 / 480 = 1.333 for the fitter; a zero width or height is
            // skipped so no division by zero reaches it.
            if (_imageAnimatedAspect != null && frame.width > 0 && frame.height > 0)
            {
                _imageAnimatedAspect.aspectRatio = (float)frame.width / frame.height;
            }
        }
        else
        {
            // ImageStatic (or any future still kind). Bitmap decoder is Unity's built-in JPEG/PNG decoder.
            var tex = new Texture2D(2, 2);
            // LoadImage resizes the 2x2 placeholder to the decoded image; on failure the
            // placeholder is destroyed so it does not linger.
            if (!tex.LoadImage(data))
            {
                Debug.LogWarning($"[AmbianceView] Image decode failed (unsupported format?) path={localPath}");
                Destroy(tex);
                yield break;
            }
            // The sprite spans the whole texture with a centered pivot and depends on that
            // texture, which is why both are stored and freed together.
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));

            // Free any previous bitmap on this card before swapping in the new one.
            if (_staticSprite != null) Destroy(_staticSprite);
            if (_staticTexture != null) Destroy(_staticTexture);

            _staticTexture = tex;
            _staticSprite = sprite;

            if (_imageStatic != null)
            {
                _imageStatic.sprite = sprite;
                _imageStatic.preserveAspect = true;
                _imageStatic.gameObject.SetActive(true);
            }
            if (_imageAnimated != null) _imageAnimated.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The audio player is checked first, so without one the asset is not even fetched to local
    /// storage.
    /// </summary>
    IEnumerator LoadAudioAsset(AmbianceAsset asset, float delayToShowWaveform)
    {
        if (_audioPlayer == null) yield break;

        string localPath = null;
        yield return AmbianceAssetCache.EnsureLocal(asset, p => localPath = p);
        if (string.IsNullOrEmpty(localPath)) yield break;

        // The local path goes through AmbianceAssetCache.FileUrl because the request takes a URL;
        // the using block disposes the request only after the waveform step below.
        using (var req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
            AmbianceAssetCache.FileUrl(localPath), AudioType.UNKNOWN))
        {
            yield return req.SendWebRequest();

            if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[AmbianceView] Audio load failed: {req.error} path={localPath}");
                yield break;
            }

            AudioClip clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(req);

            // Free any previous clip on this card before swapping in the new one.
            if (_soundClip != null) Destroy(_soundClip);
            _soundClip = clip;

            _audioPlayer.audioSource.clip = clip;
            // Looping keeps the ambiance playing until the AudioPlayer stops it, for example
            // through StopAudio.
            _audioPlayer.audioSource.loop = true;

            // The mixer group is set only when AppManager and its group exist, and before the
            // channel binding; otherwise the source keeps its current output.
            if (AppManager.instance != null && AppManager.instance.masterMixerGroup != null)
            {
                _audioPlayer.audioSource.outputAudioMixerGroup = AppManager.instance.masterMixerGroup;
            }
            AudioVolumes.Bind(_audioPlayer.audioSource, AudioVolumes.Channel.Ambiance);

            if (_waveform != null)
            {
                _waveform.audioSource = _audioPlayer.audioSource;
                // The waveform's source is set before the wait, and BuildWaveform runs after
                // delayToShowWaveform seconds of scaled time, 0.2 by default.
                yield return new WaitForSeconds(delayToShowWaveform);
                _waveform.BuildWaveform();
            }
        }
    }
   
    void OnDeleteClicked()
    {
        onAmbianceViewEvents?.Invoke(this, AmbianceViewEvent.DELETE);
    }

    void OnPlayStateChanged(bool isPlaying)
    {
        onAmbianceViewEvents?.Invoke(this, isPlaying ? AmbianceViewEvent.PLAY : AmbianceViewEvent.STOP);
    }

    /// <summary>
    /// Overrides should call the base so the listeners are wired; each one added here is removed in
    /// OnDestroy.
    /// </summary>
    protected virtual void Awake()
    {
        if (_deleteButton != null)
            _deleteButton.onClick.AddListener(OnDeleteClicked);

        if (_audioPlayer != null)
            _audioPlayer.onPlayStateChanged += OnPlayStateChanged;
    }

    protected virtual void OnDestroy()
    {
        if (_deleteButton != null)         _deleteButton.onClick.RemoveListener(OnDeleteClicked);
        if (_audioPlayer != null)           _audioPlayer.onPlayStateChanged -= OnPlayStateChanged;

        // Textures, sprites and clips created at runtime are not freed with the GameObject, so
        // they are destroyed explicitly here.
        if (_staticSprite != null)         Destroy(_staticSprite);
        if (_staticTexture != null)        Destroy(_staticTexture);
        if (_animatedFirstFrame != null)   { Destroy(_animatedFirstFrame); _animatedFirstFrame = null; }
        if (_soundClip != null)            { Destroy(_soundClip); _soundClip = null; }
    }
}
