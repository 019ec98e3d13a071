/// <summary>
/// Centralisation des clés PlayerPrefs. Externaliser ces constantes évite les fautes
/// de frappe silencieuses et permet de tracer toutes les clés persistées par l'app
/// (utile au moment de la migration vers ExternalTools.Common PlayerPrefs si besoin).
/// Ne PAS renommer une clé existante sans prévoir une migration — les utilisateurs
/// auraient leurs préférences réinitialisées.
/// </summary>
public static class PlayerPrefKeys
{
    /// <summary>
    /// ON and OFF are how booleans are stored as strings. Readers compare against ON exactly, as
    /// SkinAutoManager.GetManualDarkMode does, so any other stored value reads as false.
    /// </summary>
    public const string ON = "1";
    public const string OFF = "0";

    /// <summary>
    /// The string values are the persisted names, and they do not always match the constant names:
    /// NOISE_SENSITIVITY stores "noise_sensibility". The string is what must stay stable, not the
    /// identifier.
    /// </summary>
    public const string APPLICATION_COUNTER = "applicationStartCounter";
    public const string LAST_APP_VERSION = "lastAppVersion";

    public const string LAST_LOGIN_MAIL = "lastMail";
    public const string LAST_LOGIN_PASS_LEGACY = "lastPass"; // ancien schéma, supprimé au login
    public const string REMEMBER_PASSWORD = "rememberPassword";
    public const string SAVED_ACCOUNTS = "savedAccounts"; // JSON du dernier compte pour reprise 48h

    public const string POPUP_RATE_APP_DATA = "popupRateAppData";

    public const string FAVORITES = "favorites";
    public const string LANGUAGE = "language";
    public const string FAMILIAR = "familiar";

    /// <summary>
    /// One volume key per audio channel, each stored separately so the sliders change
    /// independently.
    /// </summary>
    public const string AUDIO_VOLUME_SFX = "audio_volume_sfx";
    public const string AUDIO_VOLUME_ALERTS = "audio_volume_alerts";
    public const string AUDIO_VOLUME_AMBIANCE = "audio_volume_ambiance";
    public const string AUDIO_VOLUME_VOICE = "audio_volume_voice";
    public const string AUDIO_VOLUME_NOTIFICATIONS = "audio_volume_notifications";
    public const string AUDIO_VOLUME_TIMER = "audio_volume_timer";
    public const string AUDIO_VOLUME_DETECTION_NOISE = "audio_volume_detection_noise";
    public const string AUDIO_VOLUME_DETECTION_LIGHT = "audio_volume_detection_light";
    public const string AUDIO_VOLUME_MIGRATED = "audio_volume_migrated";

    /// <summary>
    /// Noise detection and bright light detection share the same four settings (sensitivity,
    /// threshold, period, duration), each under its own prefix; BRIGHT_LIGHT_SENSITIVITY also
    /// stores "sensibility".
    /// </summary>
    public const string NOISE_SENSITIVITY = "noise_sensibility";
    public const string NOISE_THRESHOLD = "noise_threshold";
    public const string NOISE_PERIOD = "noise_period";
    public const string NOISE_DURATION = "noise_duration";

    /// <summary>
    /// Garden keys keep the last shown state so it can be read back on a later launch.
    /// </summary>
    public const string GARDEN_LAST_SCORE_PERCENT = "garden_last_score_percent";
    public const string GARDEN_LAST_VISUAL_STATE = "garden_last_visual_state";
    public const string GARDEN_LAST_ANIMALS = "garden_last_animals";
    public const string GARDEN_LAST_FOUNTAIN_FLOW = "garden_last_fountain_flow";
    public const string GARDEN_AMBIENT_VOLUME = "garden_ambient_volume";

    public const string BRIGHT_LIGHT_SENSITIVITY = "bright_light_sensibility";
    public const string BRIGHT_LIGHT_THRESHOLD = "bright_light_threshold";
    public const string BRIGHT_LIGHT_PERIOD = "bright_light_period";
    public const string BRIGHT_LIGHT_DURATION = "bright_light_duration";

    public const string TTS_VOICE = "tts_voice";
    public const string TTS_VOICE_FALLBACK = "tts_voice_fallback";

    public const string LAST_EMOTION_AUTO_OPEN_DATE = "last_emotion_auto_open_date";

    /// <summary>
    /// Timer key strings are abbreviated ("timer_dur_start_s", "timer_ckpt_sound_idx"), so search
    /// by the stored string, not by the constant name, when tracing saved data.
    /// </summary>
    public const string TIMER_END_UTC = "timer_end_utc";
    public const string TIMER_PAUSED_REMAINING = "timer_paused_s";
    public const string TIMER_DURATION_AT_START = "timer_dur_start_s";
    public const string TIMER_FILL_CLOCKWISE = "timer_fill_cw";
    public const string TIMER_COLOR = "timer_color";
    public const string TIMER_LAST_DURATIONS = "timer_last_durs";
    public const string TIMER_SOUND_ALERT_ENABLED = "timer_sound";
    public const string TIMER_END_SOUND_INDEX = "timer_end_sound_idx";
    public const string TIMER_CHECKPOINT_SOUND_INDEX = "timer_ckpt_sound_idx";

    public const string MESSAGES_DEFAULT = "messages_default";
    public const string MESSAGES_KEY = "messages_key";

    public const string COLOR_PICKER_LAST_SATURATION = "color_picker_saturation";
    public const string COLOR_PICKER_LAST_BRIGHTNESS = "color_picker_brightness";
    public const string COLOR_PICKER_LAST_COLORS = "color_picker_colors";

    /// <summary>
    /// Stored as one key; its value format is set by whatever code writes it, not here.
    /// </summary>
    public const string ALERT_DEFAULTS_KNOWN = "alert_defaults_known";

    public const string DEVICE_ID = "device_id";

    public const string UI_SKIN = "ui_skin";

    // Skins auto (parallel à texts auto-update)
    public const string AUTO_SKIN_MODE = "auto_skin_mode";        // "none" | "system" | "time"
    public const string MANUAL_DARK_MODE = "manual_dark_mode";     // "0" | "1"

    // Auto-update textes (TextsAutoUpdater)
    public const string TEXTS_UPDATED_AT = "texts_updated_at";
    /// <summary>
    /// Stored next to TEXTS_UPDATED_AT; all three belong to the text auto-update.
    /// </summary>
    public const string TEXTS_VERSION = "texts_version";
    public const string TEXTS_BUILD = "texts_build";

    // Recovery compte supprimé
    public const string ACCOUNT_RECOVERED_TOAST_SHOWN = "account_recovered_toast_shown";

    // Guide d'usage — clé dynamique par vue : "guide_seen_<viewKey>" = "1".
    public const string GUIDE_SEEN_PREFIX = "guide_seen_";

    // Identifiants des assets builtin Calm (Server.id) — utilisés par l'auto-assign Calm.
    public const string BUILTIN_CARDIAC_AUDIO_SERVER_ID = "BuiltinCardiacAudioServerId";
    /// <summary>
    /// The builtin asset keys use a PascalCase string convention, unlike the snake_case of most
    /// other keys; renaming one to match would reset its stored id.
    /// </summary>
    public const string BUILTIN_CARDIAC_IMAGE_SERVER_ID = "BuiltinCardiacImageServerId";
    public const string BUILTIN_HEART_QUARANTINE_IMAGE_SERVER_ID = "BuiltinHeartQuarantineImageServerId";
    public const string BUILTIN_RELAXATION_IMAGE_SERVER_ID = "BuiltinRelaxationImageServerId";
    public const string BUILTIN_PLEASE_CALM_MY_MIND_AUDIO_SERVER_ID = "BuiltinPleaseCalmMyMindAudioServerId";
    public const string BUILTIN_SOOTHING_RELAXATION_AUDIO_SERVER_ID = "BuiltinSoothingRelaxationAudioServerId";
    public const string BUILTIN_HARMONY_RELAXATION_TUNES_AUDIO_SERVER_ID = "BuiltinHarmonyRelaxationTunesAudioServerId";
    public const string BUILTIN_CALM_AUDIO_SERVER_ID = "BuiltinCalmAudioServerId";
    // Identifiants builtin Reverie (Server.id) — utilisés par l'auto-assign Reverie.
    public const string BUILTIN_CALM_IMAGE_SERVER_ID = "BuiltinCalmImageServerId";
    /// <summary>
    /// These keys follow the same PascalCase convention as the Calm builtin keys above.
    /// </summary>
    public const string BUILTIN_REVERIE_AUDIO_SERVER_ID = "BuiltinReverieAudioServerId";
    public const string BUILTIN_REVERIE_IMAGE_SERVER_ID = "BuiltinReverieImageServerId";
}
