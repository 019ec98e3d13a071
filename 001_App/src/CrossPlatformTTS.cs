/*
 * Speaks text by posting it to a configurable cloud endpoint and playing the returned MP3 through
 * one AudioSource. Speak starts the SpeakCloud coroutine, which first looks for a cached file
 * named after a hash of the text, locale, pitch and rate; on a hit it goes straight to PlayLocal.
 * On a miss it sends a JSON payload, writes the response bytes to the cache when caching is
 * enabled, and hands them to PlayBytes, which writes them to a file and plays that file through
 * PlayLocal. Awake must run before any playback because it guarantees audioSource is set.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using ExternalTools;
using System.Collections.Concurrent;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

public class CrossPlatformTTS : MonoBehaviour
{
    [Header("Default voice settings")]
    [Tooltip("Ex: fr-FR, en-US, de-DE...")]
    public string defaultLocale = "fr-FR";
    /// <summary>
    /// The Range attribute only limits the Inspector slider; values passed to Speak from code are
    /// forwarded to the payload without clamping.
    /// </summary>
    [Range(0.5f, 2f)] public float defaultPitch = 1f;
    [Range(0.5f, 2f)] public float defaultRate = 1f;

    [Tooltip("Endpoint de ton service TTS (ex: Azure/GCP/Polly ou ton proxy).")]
    public string cloudApiUrl = "https://example.com/tts";
    [Tooltip("Optionnel: jeton Bearer/clé API")]
    public string cloudAuthBearer = "";
    [Tooltip("Si vrai, on met en cache les fichiers TTS localement (rejoue instantanément).")]
    public bool enableCache = true;
    [Header("Cloud fallback")]
    public bool forceCloudOnMobile = false;

    [Header("Audio")]
    public AudioSource audioSource;
    [Tooltip(
            "Optional output mixer group — applied to audioSource on Awake when set.")]
    public UnityEngine.Audio.AudioMixerGroup audioMixerGroup;

    /// <summary>
    /// JsonUtility uses these field names as the JSON keys of the request body, so renaming a field
    /// changes what the endpoint receives.
    /// </summary>
    [Serializable]
    private class CloudPayload
    {
        public string input;
        public string voice;
        public float pitch;
        public float rate;
        public string format;
    }

    private void Awake()
    {
        // A sibling AudioSource is reused before one is added, so this step never stacks a second
        // source on the object.
        if (!audioSource)
        {
            audioSource = gameObject.GetComponent<AudioSource>();
            if (!audioSource)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
            }
        }
        if (audioMixerGroup != null) audioSource.outputAudioMixerGroup = audioMixerGroup;
        App.Managers.AudioVolumes.Bind(audioSource, App.Managers.AudioVolumes.Channel.Voice);
    }

    IEnumerator Start()
    {
        yield return null;
    }

    public void Speak(string text)
    {
        Speak(text, defaultLocale, defaultPitch, defaultRate);
    }

    public void Speak(string text, string locale, float pitch, float rate)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Each call runs its own coroutine, and each one ends by assigning audioSource.clip, so
        // when calls overlap the one that finishes last is the one heard.
        StartCoroutine(SpeakCloud(text, locale, pitch, rate));
    }

    public void Stop()
    {
        // This only halts current playback; a request or load that is still running will start its
        // clip when it completes.
        if (audioSource && audioSource.isPlaying) audioSource.Stop();
    }

    IEnumerator SpeakCloud(string text, string locale, float pitch, float rate)
    {
        string cachePath = null;
        if (enableCache)
        {
            // Clé de cache stable: hash(text + options)
            var hashKey = Hash($"{text}|{locale}|{pitch}|{rate}");
            // The hex hash names the file, so the same text and settings replay from disk in a
            // later session without a request, while any change in pitch or rate produces a
            // different file.
            cachePath = Path.Combine(Application.persistentDataPath, hashKey + ".mp3");
            if (File.Exists(cachePath))
            {
                yield return PlayLocal(cachePath);
                yield break;
            }
        }

        // Construit la requête cloud
        // Ici on suppose un JSON body { input, voice, pitch, rate, format }
        var payload = new CloudPayload
        {
            input = text,
            voice = locale,
            pitch = pitch,
            rate = rate,
            format = "mp3"
        };
        string json = JsonUtility.ToJson(payload);

        using (UnityWebRequest req = new UnityWebRequest(cloudApiUrl, "POST"))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
            req.uploadHandler = new UploadHandlerRaw(bodyRaw);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            if (!string.IsNullOrEmpty(cloudAuthBearer))
                req.SetRequestHeader("Authorization", "Bearer " + cloudAuthBearer);

            yield return req.SendWebRequest();

            // On any non-success result the coroutine logs the response code and error and ends
            // without playing anything.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"Cloud TTS error: {req.responseCode} {req.error}");
                yield break;
            }

            byte[] audio = req.downloadHandler.data;

            if (audio == null || audio.Length == 0)
            {
                Debug.LogError("Cloud TTS returned empty audio.");
                yield break;
            }

            if (enableCache && !string.IsNullOrEmpty(cachePath))
                File.WriteAllBytes(cachePath, audio);

            yield return PlayBytes(audio, isMp3: true, cachePathIfAny: cachePath);
        }
    }
    IEnumerator PlayLocal(string path)
    {
        using (var uwr = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.MPEG))
        {
            yield return uwr.SendWebRequest();
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError(uwr.error);
                yield break;
            }
            var clip = DownloadHandlerAudioClip.GetContent(uwr);
            audioSource.clip = clip;
            audioSource.Play();
        }
    }
    /// <summary>
    /// Without a cache path, the bytes go to a new GUID-named file in temporaryCachePath, and isMp3
    /// only chooses that file's extension.
    /// </summary>
    IEnumerator PlayBytes(byte[] audio, bool isMp3, string cachePathIfAny)
    {
        // Unity chargera MP3 via fichier; on écrit temporairement
        string tmp = cachePathIfAny ?? Path.Combine(Application.temporaryCachePath,
            Guid.NewGuid().ToString() + (isMp3 ? ".mp3" : ".wav"));
        File.WriteAllBytes(tmp, audio);
        yield return PlayLocal(tmp);
    }

    static string Hash(string s)
    {
        using (var md5 = MD5.Create())
        {
            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
            var sb = new StringBuilder();
            // Each byte becomes two lowercase hex digits (for example, 10 becomes "0a"), so the
            // 16-byte MD5 digest yields a 32-character key.
            foreach (var b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
