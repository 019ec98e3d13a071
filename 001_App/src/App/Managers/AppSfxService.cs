using App.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace App.Managers
{
    /// <summary>
    /// Central UI sound dispatcher.
    /// Loads short click / alert clips from Resources once and exposes typed
    /// entry points; every play multiplies the clip amplitude against the current
    /// SFX or alerts channel. A clip whose amplitude is effectively zero is skipped.
    /// Routed through the Master mixer group. Clicks are dispatched centrally from a
    /// pointer-release detector so every Button and Toggle plays the same sound.
    /// </summary>
    public class AppSfxService : MonoBehaviour
    {
        /// <summary>
        /// Default UI click clip.
        /// </summary>
        private const string CLICK_CLIP_PATH = "Sounds/UiClick";

        /// <summary>
        /// The alert clip is loaded once in Awake, like the click clip.
        /// </summary>
        private const string ALERT_CLIP_PATH = "Sounds/Alert";

        /// <summary>
        /// Menu-close cue. Used instead of <see cref="CLICK_CLIP_PATH"/> when the clip is
        /// present; until then closes fall back to the open click.
        /// </summary>
        private const string CLOSE_CLIP_PATH = "Sounds/UiClose";

        /// <summary>
        /// Below this amplitude a channel counts as muted and its one-shots are skipped,
        /// so dragging a Sound Settings slider to the bottom cleanly kills the channel.
        /// </summary>
        private const float SILENCE_EPSILON = 0.01f;

        /// <summary>
        /// Singleton instance, set in Awake.
        /// </summary>
        private static AppSfxService _instance;

        /// <summary>
        /// AudioSource used for UI one-shot playback (clicks).
        /// </summary>
        private AudioSource _sfxSource;

        /// <summary>
        /// AudioSource used for alert one-shot playback.
        /// </summary>
        private AudioSource _alertSource;

        /// <summary>
        /// Loaded once in Awake from Resources. Passed to PlayOneShot
        /// for every click, so per-click Resources.Load cost is avoided.
        /// </summary>
        private AudioClip _clickClip;

        private AudioClip _alertClip;

        /// <summary>
        /// Menu-close cue, loaded once from Resources. Falls back to the click clip while the
        /// dedicated asset is absent.
        /// </summary>
        private AudioClip _closeClip;

        /// <summary>
        /// Selectable held under the pointer since the last press. Cleared on release.
        /// </summary>
        private Selectable _pressed;

        /// <summary>
        /// Set when the current press stopped being a tap: a second finger landed or
        /// the pointer moved past the drag threshold. Cleared on press.
        /// </summary>
        private bool _pressCancelled;

        /// <summary>
        /// Pointer position captured at the matching press, used by the drag check.
        /// </summary>
        private Vector2 _pressPosition;

        /// <summary>
        /// Singleton accessor.
        /// </summary>
        public static AppSfxService instance => _instance;

        /// <summary>
        /// Plays a UI click one-shot at the SFX-channel amplitude; a channel silenced to
        /// zero makes this a no-op.
        /// </summary>
        /// <param name="clip">Optional override; null means the default click clip.</param>
        /// <param name="baseVolume">Local caller multiplier composed on top of the SFX channel.</param>
        public void PlayClick(AudioClip clip = null, float baseVolume = 1f)
        {
            // baseVolume is clamped to 0..1 before the multiply, so a caller cannot push a click
            // past the channel level; for example a channel at 0.5 with base 0.4 plays at 0.2.
            float finalVolume = AudioVolumes.Amplitude(AudioVolumes.Channel.Sfx) * Mathf.Clamp01(baseVolume);
            AudioClip selectedClip = clip != null ? clip : _clickClip;
            // A missing clip or source is a silent no-op, so a build without the sound assets
            // still runs.
            if (finalVolume < SILENCE_EPSILON || selectedClip == null || _sfxSource == null)
            {
                return;
            }

            // Routing is retried on each play because the mixer group may not have existed at
            // bootstrap.
            EnsureRouting();
            _sfxSource.PlayOneShot(selectedClip, finalVolume);
        }

        /// <summary>
        /// Plays the menu-close cue: the dedicated close clip when present, at full amplitude.
        /// </summary>
        public void PlayClose()
        {
            // No baseVolume is passed, so the close cue plays at the full SFX-channel level.
            PlayClick(_closeClip != null ? _closeClip : _clickClip);
        }

        /// <summary>
        /// Plays the alert one-shot at the alerts-channel amplitude. Only silenced by a
        /// channel driven to zero.
        /// </summary>
        public void PlayAlert(AudioVolumes.Channel channel = AudioVolumes.Channel.Alerts)
        {
            // No baseVolume factor here: alerts play at the raw amplitude of the chosen channel.
            float finalVolume = AudioVolumes.Amplitude(channel);
            if (finalVolume < SILENCE_EPSILON || _alertClip == null || _alertSource == null)
            {
                return;
            }

            EnsureRouting();
            // Playback runs as a coroutine so the noise-detector hold covers the whole clip.
            StartCoroutine(PlayAlertEnum(finalVolume));
        }

        /// <summary>
        /// Auto-instantiates a DontDestroyOnLoad root at scene load so any
        /// caller can reach the service without manual scene wiring.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // This skips creation when an instance already exists in the scene; Awake sets
            // _instance only for the first one.
            if (_instance != null) return;

            GameObject host = new GameObject("[AppSfxService]");
            // The host survives scene loads, so clicks keep working across scenes.
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<AppSfxService>();
        }

        /// <summary>
        /// True when two or more touches are held at this frame, so a pinch or pan does
        /// not fire a click sound.
        /// </summary>
        private static bool IsMultiTouch()
        {
            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen == null) return false;

            int pressed = 0;
            foreach (UnityEngine.InputSystem.Controls.TouchControl touch in touchscreen.touches)
            {
                if (!touch.press.isPressed) continue;
                // The loop returns at the second held touch without counting the rest.
                if (++pressed > 1) return true;
            }
            return false;
        }

        private void Awake()
        {
            // A second instance keeps running but does not replace the singleton.
            if (_instance == null) _instance = this;

            _clickClip = Resources.Load<AudioClip>(CLICK_CLIP_PATH);
            _alertClip = Resources.Load<AudioClip>(ALERT_CLIP_PATH);
            _closeClip = Resources.Load<AudioClip>(CLOSE_CLIP_PATH);

            // Alerts get their own source so that a click never shares a source with an alert.
            _sfxSource = CreateSource();
            _alertSource = CreateSource();

        }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Central click dispatcher. A tap is a primary pointer press that is released
        /// without another finger or a meaningful drag in between. Released over a
        /// Selectable hit from a fresh raycast, it plays the default click via PlayClick;
        /// buttons carrying ButtonClickSound play their own clip and are ignored.
        /// </summary>
        private void Update()
        {
            Pointer pointer = Pointer.current;
            if (pointer == null || pointer.press == null) return;

            Vector2 screenPosition = pointer.position.ReadValue();

            if (pointer.press.wasPressedThisFrame)
            {
                // The target is picked at press time; the release position is used only for the
                // drag check, not for a second hit test.
                _pressed = ClickableUnder(screenPosition);
                _pressPosition = screenPosition;
                _pressCancelled = false;
                // Returning here means press and release are never handled in the same frame, so a
                // press and release within one frame plays no click.
                return;
            }

            // A press that did not start on an interactable Button or Toggle never produces a
            // sound.
            if (_pressed == null) return;

            if (pointer.press.isPressed)
            {
                if (IsMultiTouch() || MovedPastDragThreshold(screenPosition))
                {
                    _pressCancelled = true;
                }
                return;
            }

            if (!pointer.press.wasReleasedThisFrame) return;

            Selectable clicked = _pressed;
            _pressed = null;

            // The drag is checked again at release in case the pointer moved only in the final
            // frame.
            if (_pressCancelled || MovedPastDragThreshold(screenPosition)) return;
            // This reads the channel setting, not its amplitude, and skips early; PlayClick
            // applies its own threshold as well.
            if (AudioVolumes.Get(AudioVolumes.Channel.Sfx) < SILENCE_EPSILON) return;
            // Buttons carrying ButtonClickSound play their own sound, so playing here would sound
            // twice.
            if (clicked != null && clicked.GetComponent<ButtonClickSound>() != null) return;

            PlayClick();
        }

        /// <summary>
        /// True when the pointer travelled further from the press point than the event
        /// system's drag threshold, i.e. the gesture is a scroll or drag, not a tap.
        /// </summary>
        private bool MovedPastDragThreshold(Vector2 position)
        {
            EventSystem eventSystem = EventSystem.current;
            // With no event system a 10-pixel threshold is used; the check compares squared
            // lengths, for example moving 8 px right and 6 px down gives 100, which equals 10², so
            // it does not count as a drag.
            float threshold = eventSystem != null ? eventSystem.pixelDragThreshold : 10f;
            return (position - _pressPosition).sqrMagnitude > threshold * threshold;
        }

        /// <summary>
        /// Reused raycast result buffer for <see cref="ClickableUnder"/>.
        /// </summary>
        private readonly List<RaycastResult> _hits = new List<RaycastResult>();

        /// <summary>
        /// Hit-tests UI under a screen position through the current event system's
        /// raycasters. Returns the interactable Button/Toggle leading the hit list, null otherwise.
        /// </summary>
        private Selectable ClickableUnder(Vector2 screenPosition)
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null) return null;

            PointerEventData data = new PointerEventData(eventSystem) { position = screenPosition };
            _hits.Clear();
            eventSystem.RaycastAll(data, _hits);
            if (_hits.Count == 0) return null;

            // Only the topmost hit is used; the search goes up to a parent Selectable so taps on a
            // button's child label still count.
            Selectable selectable = _hits[0].gameObject.GetComponentInParent<Selectable>();
            if (selectable == null || !selectable.IsInteractable()) return null;
            if (!(selectable is Button) && !(selectable is Toggle)) return null;

            return selectable;
        }

        /// <summary>
        /// Makes a standard AudioSource: no auto-play, no loop.
        /// </summary>
        private AudioSource CreateSource()
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;

            return source;
        }

        /// <summary>
        /// Routes both sources through the Master mixer group. The reference is resolved
        /// lazily: AppManager is not always alive when the service bootstraps. Retried on
        /// each play until the group becomes available.
        /// </summary>
        private void EnsureRouting()
        {
            // Only the SFX source is checked, since both sources are always assigned together
            // below.
            if (_sfxSource.outputAudioMixerGroup != null) return;

            AudioMixerGroup master = AppManager.instance != null
                ? AppManager.instance.masterMixerGroup
                : null;
            if (master == null) return;

            _sfxSource.outputAudioMixerGroup = master;
            _alertSource.outputAudioMixerGroup = master;
        }

        /// <summary>
        /// Plays the alert clip on its own source for its full length.
        /// </summary>
        private System.Collections.IEnumerator PlayAlertEnum(float volume)
        {
            // Hold the microphone noise detection for the alert's own duration so it is not
            // counted as ambient noise.
            AppManager.instance?.noiseDetector?.HoldForPlayback();
            _alertSource.PlayOneShot(_alertClip, volume);
            // WaitForSeconds uses scaled time, so with timeScale at 0 the hold is never released.
            yield return new WaitForSeconds(_alertClip.length);
            AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
        }
    }
}
