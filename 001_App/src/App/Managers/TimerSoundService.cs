/*
 * Watches one timer end time and, once it passes, plays the end clip and shows a popup. The
 * instance getter creates the component on a new GameObject under AppManager when none exists.
 * Awake builds an AudioSource bound to the timer volume channel. BeginTracking arms the check,
 * Update polls UTC time each frame, fires once and disarms, and EndTracking disarms without
 * firing. The clip plays in a coroutine that holds the noise detector's playback pause for the
 * clip's length.
 */
using System;
using System.Collections;
using ExternalTools.LangManager;
using UnityEngine;

namespace App.Managers
{
    public class TimerSoundService : MonoBehaviour
    {
        static TimerSoundService _instance;

        public static TimerSoundService instance
        {
            get
            {
                if (_instance == null) EnsureInstance();
                return _instance;
            }
        }

        AudioSource  _audio;
        AudioClip    _endClip;
        DateTime     _endUtc;
        bool         _isTracking;

        /// <summary>
        /// endUtc must be in UTC because Update compares it with DateTime.UtcNow. A second call
        /// replaces the previous target and clip.
        /// </summary>
        public void BeginTracking(DateTime endUtc, AudioClip endClip)
        {
            _endUtc     = endUtc;
            _endClip    = endClip;
            _isTracking = true;
        }

        public void EndTracking()
        {
            _isTracking = false;
        }

        static void EnsureInstance()
        {
            // [TimerSoundService] enfant de AppManager pour survivre aux transitions de scène.
            Transform appManagerTransform = AppManager.instance != null ? AppManager.instance.transform : null;
            var go = new GameObject("[TimerSoundService]");
            // Parented with worldPositionStays false; without AppManager the object stays a scene
            // root.
            if (appManagerTransform != null) go.transform.SetParent(appManagerTransform, false);
            _instance = go.AddComponent<TimerSoundService>();
        }

        void Awake()
        {
            // The first Awake claims the singleton. Awake runs inside AddComponent, so
            // EnsureInstance's later assignment points to the same component.
            if (_instance == null) _instance = this;

            _audio             = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.loop        = false;

            // Route dans le bus Timer pour être contrôlé par le slider volume timer.
            if (AppManager.instance != null)
                _audio.outputAudioMixerGroup = AppManager.instance.masterMixerGroup;
            AudioVolumes.Bind(_audio, AudioVolumes.Channel.Timer);
        }

        void OnDestroy()
        {
            // Clearing the static lets the getter build a new instance next time.
            if (_instance == this) _instance = null;
        }

        void Update()
        {
            if (!_isTracking) return;

            var remaining = _endUtc - DateTime.UtcNow;
            // Fires once remaining is zero or less; an end time already past at BeginTracking
            // fires on the next frame.
            if (remaining.TotalSeconds > 0) return;

            if (_endClip != null && _audio != null)
                StartCoroutine(PlayOneShotWithMicHoldEnum(_audio, _endClip));
            ShowEndPopup();
            // Disarming here gives one firing per BeginTracking.
            _isTracking = false;
        }

        void ShowEndPopup()
        {
            NotificationsManager.FirePopupOnly(
                NotificationsManager.Type.TimerFinished,
                L.Get("Notification_TimerFinished_Title"),
                L.Get("Notification_TimerFinished_Body"));
        }

        /// <summary>Joue le clip en holdant la pause micro le temps du clip.
        /// Empêche le timer de fin (et autres sons courts) de polluer la détection de bruit ou de relancer un scénario.</summary>
        IEnumerator PlayOneShotWithMicHoldEnum(AudioSource src, AudioClip clip)
        {
            AppManager.instance?.noiseDetector?.HoldForPlayback();
            src.PlayOneShot(clip);
            // WaitForSeconds uses scaled time, so a changed Time.timeScale stretches or shortens
            // the hold.
            yield return new WaitForSeconds(clip.length);
            AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
        }
    }
}
