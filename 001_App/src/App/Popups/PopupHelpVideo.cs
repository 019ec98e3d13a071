/*
 * Plays one help topic's video in a popup, with its steps and tip as rich text underneath, and
 * falls back to an error panel with a browser link. Init fills the texts and pauses looping audio
 * elsewhere in the scene. It then adds a VideoPlayer and an AudioSource to this object.
 * PrepareEnum waits up to a timeout, while OnPrepared sizes a RenderTexture and the frame to the
 * clip's real aspect, takes the noise detector's playback hold and starts playing. ShowError and
 * Release share one teardown: destroy the player, resume the paused ambiances and return the hold.
 * Release runs it at most once, from close, background click or destruction.
 */
using System.Collections;
using System.Collections.Generic;
using App.Help;
using App.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace App.Popups
{
    /// <summary>
    ///     Step-by-step explainer: a video with the short written steps and the tip
    ///     underneath.
    /// </summary>
    public class PopupHelpVideo : Popup
    {
        [Header("PopupHelpVideo")]
        [SerializeField] private TextMeshProUGUI _title;
        /// <summary>
        /// Its viewport height caps the video frame in FitVideoFrame.
        /// </summary>
        [SerializeField] private ScrollRect _scroll;
        /// <summary>
        /// FitVideoFrame writes both the preferred and the minimum height of this element.
        /// </summary>
        [SerializeField] private LayoutElement _videoFrame;
        [SerializeField] private RawImage _videoImage;
        [SerializeField] private AspectRatioFitter _videoAspect;
        /// <summary>
        /// ShowState toggles these roots: loading, error, and the controls shown only when neither
        /// is active.
        /// </summary>
        [SerializeField] private GameObject _loading;
        [SerializeField] private TextMeshProUGUI _loadingLabel;
        [SerializeField] private GameObject _errorRoot;
        [SerializeField] private TextMeshProUGUI _errorLabel;
        [SerializeField] private Button _openBrowserButton;
        [SerializeField] private TextMeshProUGUI _openBrowserLabel;
        [SerializeField] private GameObject _controls;
        [SerializeField] private Button _playPauseButton;
        [SerializeField] private Image _playPauseIcon;
        [SerializeField] private Sprite _playSprite;
        [SerializeField] private Sprite _pauseSprite;
        [SerializeField] private Button _restartButton;
        [SerializeField] private TextMeshProUGUI _steps;
        [SerializeField] private TextMeshProUGUI _tip;

        // Tall portrait fallback until the real size is known (1080x2336).
        private const float DEFAULT_ASPECT = 1080f / 2336f;
        // The frame never exceeds this share of the viewport: a tall clip shrinks to
        // fit and the steps below stay visible instead of being pushed off-screen.
        private const float MAX_VIEWPORT_SHARE = 0.68f;
        // Texture downscale for very large clips; 1080x2336 clips stay 1:1.
        private const int MAX_TEXTURE_SIDE = 1600;
        /// <summary>
        /// Measured with Time.realtimeSinceStartup, so a changed time scale does not stretch the
        /// wait.
        /// </summary>
        private const float PREPARE_TIMEOUT_SECONDS = 25f;

        /// <summary>
        /// Kept so the error panel's browser button can fall back to the page or video url.
        /// </summary>
        private HelpTopic _topic;
        private VideoPlayer _player;
        private AudioSource _audio;
        private RenderTexture _texture;
        /// <summary>
        /// Set by StartPlayer. Cleared by OnPrepared, by a normal end of PrepareEnum, or by
        /// ReleasePlayer.
        /// </summary>
        private Coroutine _prepareRoutine;
        /// <summary>
        /// True from HoldPlayback until ReleasePlaybackHold, so the detector's hold is taken and
        /// returned at most once.
        /// </summary>
        private bool _holdsPlayback;
        /// <summary>
        /// Set once by Release. OnPrepared and OnVideoError check it and drop callbacks that arrive
        /// after teardown.
        /// </summary>
        private bool _released;
        /// <summary>
        /// Set only when going to the background paused a playing clip, so coming back does not
        /// start a clip the user had paused.
        /// </summary>
        private bool _pausedByApp;
        /// <summary>
        /// Exactly the sources PauseAmbiances paused; RestoreAmbiances unpauses and forgets them.
        /// </summary>
        private readonly List<AudioSource> _pausedAmbiances = new List<AudioSource>();

        public void Init(HelpTopic topic)
        {
            _topic = topic;

            if (_title != null)
                _title.text = topic != null ? topic.title : string.Empty;

            // A null topic gives an empty string, which SetText hides.
            SetText(_steps, topic != null ? HelpMarkdown.ToRichText(topic.stepsMd) : string.Empty);
            string tip = topic != null ? HelpMarkdown.ToRichText(topic.tipMd) : string.Empty;
            // The prefix is added only when the tip has content, so an empty tip stays hidden.
            if (!string.IsNullOrEmpty(tip))
                tip = "<b>" + LocText.GetOr("PopupHelpVideo_TipPrefix", "Astuce") + " :</b> " + tip;
            SetText(_tip, tip);

            // Loading is shown and the controls stay hidden until OnPrepared switches to the
            // playing state.
            ShowState(true, false);

            // Without a video the error panel appears directly; no player is built and no ambiance
            // is paused.
            if (topic == null || !topic.hasVideo)
            {
                ShowError();
                return;
            }

            // Ambiances are paused before the player exists; ShowError or Release resume them.
            PauseAmbiances();
            StartPlayer(HelpTopicService.AbsoluteUrl(topic.videoUrl));
        }

        protected override void Awake()
        {
            base.Awake();
            if (_playPauseButton != null)
                _playPauseButton.onClick.AddListener(OnPlayPauseClicked);
            if (_restartButton != null)
                _restartButton.onClick.AddListener(OnRestartClicked);
            if (_openBrowserButton != null)
                _openBrowserButton.onClick.AddListener(OnOpenBrowserClicked);
            if (_loadingLabel != null)
                _loadingLabel.text = LocText.GetOr("PopupHelpVideo_Loading", "Chargement de la vidéo…");
            if (_errorLabel != null)
                _errorLabel.text = LocText.GetOr("PopupHelpVideo_Error", "La vidéo ne peut pas être lue pour le moment.");
            if (_openBrowserLabel != null)
                _openBrowserLabel.text = LocText.GetOr("PopupHelpVideo_OpenInBrowser", "Ouvrir dans le navigateur");

            // The default aspect applies until OnPrepared knows the clip size. The image stays
            // disabled until it has a texture.
            if (_videoAspect != null)
                _videoAspect.aspectRatio = DEFAULT_ASPECT;
            if (_videoImage != null)
                _videoImage.enabled = false;
        }

        protected override void OnDestroy()
        {
            if (_playPauseButton != null)
                _playPauseButton.onClick.RemoveListener(OnPlayPauseClicked);
            if (_restartButton != null)
                _restartButton.onClick.RemoveListener(OnRestartClicked);
            if (_openBrowserButton != null)
                _openBrowserButton.onClick.RemoveListener(OnOpenBrowserClicked);
            // Covers a popup destroyed without going through close; Release's flag makes a second
            // call a no-op.
            Release();
            base.OnDestroy();
        }

        protected override void OnCloseClicked()
        {
            // Teardown runs before the base close handling.
            Release();
            base.OnCloseClicked();
        }

        protected override void OnBackgroundClicked()
        {
            Release();
            base.OnBackgroundClicked();
        }

        // ---------------------------------------------------------------- text

        /// <summary>Rich text with the site's markdown already converted; empty collapses the line.</summary>
        private static void SetText(TextMeshProUGUI label, string text)
        {
            if (label == null)
                return;
            label.text = text;
            label.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        // --------------------------------------------------------------- layout

        private IEnumerator Start()
        {
            // Layout is only valid after the first frame: rect sizes read during Awake are wrong.
            yield return null;
            // If OnPrepared already ran, the fitter holds the real aspect and the frame is sized
            // to the clip rather than to the default.
            FitVideoFrame(_videoAspect != null ? _videoAspect.aspectRatio : DEFAULT_ASPECT);
        }

        // ---------------------------------------------------------- app focus

        /// <summary>
        ///     Pauses the clip while the app is in the background and resumes it on
        ///     return if it was playing.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            // Nothing to pause before preparation, and _player is null after teardown.
            if (_player == null || !_player.isPrepared)
                return;
            if (paused && _player.isPlaying)
            {
                _player.Pause();
                _pausedByApp = true;
            }
            else if (!paused && _pausedByApp)
            {
                _pausedByApp = false;
                _player.Play();
            }
            RefreshPlayPauseIcon();
        }

        // -------------------------------------------------------------- player

        private void StartPlayer(string url)
        {
            // Added to the popup object, so it is removed with it. It is routed to the master
            // mixer group when one exists and its volume follows the Voice channel.
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.loop = false;
            if (AppManager.instance != null && AppManager.instance.masterMixerGroup != null)
                _audio.outputAudioMixerGroup = AppManager.instance.masterMixerGroup;
            AudioVolumes.Bind(_audio, AudioVolumes.Channel.Voice);

            _player = gameObject.AddComponent<VideoPlayer>();
            _player.playOnAwake = false;
            _player.isLooping = false;
            // Playback waits for the first decoded frame, and frames are skipped to keep up with
            // time rather than slowing the clip.
            _player.waitForFirstFrame = true;
            _player.skipOnDrop = true;
            _player.source = VideoSource.Url;
            _player.url = url;
            _player.renderMode = VideoRenderMode.RenderTexture;
            // Only audio track 0 is enabled and played through _audio.
            _player.audioOutputMode = VideoAudioOutputMode.AudioSource;
            _player.controlledAudioTrackCount = 1;
            _player.EnableAudioTrack(0, true);
            _player.SetTargetAudioSource(0, _audio);
            // All three handlers are unsubscribed in ReleasePlayer before the player is destroyed.
            _player.prepareCompleted += OnPrepared;
            _player.errorReceived += OnVideoError;
            _player.loopPointReached += OnVideoEnded;

            _prepareRoutine = StartCoroutine(PrepareEnum());
        }

        private IEnumerator PrepareEnum()
        {
            // Prepare returns at once; the loop polls isPrepared each frame until OnPrepared fires
            // or the timeout passes.
            _player.Prepare();
            float start = Time.realtimeSinceStartup;
            while (_player != null && !_player.isPrepared)
            {
                // Past the timeout the error panel replaces loading, and ShowError's teardown
                // destroys the player.
                if (Time.realtimeSinceStartup - start > PREPARE_TIMEOUT_SECONDS)
                {
                    Debug.LogWarning("[PopupHelpVideo] Prepare timed out: " + _player.url);
                    ShowError();
                    yield break;
                }
                yield return null;
            }
            _prepareRoutine = null;
        }

        private void OnPrepared(VideoPlayer source)
        {
            // The source check ignores any player other than the current one.
            if (_released || source != _player)
                return;
            if (_prepareRoutine != null)
            {
                StopCoroutine(_prepareRoutine);
                _prepareRoutine = null;
            }

            // The size can read 0 when the clip does not report it; then the default portrait size
            // is used, giving the same ratio as DEFAULT_ASPECT.
            int w = (int)source.width;
            int h = (int)source.height;
            if (w <= 0 || h <= 0)
            {
                w = 1080;
                h = 2336;
            }
            float aspect = (float)w / h;

            // Only the longer side is limited to MAX_TEXTURE_SIDE. For example, 1920x1080 gives
            // scale 1600/1920 ≈ 0.833 and a 1600x900 texture, while 720x1280 keeps scale 1 and
            // stays 720x1280.
            float scale = Mathf.Min(1f, (float)MAX_TEXTURE_SIDE / Mathf.Max(w, h));
            // Depth 0 means no depth buffer; the texture only receives video frames.
            _texture = new RenderTexture(Mathf.RoundToInt(w * scale), Mathf.RoundToInt(h * scale), 0);
            _texture.name = "HelpVideoRT";
            _texture.Create();
            source.targetTexture = _texture;
            if (_videoImage != null)
            {
                _videoImage.texture = _texture;
                _videoImage.enabled = true;
            }

            // The real aspect sizes the frame.
            if (_videoAspect != null)
                _videoAspect.aspectRatio = aspect;
            // Sizes the frame now, since Start's fit may have used the default aspect.
            FitVideoFrame(aspect);

            // The hold is taken before Play, so the noise detector knows about the clip's audio
            // from its first frame.
            HoldPlayback();
            ShowState(false, false);
            source.Play();
            RefreshPlayPauseIcon();
        }

        private void OnVideoError(VideoPlayer source, string message)
        {
            if (_released)
                return;
            Debug.LogWarning("[PopupHelpVideo] Video error: " + message + " url=" + source.url);
            ShowError();
        }

        private void OnVideoEnded(VideoPlayer source)
        {
            // Loop is off: show the play icon; pressing it restarts from the beginning.
            RefreshPlayPauseIcon(true);
        }

        // ------------------------------------------------------------ controls

        private void OnPlayPauseClicked()
        {
            if (_player == null || !_player.isPrepared)
                return;
            if (_player.isPlaying)
            {
                _player.Pause();
            }
            else
            {
                // Pressing play within 0.1 s of the end, or past it, rewinds to 0; a length of 0
                // skips the rewind.
                if (_player.length > 0d && _player.time >= _player.length - 0.1)
                    _player.time = 0d;
                _player.Play();
            }
            RefreshPlayPauseIcon();
        }

        private void OnRestartClicked()
        {
            if (_player == null || !_player.isPrepared)
                return;
            _player.time = 0d;
            _player.Play();
            RefreshPlayPauseIcon();
        }

        private void OnOpenBrowserClicked()
        {
            if (_topic == null)
                return;
            // The page url wins when present; otherwise the raw video url is opened.
            string url = HelpTopicService.AbsoluteUrl(!string.IsNullOrEmpty(_topic.pageUrl) ? _topic.pageUrl : _topic.videoUrl);
            if (!string.IsNullOrEmpty(url))
                Application.OpenURL(url);
        }

        /// <summary>Shows the pause icon while playing, the play icon otherwise.</summary>
        private void RefreshPlayPauseIcon(bool forcePlayIcon = false)
        {
            if (_playPauseIcon == null)
                return;
            // forcePlayIcon overrides isPlaying, which OnVideoEnded needs at the loop point.
            Sprite target = !forcePlayIcon && _player != null && _player.isPlaying ? _pauseSprite : _playSprite;
            if (target != null)
                _playPauseIcon.sprite = target;
        }

        // ------------------------------------------------------------- states

        private void ShowState(bool loading, bool error)
        {
            if (_loading != null)
                _loading.SetActive(loading);
            if (_errorRoot != null)
                _errorRoot.SetActive(error);
            if (_controls != null)
                _controls.SetActive(!loading && !error);
        }

        private void ShowError()
        {
            // Nothing plays behind the fallback, and the ambiances go back up with it.
            ReleasePlayer();
            // Ambiances and the playback hold come back at once, so the app's sound returns while
            // the error panel is shown.
            RestoreAmbiances();
            ReleasePlaybackHold();
            if (_videoImage != null)
                _videoImage.enabled = false;
            // The browser button is shown only when the topic has a page or video url to open.
            bool anyUrl = _topic != null && (!string.IsNullOrEmpty(_topic.pageUrl) || !string.IsNullOrEmpty(_topic.videoUrl));
            if (_openBrowserButton != null)
                _openBrowserButton.gameObject.SetActive(anyUrl);
            ShowState(false, true);
        }

        // ------------------------------------------------------- frame sizing

        /// <summary>Honours the real aspect but never lets the clip exceed the share of the viewport the explainer steps need.</summary>
        private void FitVideoFrame(float aspect)
        {
            // A zero or negative aspect would give an infinite or negative height, so it is
            // ignored.
            if (_videoFrame == null || aspect <= 0f)
                return;

            float width = ((RectTransform)_videoFrame.transform).rect.width;
            // Without a scroll viewport the height falls back to 0, which later means "no cap".
            float viewport = _scroll != null && _scroll.viewport != null
                ? _scroll.viewport.rect.height
                : 0f;
            // The width is 0 before the first layout pass; Start calls this again after one frame.
            if (width <= 0f)
                return;

            // Example: width 900 and aspect 1080/2336 ≈ 0.462 give height ≈ 1948; with a 1600
            // viewport the cap is 1600 × 0.68 = 1088, so the frame is 1088 high.
            float height = width / aspect;
            if (viewport > 0f)
                height = Mathf.Min(height, viewport * MAX_VIEWPORT_SHARE);

            // Setting the minimum too keeps the parent layout from squeezing the frame below this
            // height.
            _videoFrame.preferredHeight = height;
            _videoFrame.minHeight = height;
        }

        // ------------------------------------------------------ ambiance/mic

        /// <summary>
        ///     Pauses every other looping audio source that is playing (the ambiances)
        ///     for the popup's duration; RestoreAmbiances resumes them.
        /// </summary>
        private void PauseAmbiances()
        {
            // Scans every AudioSource in the scene and skips this popup's own source.
            foreach (AudioSource source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (source == null || source == _audio)
                    continue;
                // Only sources that are both playing and looping are paused; one-shot sounds
                // finish normally.
                if (!source.isPlaying || !source.loop)
                    continue;
                source.Pause();
                _pausedAmbiances.Add(source);
            }
        }

        private void RestoreAmbiances()
        {
            foreach (AudioSource source in _pausedAmbiances)
            {
                if (source != null)
                    source.UnPause();
            }
            _pausedAmbiances.Clear();
        }

        /// <summary>Tells the noise detector that playback is in progress while the video plays.</summary>
        private void HoldPlayback()
        {
            // Skips when the hold is already taken or there is no noise detector, leaving
            // _holdsPlayback false.
            if (_holdsPlayback || AppManager.instance == null || AppManager.instance.noiseDetector == null)
                return;
            AppManager.instance.noiseDetector.HoldForPlayback();
            _holdsPlayback = true;
        }

        // ------------------------------------------------------------ teardown

        private void ReleasePlayer()
        {
            // Stops the prepare loop first so it cannot call ShowError after the teardown.
            if (_prepareRoutine != null)
            {
                StopCoroutine(_prepareRoutine);
                _prepareRoutine = null;
            }
            if (_player != null)
            {
                // Handlers are detached before Stop, so stopping raises no callback into this
                // popup.
                _player.prepareCompleted -= OnPrepared;
                _player.errorReceived -= OnVideoError;
                _player.loopPointReached -= OnVideoEnded;
                _player.Stop();
                // Detaches the target before the texture below is released.
                _player.targetTexture = null;
                Destroy(_player);
                _player = null;
            }
            if (_audio != null)
            {
                _audio.Stop();
                Destroy(_audio);
                _audio = null;
            }
            if (_videoImage != null)
                _videoImage.texture = null;
            if (_texture != null)
            {
                // Release frees the texture's GPU memory; Destroy removes the object itself.
                _texture.Release();
                Destroy(_texture);
                _texture = null;
            }
        }

        private void Release()
        {
            // Idempotent: close, background click and OnDestroy can all reach this.
            if (_released)
                return;
            _released = true;
            ReleasePlayer();
            RestoreAmbiances();
            ReleasePlaybackHold();
        }

        private void ReleasePlaybackHold()
        {
            // The flag is cleared even without a detector, so the state always ends up as not
            // held.
            if (_holdsPlayback && AppManager.instance != null && AppManager.instance.noiseDetector != null)
                AppManager.instance.noiseDetector.ReleasePlaybackHold();
            _holdsPlayback = false;
        }
    }
}
