using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using SimpleOfflineTTS;
using App.Managers;

/// <summary>
/// Unified runtime TTS facade. Picks a voice by id, synthesizes with the
/// matching backend, caches recently-spoken audio for the dialog choice
/// cross-talk gate, and falls back to another local voice or OS TTS when
/// the remote voice service can't deliver audio.
/// </summary>
public class BrarezaTTSService : MonoBehaviour
{
    public enum Gender { Male, Female, Neutral }

    /// <summary>Synthesis backend used to render a <see cref="TTSVoiceEntry"/>.</summary>
    public enum TTSBackend
    {
        Piper  = 1,
        Kokoro = 2,
        /// <summary>
        /// Server-rendered neural voice. No local data —
        /// <c>renderUrl</c> carries the absolute API URL; playback fetches MP3 bytes.
        /// </summary>
        Edge   = 3,
    }

    [Serializable]
    public class TTSVoiceEntry
    {
        public string id;          // "fr_FR-siwis-medium"
        public string displayKey;  // legacy
        public int displayIndex;   // 1, 2, 3 (per gender)
        public Gender gender;
        /// <summary>
        /// Backend that synthesizes this voice. Piper for voices built around an
        /// <c>.onnx</c> model with its JSON config; Kokoro for model + voices.bin +
        /// tokens packs; <see cref="TTSBackend.Edge"/> for API-hosted neural voices.
        /// </summary>
        public TTSBackend backend;

        public bool isRemote => backend == TTSBackend.Edge;

        /// <summary>Per-voice Piper state. Set when <c>backend == Piper</c>.</summary>
        public PiperVoice piperVoice;
        /// <summary>Per-voice Kokoro state. Set when <c>backend == Kokoro</c>.</summary>
        [NonSerialized] public KokoroVoice kokoroVoice;
        /// <summary>
        /// Optional integer speaker id for multi-speaker Piper voice packs
        /// (<c>num_speakers &gt; 1</c>). Stored as a string here so the
        /// hardcoded entries can leave it null when the model is single-speaker.
        /// </summary>
        [NonSerialized] public string piperSpeakerId;
        /// <summary>Stable render URL for <see cref="TTSBackend.Edge"/> (captured at manifest/meta build time).</summary>
        [NonSerialized] public string renderUrl;
    }

    private class SynthesisResult
    {
        public byte[] mp3Bytes;
        /// <summary>
        /// Set when the failure is non-recoverable at the network level, so the
        /// caller switches to the OS-TTS / next-local-voice fallback rather than
        /// returning silence.
        /// </summary>
        public bool fatalFallback;
    }

    private const int CacheLimit = 50;
    /// <summary>
    /// Loc key of the canned "A" option text the dialog runtime appends after
    /// an NPC line. Pre-baked in every voice's language at startup so
    /// the first <see cref="SpeakEnum"/> hit returns from cache instantly
    /// instead of paying Piper's full synth latency.
    /// </summary>
    private const string ChoiceTextKey = "PopupVoices_ChoiceText";

    public static BrarezaTTSService instance => _instance;

    [SerializeField] private TTSManager _ttsManager;
    [SerializeField] private List<TTSVoiceEntry> _voices = new List<TTSVoiceEntry>();
    [SerializeField] private CrossPlatformTTS _osTTS;

    private readonly Dictionary<string, AudioClip> _clipCache = new Dictionary<string, AudioClip>();
    private readonly Queue<string> _cacheOrder = new Queue<string>();
    private static BrarezaTTSService _instance;
    private AudioSource _activeSource;
    private int _speakGeneration; // bumped by Stop() to abort prior loops

    /// <summary>
    /// Server-failure guard. After a 5xx from the API we mark Edge as "degraded"
    /// for 5 minutes and short-circuit to OS TTS or the next best voice.
    /// </summary>
    private DateTime _edgeDegradedUntil = DateTime.MinValue;

    /// <summary>Languages pre-baked for voices without a known language.</summary>
    private static readonly string[] PlayableLanguages = { "fr", "en" };

    private EdgeMp3Cache _edgeCache;

    public IReadOnlyList<TTSVoiceEntry> voices => _voices;
    public bool isReady => _ttsManager != null && _ttsManager.IsReady();
    public bool isSpeaking => _ttsManager != null && _ttsManager.IsBusy();

    private EdgeMp3Cache EdgeCache
    {
        get
        {
            if (_edgeCache == null)
            {
                _edgeCache = new EdgeMp3Cache();
                _edgeCache.Init();
            }
            return _edgeCache;
        }
    }

    public string GetDisplayLabel(TTSVoiceEntry entry)
    {
        if (entry == null) return string.Empty;
        if (!string.IsNullOrEmpty(entry.displayKey)) return ExternalTools.LangManager.L.Get(entry.displayKey);
        string baseKey;
        switch (entry.gender)
        {
            case Gender.Female: baseKey = "TTS_Voice_Femme"; break;
            case Gender.Neutral: baseKey = "TTS_Voice_Neutre"; break;
            default: baseKey = "TTS_Voice_Homme"; break;
        }
        if (entry.displayIndex <= 0) return ExternalTools.LangManager.L.Get(baseKey);
        return $"{ExternalTools.LangManager.L.Get(baseKey)} {entry.displayIndex}";
    }

    public TTSVoiceEntry GetVoiceById(string id)
    {
        if (!string.IsNullOrEmpty(id))
        {
            for (int i = 0; i < _voices.Count; i++)
                if (_voices[i] != null && _voices[i].id == id) return _voices[i];
        }
        // An unknown or empty id silently resolves to the first voice, not null. Null is returned
        // only when the list is empty, and that first entry may itself be null or have no data.
        return _voices.Count > 0 ? _voices[0] : null;
    }

    public void Stop()
    {
        // Incrementing invalidates every running SpeakEnum/SpeakEdgeEnum loop at its next
        // generation check; the coroutines themselves are not stopped.
        _speakGeneration++;
        if (_activeSource != null && _activeSource.isPlaying) _activeSource.Stop();
        _activeSource = null;
        if (_osTTS != null) _osTTS.Stop();
    }

    // ---------------------------------------------------------------
    // Runtime voice registry (downloaded voice packs)
    // ---------------------------------------------------------------
    // Voice packs land in <c>persistentDataPath/voices</c>, each with its
    // own <c>&lt;id&gt;.meta.json</c>. After each successful pack install, call
    // <see cref="AddVoiceFromDisk"/> to instantiate a <see cref="TTSVoiceEntry"/>
    // from those files and add it to <see cref="voices"/>. On next boot the
    // same files are picked up by the scan in Start.

    /// <summary>
    /// Add a voice pack that just finished downloading, and pre-bake its
    /// "A"-option text into the WAV cache so dialog choices are instant
    /// after install.
    /// </summary>
    public async Task AddVoiceFromDisk(string voiceId)
    {
        if (string.IsNullOrEmpty(voiceId))
            return;


        // Already registered?
        if (_voices.Exists(v => v != null && v.id == voiceId))
            return;

        var metaPath = Path.Combine(VoicesDir, voiceId + ".meta.json");
        if (!File.Exists(metaPath))
        {
            Debug.LogWarning("[TTS] AddVoiceFromDisk: missing meta for " + voiceId);
            return;
        }
        TTSVoiceEntry entry = BuildRuntimeEntry(metaPath);
        if (entry == null)
            return;

        _voices.Add(entry);
        if (entry.backend == TTSBackend.Piper)
        {
            entry.piperVoice?.GetOrLoadConfig();
        }

        await PreBakeForVoice(entry);
    }

    /// <summary>
    /// Replace an existing voice's state with fresh state read from disk.
    /// <paramref name="voiceId"/> must match an entry currently in
    /// <see cref="_voices"/>; if it doesn't, this falls through to
    /// <see cref="AddVoiceFromDisk"/> instead.
    ///
    /// Used when a voice pack is re-downloaded: the files on disk have
    /// changed but the cached session still holds the previous bytes.
    /// The stale voice is destroyed and the fresh one loaded.
    /// </summary>
    public async Task ReloadVoiceFromDisk(string voiceId)
    {
        if (string.IsNullOrEmpty(voiceId))
            return;

        int idx = _voices.FindIndex(v => v != null && v.id == voiceId);
        if (idx < 0)
        {
            // Not currently loaded — same as a fresh AddVoiceFromDisk.
            await AddVoiceFromDisk(voiceId);
            return;
        }

        // Drop the cached session and any clips rendered by the old voice
        // (the new voice may produce identical text but a different timbre).
        _ttsManager?.DropPiperSession(voiceId);
        WipeWavCacheFor(voiceId);

        var metaPath = Path.Combine(VoicesDir, voiceId + ".meta.json");
        if (!File.Exists(metaPath))
        {
            Debug.LogWarning("[TTS] ReloadVoiceFromDisk: missing meta for " + voiceId);
            return;
        }

        try
        {
            TTSVoiceEntry fresh = BuildRuntimeEntry(metaPath);
            if (fresh == null) return;

            // Swap in place — keep the list index stable so anything that
            // holds a reference by id still resolves via GetVoiceById later.
            TTSVoiceEntry old = _voices[idx];
            try
            {
                if (old.piperVoice != null) Destroy(old.piperVoice);
                if (old.kokoroVoice != null) Destroy(old.kokoroVoice);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[TTS] ReloadVoiceFromDisk destroy stale voice: " + e.Message);
            }
            _voices[idx] = fresh;
            if (fresh.backend == TTSBackend.Piper)
            {
                fresh.piperVoice.GetOrLoadConfig();
            }

            await PreBakeForVoice(fresh);
        }
        catch (Exception ex)
        {
            Debug.LogError("[TTS] ReloadVoiceFromDisk(" + voiceId + ") failed: " + ex);
        }
    }

    /// <summary>
    /// Deletes any WAV cache file on disk + matching in-memory entries for
    /// this voice id. Called before a reload so a stale clip can't be
    /// re-emitted into the new voice's session.
    /// </summary>
    private void WipeWavCacheFor(string voiceId)
    {
        var cacheDir = Path.Combine(Application.persistentDataPath, "tts_cache");
        if (Directory.Exists(cacheDir))
        {
            try
            {
                // The pattern matches "<id>_*.wav". A voice whose id is a prefix of another id
                // followed by "_" (for example "a" and "a_b") would also delete the other voice's
                // files.
                foreach (var f in Directory.GetFiles(cacheDir, voiceId + "_*.wav"))
                {
                    try { File.Delete(f); } catch (Exception e) { Debug.LogWarning("[TTS] WipeWavCacheFor delete " + f + ": " + e.Message); }
                }
            }
            catch (Exception e) { Debug.LogWarning("[TTS] WipeWavCacheFor scan: " + e.Message); }
        }
        // Drop matching in-memory clips so the next speak rebuilds from the new voice.
        var keysToRemove = new List<string>();
        foreach (var k in _clipCache.Keys)
            if (k.StartsWith(voiceId + "|")) keysToRemove.Add(k);
        foreach (var k in keysToRemove) _clipCache.Remove(k);
    }

    /// <summary>
    /// Remove a voice from the active registry, release its backend component,
    /// drop its cached clips and delete its pack files from disk.
    /// </summary>
    public void RemoveVoice(string voiceId)
    {
        int idx = _voices.FindIndex(v => v != null && v.id == voiceId);
        if (idx < 0) return;

        TTSVoiceEntry entry = _voices[idx];
        _voices.RemoveAt(idx);

        // Drop in-memory clips that belonged to this voice.
        var keysToRemove = new List<string>();
        foreach (var k in _clipCache.Keys)
            if (k.StartsWith(voiceId + "|")) keysToRemove.Add(k);
        foreach (var k in keysToRemove) _clipCache.Remove(k);

        // Destroy the backend component so it releases its resources.
        // (Edge voice ids have no local files to delete — nothing to tear down on disk.)
        if (entry.backend == TTSBackend.Piper && entry.piperVoice != null)
        {
            try { Destroy(entry.piperVoice); }
            catch (Exception e) { Debug.LogWarning("[TTS] RemoveVoice destroy piperVoice: " + e.Message); }
            // Delete its pack from disk too, so voices the user no longer wants
            // don't linger as leftover data until the app is reinstalled.
            SafeDelete(Path.Combine(VoicesDir, voiceId + ".onnx"));
            SafeDelete(Path.Combine(VoicesDir, voiceId + ".onnx.json"));
            SafeDelete(Path.Combine(VoicesDir, voiceId + ".meta.json"));
        }
        else if (entry.backend == TTSBackend.Kokoro && entry.kokoroVoice != null)
        {
            try { Destroy(entry.kokoroVoice); }
            catch (Exception e) { Debug.LogWarning("[TTS] RemoveVoice destroy kokoroVoice: " + e.Message); }
            SafeDelete(Path.Combine(VoicesDir, voiceId + ".model.onnx"));       // fp32 pack
            SafeDelete(Path.Combine(VoicesDir, voiceId + ".model.int8.onnx"));  // int8 pack
            SafeDelete(Path.Combine(VoicesDir, voiceId + ".voices.bin"));
            SafeDelete(Path.Combine(VoicesDir, voiceId + ".tokens.txt"));
            // The espeak-ng data is a folder, so it needs a recursive directory delete, not
            // SafeDelete.
            SafeDeleteDir(Path.Combine(VoicesDir, voiceId + ".espeak-ng-data"));
            SafeDelete(Path.Combine(VoicesDir, voiceId + ".meta.json"));
        }
    }

    private static void SafeDeleteDir(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception e) { Debug.LogWarning("[TTS] SafeDeleteDir " + path + ": " + e.Message); }
    }

    // ---------------------------------------------------------------
    // Speaking
    // ---------------------------------------------------------------

    /// <summary>
    /// Synthesize <paramref name="text"/> with <paramref name="voiceId"/>
    /// (cached on repeat) and play it on <paramref name="target"/>.
    /// </summary>
    /// <param name="text">Speech text (subtitle text is the caller's responsibility).</param>
    /// <param name="voiceId">Voice id from <see cref="voices"/>. Null → first voice.</param>
    /// <param name="target">AudioSource to play on. Source's clip is replaced.</param>
    /// <param name="onDone">Called after the audio finishes (or fails). </param>
    /// <param name="onSynthesisDone">Called as soon as <paramref name="text"/>
    /// has been synthesized — i.e. when audio is ready to start playing.
    /// Lets dialog runtime decouple "choices can show" from "audio finished"
    /// so cross-talk gating only considers the narration window.</param>
    public IEnumerator SpeakEnum(
        string text,
        string voiceId,
        AudioSource target,
        Action onDone = null,
        Action onSynthesisDone = null)
    {
        if (_ttsManager == null || target == null || string.IsNullOrEmpty(text))
        {
            onSynthesisDone?.Invoke();
            onDone?.Invoke();
            yield break;
        }

        AudioVolumes.Bind(target, AudioVolumes.Channel.Voice);

        // Captured once, before any yield. Every later check compares against this value, so a
        // Stop() at any point after here cancels playback but still fires both callbacks.
        int generation = _speakGeneration;

        // Wait for backend readiness.
        while (!_ttsManager.IsReady())
            yield return null;

        // Stop() may have been called while this coroutine waited for the backend. Comparing
        // against the generation captured before the wait makes that earlier Stop() abort this
        // speak, while a later SpeakEnum call captures the new value and runs normally.
        if (generation != _speakGeneration)
        {
            onSynthesisDone?.Invoke();
            onDone?.Invoke();
            yield break;
        }

        TTSVoiceEntry entry = GetVoiceById(voiceId);
        if (entry == null || !HasVoiceData(entry))
        {
            Debug.LogWarning("[BrarezaTTSService] No voice for id '" + voiceId + "'");
            onSynthesisDone?.Invoke();
            onDone?.Invoke();
            yield break;
        }

        // ---- Edge (remote API) path: never computes an AudioClip. ---------
        if (entry.isRemote)
        {
            // Offline or degraded Edge voices go straight to the fallback chain without trying the
            // network.
            if (!IsOnline() || IsEdgeDegraded())
            {
                yield return SpeakWithFallbackEnum(text, entry.id, target, onDone, onSynthesisDone);
                yield break;
            }
            yield return SpeakEdgeEnum(entry, text, target, onDone, onSynthesisDone);
            yield break;
        }

        string lang = GetCurrentLanguageTag();
        // The key includes the current UI language tag as well as the text, so the same sentence
        // spoken under two UI languages is cached twice. It must match the "id|lang|text" format
        // built by the pre-bake methods, or pre-baked clips are never hit.
        string cacheKey = entry.id + "|" + lang + "|" + text;

        // Tell the noise detector to ignore TTS playback. Otherwise the
        // user's first tap on the canned "Qu'est-ce que t'en penses?" choice
        // right after the narration ends can read back as 'dialog',
        // so the freshly-opened questions window closes before the user
        // can react.
        App.Managers.AppManager.instance?.noiseDetector?.HoldForPlayback();

        AudioClip clip = null;

        if (_clipCache.TryGetValue(cacheKey, out AudioClip cached) && cached != null)
        {
            clip = cached;
        }
        else
        {
            // Block this coroutine until synthesis is ready so the caller's
            // onSynthesisDone fires only once text is actually playable.
            var task = StartSynthesis(entry, text, lang);
            while (!task.IsCompleted)
                yield return null;

            // A null result counts as a failure here. StartSynthesis returns null for Kokoro and
            // for any backend it does not render, so those voices end up silent on this path
            // rather than falling back.
            if (task.IsFaulted || task.Result == null)
            {
                Debug.LogWarning("[BrarezaTTSService] Synthesis failed: " + task.Exception?.GetBaseException().Message);
                App.Managers.AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
                onSynthesisDone?.Invoke();
                onDone?.Invoke();
                yield break;
            }

            clip = task.Result;
            StoreInCache(cacheKey, clip);
        }

        // Audio prepared — fire onSynthesisDone BEFORE playback so the dialog
        // runtime can show options while the text plays. The generation check
        // still applies for the actual play step below.
        onSynthesisDone?.Invoke();

        // onSynthesisDone has already fired at this point, so a Stop() during synthesis only skips
        // playback. onDone still fires, so callers waiting on it are never left hanging.
        if (generation != _speakGeneration)
        {
            App.Managers.AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
            onDone?.Invoke();
            yield break;
        }

        _activeSource = target;
        target.clip = clip;
        target.Play();

        while (target.isPlaying)
            yield return null;

        _activeSource = null;
        App.Managers.AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
        onDone?.Invoke();
    }

    /// <summary>
    /// Edge variant of <see cref="SpeakEnum"/>: fetches MP3 from the API,
    /// loads via UnityWebRequest, plays. Respects the same generation guard
    /// as the local path so a Stop() mid-speak aborts cleanly.
    /// </summary>
    private IEnumerator SpeakEdgeEnum(
        TTSVoiceEntry entry,
        string text,
        AudioSource target,
        Action onDone,
        Action onSynthesisDone)
    {
        int generation = _speakGeneration;

        App.Managers.AppManager.instance?.noiseDetector?.HoldForPlayback();

        AudioClip clip = null;

        // 1) In-memory clip cache (same text, same voice in this session)
        string memKey = entry.id + "|edge|" + text;
        if (_clipCache.TryGetValue(memKey, out AudioClip memClip) && memClip != null)
        {
            clip = memClip;
        }
        // 2) Disk MP3 cache
        else if (EdgeCache.TryGet(entry.id, text, out byte[] diskBytes))
        {
            yield return LoadMp3ClipEnum(diskBytes, c => clip = c);
        }
        else
        {
            // 3) Network render
            SynthesisResult res = new SynthesisResult();
            yield return SynthesizeEdgeEnum(entry, text, res);

            // Leaving now, before any clip exists, sends the request to the fallback chain. The
            // playback hold is released first because the fallback path takes its own hold when it
            // reaches SpeakEnum.
            if (res.fatalFallback)
            {
                App.Managers.AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
                yield return SpeakWithFallbackEnum(text, entry.id, target, onDone, onSynthesisDone);
                yield break;
            }

            if (res.mp3Bytes != null && res.mp3Bytes.Length > 0)
            {
                EdgeCache.Put(entry.id, text, res.mp3Bytes);
                yield return LoadMp3ClipEnum(res.mp3Bytes, c => clip = c);
            }
        }

        // Reached when the disk or network bytes failed to decode, or when the network returned no
        // bytes without a fatal code. A clip loaded from the disk cache that fails to decode is
        // not removed from EdgeCache, so it fails again on the next request.
        if (clip == null)
        {
            App.Managers.AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
            // Never leave the assistant silent — fall through to OS/local voice.
            yield return SpeakWithFallbackEnum(text, entry.id, target, onDone, onSynthesisDone);
            yield break;
        }

        StoreInCache(memKey, clip);

        onSynthesisDone?.Invoke();

        if (generation != _speakGeneration)
        {
            App.Managers.AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
            onDone?.Invoke();
            yield break;
        }

        _activeSource = target;
        target.clip = clip;
        target.Play();

        while (target.isPlaying)
            yield return null;

        _activeSource = null;
        App.Managers.AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
        onDone?.Invoke();
    }

    /// <summary>
    /// POST text to the Edge render endpoint and return MP3 bytes.
    ///
    /// <para>
    /// Status semantics:
    /// - 200 with bytes → success
    /// - 400/401/403/404 → log + fatal fallback (no retry)
    /// - 408 → one retry (upstream WebSocket idle)
    /// - 429 → back-off (5s/15s/45s), then fatal fallback
    /// - 500/502/503 (or 200 without bytes) → fatal fallback (no retry)
    /// </para>
    ///
    /// <para>
    /// On 500/502/503 we also stamp <c>_edgeDegradedUntil</c> so the next few
    /// <see cref="SpeakEnum"/> calls short-circuit to the fallback instead of
    /// hammering the same dead endpoint.
    /// </para>
    /// </summary>
    private IEnumerator SynthesizeEdgeEnum(TTSVoiceEntry entry, string text, SynthesisResult res)
    {
        int[] backoffsSeconds = { 5, 15, 45 };
        int rateLimitAttempt = 0;
        bool retried408 = false;

        // A new web-service request object is built on every pass, so each retry sends a fresh
        // request with the current access token.
        while (true)
        {
            var ws = new App.WebServices.WebServiceApiTTSEdgeRender(
                App.Managers.AppManager.instance?.authManager?.accessToken,
                entry.renderUrl,
                text,
                30);
            yield return ws.Run();

            if (!ws.hasFailed && ws.responseBytes != null && ws.responseBytes.Length > 0)
            {
                res.mp3Bytes = ws.responseBytes;
                yield break;
            }

            int code = ws.errorCode;

            switch (code)
            {
                // A 200 reaches this switch only when the body was empty, because a non-empty
                // success returns above. It deliberately falls through to the 5xx handling, so it
                // also marks Edge degraded for five minutes.
                case 200:
                    // 200 without a body is treated like a server failure.
                case 500:
                case 502:
                case 503:
                    // For five minutes after this, SpeakEnum skips the network entirely for every
                    // Edge voice, not just this one. IsEdgeDegraded compares against UtcNow, so
                    // clock-zone changes do not affect the window.
                    _edgeDegradedUntil = DateTime.UtcNow.AddMinutes(5);
                    Debug.LogWarning($"[TTS Edge] {code} — marking Edge degraded until {_edgeDegradedUntil:HH:mm:ss}");
                    res.fatalFallback = true;
                    yield break;

                case 400:
                    Debug.LogWarning($"[TTS Edge] 400 text too long for {entry.id}");
                    res.fatalFallback = true;
                    yield break;

                case 401:
                case 403:
                    // Token still rejected after refresh — fall back to local/OS TTS.
                    Debug.LogWarning($"[TTS Edge] {code} for {entry.id} after refresh — falling back");
                    res.fatalFallback = true;
                    yield break;

                case 404:
                    Debug.LogWarning($"[TTS Edge] 404 voice {entry.id} unknown — manifest may be stale");
                    res.fatalFallback = true;
                    yield break;

                case 408:
                    if (!retried408)
                    {
                        retried408 = true;
                        // Only one retry is allowed for 408. A second 408 falls back without
                        // waiting.
                        continue; // single retry
                    }
                    res.fatalFallback = true;
                    yield break;

                case 429:
                    // Allows three waits of 5, 15 and 45 seconds, then gives up. In the worst case
                    // that is four requests and 65 seconds of waiting before falling back, plus
                    // the request time.
                    if (rateLimitAttempt >= backoffsSeconds.Length)
                    {
                        res.fatalFallback = true;
                        yield break;
                    }
                    // The post-increment means the log shows 1/3, 2/3, 3/3 for the three waits.
                    int wait = backoffsSeconds[rateLimitAttempt++];
                    Debug.LogWarning($"[TTS Edge] 429 — backoff {wait}s before retry ({rateLimitAttempt}/{backoffsSeconds.Length})");
                    yield return new WaitForSeconds(wait);
                    continue;

                default:
                    Debug.LogWarning($"[TTS Edge] unhandled code {code} for {entry.id} — falling back");
                    res.fatalFallback = true;
                    yield break;
            }
        }
    }

    /// <summary>
    /// Write MP3 bytes to a staging file in the cache folder and load it via
    /// <c>UnityWebRequestMultimedia.GetAudioClip</c>.
    /// </summary>
    private IEnumerator LoadMp3ClipEnum(byte[] mp3, Action<AudioClip> onResult)
    {
        // The clip is loaded through the file:// path from a short-lived
        // staging file; the Edge MP3 disk cache remains the primary on-disk cache.
        string cacheDir = Path.Combine(Application.persistentDataPath, "tts_cache");
        try
        {
            Directory.CreateDirectory(cacheDir);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TTS Edge] mkdir " + cacheDir + ": " + e.Message);
            onResult?.Invoke(null);
            yield break;
        }

        // Every load reuses one fixed file name. Two Edge loads running at the same time would
        // overwrite each other's bytes before UnityWebRequest reads them.
        string url = Path.Combine(cacheDir, "edge_load.mp3");
        try
        {
            File.WriteAllBytes(url, mp3);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TTS Edge] write " + url + ": " + e.Message);
            onResult?.Invoke(null);
            yield break;
        }

        using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + url, AudioType.MPEG))
        {
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                onResult?.Invoke(DownloadHandlerAudioClip.GetContent(req));
            }
            else
            {
                Debug.LogWarning("[TTS Edge] MP3 load failed: " + req.error);
                onResult?.Invoke(null);
            }
        }
    }

    /// <summary>
    /// When Edge is unreachable / failing / has no bytes, the user must
    /// still hear something. Three-tier:
    /// 1. If the user explicitly configured an OS TTS fallback → use it.
    /// 2. Otherwise, try the user-chosen local voice, then any local voice.
    /// 3. Last resort → silence (caller still receives onSynthesisDone).
    /// </summary>
    private IEnumerator SpeakWithFallbackEnum(
        string text,
        string originalVoiceId,
        AudioSource target,
        Action onDone,
        Action onSynthesisDone)
    {
        string userChoice = UnityEngine.PlayerPrefs.GetString("tts_voice_fallback", string.Empty);
        // "os" bypasses local voices entirely, and the OS engine is fired without waiting. Both
        // callbacks therefore run immediately, while the device may still be speaking.
        if (userChoice == "os")
        {
            if (_osTTS == null)
                _osTTS = gameObject.GetComponent<CrossPlatformTTS>() ?? gameObject.AddComponent<CrossPlatformTTS>();
            _osTTS.Speak(text);
            onSynthesisDone?.Invoke();
            onDone?.Invoke();
            yield break;
        }

        // Pick a non-remote voice. Prefer the user-chosen local id, then any local voice.
        string localId = null;
        // The preference format is "local:<voiceId>". An id that is not a registered local voice
        // with data is ignored, and the search below picks any local voice instead.
        if (!string.IsNullOrEmpty(userChoice) && userChoice.StartsWith("local:"))
        {
            localId = userChoice.Substring("local:".Length);
            var chosen = GetVoiceById(localId);
            if (chosen == null || chosen.id != localId || chosen.isRemote || !HasVoiceData(chosen))
                localId = null;
        }

        if (string.IsNullOrEmpty(localId))
        {
            for (int i = 0; i < _voices.Count; i++)
            {
                var v = _voices[i];
                if (v == null || v.isRemote) continue;
                if (HasVoiceData(v)) { localId = v.id; break; }
            }
        }

        // Stops a fallback from looping back into the voice that just failed. The resolved
        // voice is always a registered local voice, so SpeakEnum takes the local path.
        if (string.IsNullOrEmpty(localId) || localId == originalVoiceId)
        {
            Debug.LogWarning("[TTS Edge] no usable fallback voice available — giving up");
            onSynthesisDone?.Invoke();
            onDone?.Invoke();
            yield break;
        }

        // Re-enters SpeakEnum, which captures a fresh generation, so a Stop() issued before this
        // point does not cancel the fallback speech.
        yield return SpeakEnum(text, localId, target, onDone, onSynthesisDone);
    }

    private static bool HasVoiceData(TTSVoiceEntry entry)
    {
        switch (entry.backend)
        {
            case TTSBackend.Piper:  return entry.piperVoice != null;
            case TTSBackend.Kokoro: return entry.kokoroVoice != null;
            case TTSBackend.Edge:   return !string.IsNullOrEmpty(entry.renderUrl);
            default:                return false;
        }
    }

    private bool IsOnline()
    {
        return UnityEngine.Application.internetReachability != NetworkReachability.NotReachable;
    }

    private bool IsEdgeDegraded()
    {
        return DateTime.UtcNow < _edgeDegradedUntil;
    }

    private Task<AudioClip> StartSynthesis(TTSVoiceEntry entry, string text, string lang)
    {
        if (entry.backend == TTSBackend.Piper)
        {
            // Force the config load on first use.
            PiperModelConfig cfg = entry.piperVoice.GetOrLoadConfig();

            long? spk = ParseSpeakerId(entry.piperSpeakerId);
            return _ttsManager.TextToSpeechPiper(
                text,
                entry.piperVoice.id,
                entry.piperVoice.onnxPath,
                entry.piperVoice.numSpeakers,
                cfg,
                spk);
        }

        if (entry.backend == TTSBackend.Kokoro)
        {
            Debug.LogWarning("[TTS] Kokoro inference not yet wired (voice " + entry.id + "). Skipping synthesis.");
            return Task.FromResult<AudioClip>(null);
        }
        return Task.FromResult<AudioClip>(null);
    }

    private static long? ParseSpeakerId(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        if (long.TryParse(raw, out long v)) return v;
        return null;
    }

    private void StoreInCache(string key, AudioClip clip)
    {
        if (clip == null || string.IsNullOrEmpty(key)) return;
        // A key already present keeps its original clip and its original place in the eviction
        // queue, so each key appears in _cacheOrder at most once.
        if (_clipCache.ContainsKey(key)) return;

        _clipCache[key] = clip;
        _cacheOrder.Enqueue(key);
        // Eviction is first-in-first-out by insertion order, not by last use: a clip that is hit
        // often is still dropped once 50 newer keys have been stored after it. The 51st distinct
        // key evicts the first one.
        while (_cacheOrder.Count > CacheLimit)
        {
            string oldestKey = _cacheOrder.Dequeue();
            _clipCache.Remove(oldestKey);
        }
    }

    private void Awake()
    {
        _instance = this;
        // Register the French phonemiser for Piper voices.
        PiperPhonemiserRegistry.Register("fr", new FrenchPhonemiser());
        // One-time cache wipe for the OrtEnvironment migration: PCM bytes can drift
        // between the legacy and ORT build for the same (phonemes + voice). Wiping
        // the disk WAV cache forces every line to re-synthesize on the new path.
        // Flagged so we only pay this cost once per install. It runs before the
        // EdgeCache below creates its folder inside tts_cache.
        WipeTtsCacheOnce();
        // Warm the lazy EdgeCache now so its load happens before the
        // first TTS request.
        var _ = EdgeCache;
    }

    private async void Start()
    {
        // Drop any entry that has no backend data — can happen if a user
        // upgrades while an old runtime-pack entry is still in the list.
        _voices.RemoveAll(v => v == null || !HasVoiceData(v));

        // "Register" entries from downloaded packs: each voice carries its
        // own .meta.json so a single scan instantiates everything we have.
        LoadRuntimeVoicesFromDisk();

        // Pull manifest entries (engine=edge) so the runtime picker shows
        // neural voices alongside local Piper packs. Kicks off the async
        // fetch; if the API is unreachable only local voices stay registered.
        _ = LoadEdgeVoicesFromManifestAsync();

        // Load every Piper config up-front so its info is visible for UI.
        // The first GetOrLoadConfig in the synth path also retries.
        foreach (var e in _voices)
        {
            if (e != null && e.backend == TTSBackend.Piper && e.piperVoice != null)
            {
                e.piperVoice.GetOrLoadConfig();
            }
        }

        // An empty list at this point skips the pre-bake entirely, and Start never revisits it for
        // Edge voices added later.
        if (_ttsManager == null || _voices.Count == 0) return;
        while (_ttsManager != null && !_ttsManager.IsReady()) await Task.Yield();

        // Pre-bake the choice-window option text into the WAV cache so the
        // first dialog choice tap plays instantly instead of paying full
        // Piper latency.
        await PreBakeChoiceText();
    }

    // ---------------------------------------------------------------
    // Runtime voice registry (downloaded voice packs)
    // ---------------------------------------------------------------

    /// <summary>
    /// Folder holding downloaded voice packs and their <c>.meta.json</c> files.
    /// Edge voices have no files here; they carry a render URL instead.
    /// </summary>
    private static string VoicesDir => Path.Combine(Application.persistentDataPath, "voices");

    /// <summary>
    /// Fetch the voice manifest and register every <c>engine=edge</c>
    /// entry as a runtime TTS voice. Idempotent: voices already in <see cref="_voices"/>
    /// are skipped by id.
    ///
    /// <para>Edge voices have no local file to scan, so they come from the
    /// manifest instead of per-voice .meta.json files on disk.</para>
    ///
    /// <para>If the manifest can't be loaded nothing extra is registered and
    /// the user still has the locally-installed voices.</para>
    /// </summary>
    private async Task LoadEdgeVoicesFromManifestAsync()
    {
        try
        {
            const string manifestUrl = "https://api.voices.example/api/public/tts/voices/manifest.json";
            VoiceCatalog catalog = new VoiceCatalog(manifestUrl);
            bool ok = await catalog.RefreshAsync();
            if (!ok || catalog.manifest?.voices == null)
                return;

            foreach (var mv in catalog.manifest.voices)
            {
                if (mv == null || string.IsNullOrEmpty(mv.id)) continue;
                if (VoiceCatalog.ResolveEngine(mv) != "edge") continue;
                RegisterEdgeVoice(mv);
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TTS] LoadEdgeVoicesFromManifestAsync failed: " + e.Message);
        }
    }

    /// <summary>
    /// Register a single Edge voice into <see cref="_voices"/> from a
    /// manifest entry. Idempotent.
    /// </summary>
    public void RegisterEdgeVoice(VoiceCatalog.ManifestVoice mv)
    {
        if (mv == null || string.IsNullOrEmpty(mv.id)) return;
        if (VoiceCatalog.ResolveEngine(mv) != "edge") return;
        if (_voices.Exists(v => v != null && v.id == mv.id)) return;

        var entry = new TTSVoiceEntry
        {
            id = mv.id,
            displayIndex = mv.displayIndex,
            gender = ParseGender(mv.gender),
            backend = TTSBackend.Edge,
            renderUrl = mv.renderUrl,
        };
        _voices.Add(entry);
    }

    private void LoadRuntimeVoicesFromDisk()
    {
        try
        {
            if (!Directory.Exists(VoicesDir)) return;
            foreach (var metaPath in Directory.GetFiles(VoicesDir, "*.meta.json"))
            {
                try
                {
                    // Two GetFileNameWithoutExtension calls strip ".json" and then ".meta". For
                    // example, "fr_FR-siwis-medium.meta.json" gives "fr_FR-siwis-medium". The id
                    // in the file's JSON is what gets registered.
                    string shortId = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(metaPath));
                    // Already registered? Skip.
                    if (_voices.Exists(v => v != null && v.id == shortId))
                        continue;

                    TTSVoiceEntry entry = BuildRuntimeEntry(metaPath);
                    if (entry != null)
                        _voices.Add(entry);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[TTS] Skipping runtime voice " + Path.GetFileName(metaPath) + ": " + ex.Message);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TTS] LoadRuntimeVoicesFromDisk failed: " + e.Message);
        }
    }

    /// <summary>
    /// PlayerPrefs flag set once the pre-migration WAV cache has been wiped,
    /// so the wipe runs once per install.
    /// </summary>
    private const string CacheWipeFlag = "ami.tts.cache_wiped_v2";

    private static void WipeTtsCacheOnce()
    {
        // The flag is set even when the delete throws, so a failed wipe is never retried.
        if (PlayerPrefs.GetInt(CacheWipeFlag, 0) == 1) return;
        string cacheDir = Path.Combine(Application.persistentDataPath, "tts_cache");
        try
        {
            if (Directory.Exists(cacheDir))
            {
                Directory.Delete(cacheDir, true);
                Debug.Log("[TTS] Wiped tts_cache for ORT migration.");
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TTS] WipeTtsCacheOnce failed: " + e.Message);
        }
        PlayerPrefs.SetInt(CacheWipeFlag, 1);
        PlayerPrefs.Save();
    }

    [Serializable]
    private class RuntimeVoiceMeta
    {
        public string id;
        public int displayIndex;
        public string gender;          // "Male" | "Female" | "Neutral"
        public string languageCode;
        public string speakerId;

        /// <summary>"piper" or "kokoro" — selects which backend the loader
        /// instantiates. Defaults to "piper" when missing.</summary>
        public string engine;

        // Pack hashes (not checked here).
        public string onnxSha256;
        public string configSha256;

        // Kokoro-only artifact hashes.
        public string modelSha256;
        public string voicesBinSha256;

        /// <summary>Kokoro model file name inside the voices folder;
        /// defaults to "&lt;id&gt;.model.onnx" when missing.</summary>
        public string modelFilename;
    }

    private static TTSVoiceEntry BuildRuntimeEntry(string metaPath)
    {
        string json = File.ReadAllText(metaPath);
        RuntimeVoiceMeta meta = JsonUtility.FromJson<RuntimeVoiceMeta>(json);
        if (meta == null || string.IsNullOrEmpty(meta.id))
            return null;

        // An empty engine field means Piper. Any value other than "kokoro", including unknown
        // ones, is also built as Piper.
        string engine = string.IsNullOrEmpty(meta.engine) ? "piper" : meta.engine.ToLowerInvariant();

        if (engine == "kokoro")
        {
            // Kokoro packs land at <id>.model.onnx (fp32) or
            // <id>.model.int8.onnx (int8). The meta records which
            // filename was written so we reconstruct exactly that file.
            // voices.bin and tokens.txt have fixed names.
            string modelFilename = string.IsNullOrEmpty(meta.modelFilename)
                ? (meta.id + ".model.onnx")
                : meta.modelFilename;
            string modelPath  = Path.Combine(VoicesDir, modelFilename);
            string voicesPath = Path.Combine(VoicesDir, meta.id + ".voices.bin");
            string tokensPath = Path.Combine(VoicesDir, meta.id + ".tokens.txt");
            string espeakPath = Path.Combine(VoicesDir, meta.id + ".espeak-ng-data");

            KokoroVoice kv = KokoroVoice.CreateFromDisk(
                modelPath, voicesPath, tokensPath, espeakPath,
                meta.languageCode, meta.id);
            return new TTSVoiceEntry
            {
                id = meta.id,
                displayIndex = meta.displayIndex,
                gender = ParseGender(meta.gender),
                backend = TTSBackend.Kokoro,
                piperVoice = null,
                kokoroVoice = kv,
                piperSpeakerId = meta.speakerId,
            };
        }

        // Default: Piper (<id>.onnx + <id>.onnx.json).
        string onnxPath = Path.Combine(VoicesDir, meta.id + ".onnx");
        string jsonPath = Path.Combine(VoicesDir, meta.id + ".onnx.json");
        PiperVoice pv = PiperVoice.CreateFromDisk(onnxPath, jsonPath, meta.languageCode, meta.id);
        return new TTSVoiceEntry
        {
            id = meta.id,
            displayIndex = meta.displayIndex,
            gender = ParseGender(meta.gender),
            backend = TTSBackend.Piper,
            piperVoice = pv,
            piperSpeakerId = meta.speakerId,
        };
    }

    private static Gender ParseGender(string g)
    {
        // Matching ignores case. Null, empty or unknown values map to Male.
        if (string.Equals(g, "Female", StringComparison.OrdinalIgnoreCase)) return Gender.Female;
        if (string.Equals(g, "Neutral", StringComparison.OrdinalIgnoreCase)) return Gender.Neutral;
        return Gender.Male;
    }

    private static void SafeDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) { Debug.LogWarning("[TTS] SafeDelete " + path + ": " + e.Message); }
    }

    // ---------------------------------------------------------------
    // Choice-text pre-bake
    // ---------------------------------------------------------------

    /// <summary>
    /// Synthesize + cache the dialog "A"/option text in the voice's
    /// languages for one voice. Called from <see cref="AddVoiceFromDisk"/>
    /// and <see cref="ReloadVoiceFromDisk"/> so the new voice's options are
    /// instant.
    ///
    /// WAV bytes are also written to persistent_data/tts_cache so the next
    /// app launch can hydrate the in-memory cache from disk without
    /// re-running Piper inference.
    /// </summary>
    private async Task PreBakeForVoice(TTSVoiceEntry entry)
    {
        if (entry == null || entry.isRemote) return;

        string cacheDir = Path.Combine(Application.persistentDataPath, "tts_cache");
        try { Directory.CreateDirectory(cacheDir); }
        catch { return; }

        foreach (string lang in VoiceLanguages(entry))
        {
            string text = ExternalTools.LangManager.L.Get(lang, ChoiceTextKey);
            // Strings starting with "[[" are skipped, so a localization placeholder is never
            // synthesized.
            if (string.IsNullOrEmpty(text) || text.StartsWith("[[")) continue;

            string memKey = entry.id + "|" + lang + "|" + text;
            if (_clipCache.ContainsKey(memKey)) continue;

            // The file name is id, language and an 8-hex text hash. Changing the localized choice
            // text changes the hash, so old WAV files are never read again.
            string diskPath = Path.Combine(cacheDir, entry.id + "_" + lang + "_" + ShortHash(text) + ".wav");

            // Try disk first.
            if (File.Exists(diskPath))
            {
                try
                {
                    // A disk hit fills only the memory cache. The file remains the persistent copy
                    // and is not rewritten.
                    AudioClip loaded = WavSerializer.Read(diskPath, entry.id + "_" + lang);
                    StoreInCache(memKey, loaded);
                    continue;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[TTS] cached WAV unreadable, regenerating: " + ex.Message);
                }
            }

            AudioClip clip;
            try { clip = await StartSynthesis(entry, text, lang); }
            catch (Exception ex)
            {
                Debug.LogWarning("[TTS] PreBakeForVoice synth failed for " + entry.id + "/" + lang + ": " + ex.Message);
                continue;
            }
            if (clip == null) continue;

            StoreInCache(memKey, clip);
            try { WavSerializer.Write(clip, diskPath); }
            catch (Exception ex) { Debug.LogWarning("[TTS] PreBakeForVoice WAV write failed: " + ex.Message); }

            Debug.Log($"[TTS] Pre-baked {entry.id}/{lang} ({clip.length:0.00}s)");
            // Yields between voice-language pairs so a long pre-bake does not occupy one frame.
            await Task.Yield();
        }
    }

    /// <summary>
    /// 8-hex SHA1 prefix of <paramref name="s"/>. Stable across builds and
    /// Unity versions (unlike <see cref="string.GetHashCode"/>, which is
    /// randomized per process).
    /// </summary>
    private static string ShortHash(string s)
    {
        using (var sha = SHA1.Create())
        {
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
            StringBuilder sb = new StringBuilder(8);
            // Four bytes give eight hex characters, so collisions are possible but only within one
            // voice and language.
            for (int i = 0; i < 4; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }
    }

    private async Task PreBakeChoiceText()
    {
        string cacheDir = Path.Combine(Application.persistentDataPath, "tts_cache");
        try { Directory.CreateDirectory(cacheDir); }
        catch (Exception ex) { Debug.LogWarning("[TTS] cacheDir create failed: " + ex.Message); return; }

        for (int i = 0; i < _voices.Count; i++)
        {
            TTSVoiceEntry entry = _voices[i];
            if (entry == null || !HasVoiceData(entry) || entry.isRemote) continue;

            foreach (string lang in VoiceLanguages(entry))
            {
                // The language comes from the voice, not the UI. The key only matches SpeakEnum's
                // key when the current UI language tag equals the voice's language.
                string text = ExternalTools.LangManager.L.Get(lang, ChoiceTextKey);
                if (string.IsNullOrEmpty(text) || text.StartsWith("[[")) continue;

                // Memory cache hit — already pre-baked this session.
                string memKey = entry.id + "|" + lang + "|" + text;
                if (_clipCache.ContainsKey(memKey)) continue;

                string diskPath = Path.Combine(cacheDir, entry.id + "_" + lang + "_" + ShortHash(text) + ".wav");

                // Disk cache hit — load WAV into memory cache without invoking
                // the synthesizer. Skips the Piper pass on every launch;
                // same content + same voice → same audio.
                if (File.Exists(diskPath))
                {
                    try
                    {
                        AudioClip loaded = WavSerializer.Read(diskPath, entry.id + "_" + lang);
                        StoreInCache(memKey, loaded);
                        Debug.Log($"[TTS] Loaded cached WAV {entry.id}/{lang}");
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[TTS] cached WAV unreadable, regenerating: " + ex.Message);
                        // fall through to re-synthesis
                    }
                }

                AudioClip clip;
                try { clip = await StartSynthesis(entry, text, lang); }
                catch (Exception ex)
                {
                    Debug.LogWarning("[TTS] PreBake synth failed for " + entry.id + "/" + lang + ": " + ex.Message);
                    continue;
                }
                if (clip == null) continue;

                StoreInCache(memKey, clip);

                // Persist so the next launch can load from disk.
                try { WavSerializer.Write(clip, diskPath); }
                catch (Exception ex) { Debug.LogWarning("[TTS] PreBake WAV write failed for " + entry.id + "/" + lang + ": " + ex.Message); }

                Debug.Log($"[TTS] Pre-baked {entry.id}/{lang} ({clip.length:0.00}s)");

                // Yield between syntheses so we don't hog the main thread.
                await Task.Yield();
            }
        }
    }

    /// <summary>
    /// The languages each pre-baked voice should cover: the voice's own
    /// language for Piper and Kokoro voices ("en" when unknown), otherwise
    /// every language in <see cref="PlayableLanguages"/>.
    /// </summary>
    private static IEnumerable<string> VoiceLanguages(TTSVoiceEntry entry)
    {
        if (entry.backend == TTSBackend.Piper)
        {
            string primary = entry.piperVoice != null ? entry.piperVoice.languageCode : null;
            // A Piper or Kokoro voice with no language code is pre-baked for "en".
            yield return string.IsNullOrEmpty(primary) ? "en" : primary.ToLowerInvariant();
        }
        else if (entry.backend == TTSBackend.Kokoro)
        {
            string primary = entry.kokoroVoice != null ? entry.kokoroVoice.languageCode : null;
            yield return string.IsNullOrEmpty(primary) ? "en" : primary.ToLowerInvariant();
        }
        else
        {
            // Only remote voices reach this branch, and both pre-bake methods skip remote voices,
            // so these languages are currently never used for pre-baking.
            for (int i = 0; i < PlayableLanguages.Length; i++) yield return PlayableLanguages[i];
        }
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
        // Flushes pending Edge MP3 cache writes before the service goes away. The in-memory clips
        // are only dereferenced, not destroyed.
        _edgeCache?.Flush();
        _clipCache.Clear();
        _cacheOrder.Clear();
    }

    /// <summary>
    /// Maps LangManager's current language to a short tag used in the cache
    /// key. Falls back to the configured ISO 639-1 tag, then "en".
    /// </summary>
    private static string GetCurrentLanguageTag()
    {
        var current = ExternalTools.LangManager.L.CurrentLanguage;
        if (current == null) return "en";

        // Russian returns "fr", so cache keys built under Russian share the French entries.
        if (current.m_eLang == SystemLanguage.Russian) return "fr";
        string iso = current.m_sLanguageISO6391;
        return string.IsNullOrEmpty(iso) ? "en" : iso.ToLowerInvariant();
    }
}
