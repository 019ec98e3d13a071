using UnityEngine;
using ExternalTools.Common.Tools;

namespace App.Managers
{
    /// <summary>
    /// User volume for every in-game channel
    /// </summary>
    public static class AudioVolumes
    {
        public enum Channel
        {
            Sfx,
            /// <summary>Timer + all warnings/warning emails.</summary>
            Alerts,
            /// <summary>Garden background noise and ambience</summary>
            Ambiance,
            /// <summary>Child voice messages and TTS readings</summary>
            Voice,
            /// <summary>Chat toasts and direct-message chimes</summary>
            Notifications,
            /// <summary>The soap-diffuser countdown and Mushroom Girl's flute</summary>
            Timer,
            /// <summary>The noise level meter's background talk.</summary>
            DetectionNoise,
            /// <summary>The conveyor emergency-button siren.</summary>
            DetectionLight,
        }

        private const float DEFAULT_VOLUME = 1f;
        /// <summary>
        /// Quietest non-silent level; sets the bottom of the slider's decibel range.
        /// </summary>
        private const float MIN_DB = -40f;
        private const float SILENCE_POSITION = 0.01f;

        // One-time merge: the ambience key was renamed and the alerts level was split across four channels.
        private const int MIGRATION_VERSION = 2;
        private static bool _migrated;

        public static event System.Action<Channel, float> onChanged;

        // =========================================================================
        // VALUES
        // =========================================================================
        /// <summary>Current 0-1 level of ch.</summary>
        public static float Get(Channel channel)
        {
            EnsureMigrated();
            // Clamped on read because stored values may come from older settings outside 0-1; a
            // missing key means full volume.
            return Mathf.Clamp01(PlayerPrefs.GetFloat(KeyOf(channel), DEFAULT_VOLUME));
        }

        /// <summary>Mixer amplitude for the current level of ch.</summary>
        public static float Amplitude(Channel channel)
        {
            return ToAmplitude(Get(channel));
        }

        /// <summary>Linear slider position To mixer amplitude.</summary>
        public static float ToAmplitude(float position01)
        {
            float v = Mathf.Clamp01(position01);
            // Below 0.01 the output is forced to true silence, since the -40 dB floor (0.01
            // amplitude) would still be faintly audible.
            if (v < SILENCE_POSITION)
                return 0f;
            // Maps the slider linearly onto -40..0 dB and converts to amplitude; 0.5 gives -20 dB,
            // so 10^(-1) = 0.1, and 1 gives 1.0.
            return Mathf.Pow(10f, Mathf.Lerp(MIN_DB, 0f, v) / 20f);
        }

        /// <summary>Stores ch's level clamped to 0-1, persists it, and notifies listeners.</summary>
        public static void Set(Channel channel, float volume01)
        {
            EnsureMigrated();
            float v = Mathf.Clamp01(volume01);
            PlayerPrefs.SetFloat(KeyOf(channel), v);
            // Marks prefs for a later save rather than writing to disk on every slider move.
            PlayerPrefsExt.SetDirty();
            // Listeners receive the clamped value, not the value passed in.
            onChanged?.Invoke(channel, v);
        }

        /// <summary>Restores every channel to full volume.</summary>
        public static void ResetAll()
        {
            // Goes through Set so each channel persists and fires onChanged.
            foreach (Channel ch in System.Enum.GetValues(typeof(Channel)))
                Set(ch, DEFAULT_VOLUME);
        }

        // =========================================================================
        // OWNING A SOUND
        // =========================================================================
        /// <summary>
        /// Sets source's volume once to baseVolume times the channel's current amplitude.
        /// Use <see cref="Bind"/> to follow later changes.
        /// </summary>
        public static void Apply(AudioSource source, Channel channel, float baseVolume = 1f)
        {
            if (source == null)
                return;
            source.volume = Mathf.Clamp01(baseVolume) * Amplitude(channel);
        }

        /// <summary>
        /// For a source that is made and played at runtime: adds the component that re-applies the level whenever the player sets it or the scene reloads.
        /// For sources wired in a prefab hang <see cref="AudioChannelVolume"/> on them in the editor instead.
        /// </summary>
        public static void Bind(AudioSource source, Channel channel)
        {
            if (source == null)
                return;

            // Reuses an existing binding so repeated calls do not stack components on one source.
            var binding = source.GetComponent<AudioChannelVolume>();
            if (binding == null)
                binding = source.gameObject.AddComponent<AudioChannelVolume>();
            binding.Bind(source, channel);
        }

        // =========================================================================
        // PRIVATE API
        // =========================================================================
        private static string KeyOf(Channel channel)
        {
            switch (channel)
            {
                case Channel.Alerts: return "audio_volume_alerts";
                case Channel.Ambiance: return "audio_volume_ambiance";
                case Channel.Voice: return "audio_volume_voice";
                case Channel.Notifications: return "audio_volume_notifications";
                case Channel.Timer: return "audio_volume_timer";
                case Channel.DetectionNoise: return "audio_volume_detection_noise";
                case Channel.DetectionLight: return "audio_volume_detection_light";
                // Sfx and any unlisted channel share this key; a new enum member needs its own
                // case or it will read and write the sfx level.
                default: return "audio_volume_sfx";
            }
        }

        /// <summary>
        /// Two legacy settings were restructured: the ambience value moves from its old 'garden_*' key to the new one, and the four channels
        /// that used to share the alerts setting adopt its value.
        /// </summary>
        private static void EnsureMigrated()
        {
            if (_migrated)
                return;
            // Set before reading prefs so the merge runs at most once per process, even though Get
            // and Set both call this on every use.
            _migrated = true;

            var done = PlayerPrefs.GetInt("audio_volume_migrated", 0);
            if (done >= MIGRATION_VERSION)
                return;

            // Each step is gated on the stored version, so a device already past step 1 only runs
            // step 2 and values set since are not overwritten.
            if (done < 1 && PlayerPrefs.HasKey("garden_ambient_volume"))
            {
                var ambient = Mathf.Clamp01(PlayerPrefs.GetFloat("garden_ambient_volume", DEFAULT_VOLUME));
                PlayerPrefs.SetFloat("audio_volume_ambiance", ambient);
            }

            // Runs before any Set stores the split channels, so they inherit the shared alerts
            // level instead of falling back to the default of 1.
            if (done < 2 && PlayerPrefs.HasKey("audio_volume_alerts"))
            {
                var value = Mathf.Clamp01(PlayerPrefs.GetFloat("audio_volume_alerts", DEFAULT_VOLUME));
                PlayerPrefs.SetFloat("audio_volume_notifications", value);
                PlayerPrefs.SetFloat("audio_volume_timer", value);
                PlayerPrefs.SetFloat("audio_volume_detection_noise", value);
                PlayerPrefs.SetFloat("audio_volume_detection_light", value);
            }

            // Stored even when neither legacy key exists, so a fresh install never copies values
            // later.
            PlayerPrefs.SetInt("audio_volume_migrated", MIGRATION_VERSION);
            PlayerPrefsExt.SetDirty();
        }
    }
}
