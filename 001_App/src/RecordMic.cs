/*
 * Records microphone audio into a fixed-length clip, then cuts it down to the captured samples and
 * normalizes it. The resulting clip can be replayed, saved as a 16-bit PCM WAV, or replaced by a
 * test tone. StartRecording runs a coroutine: AcquireAudio pauses the AudioListener and holds the
 * noise detector, the coroutine waits for the device to settle, starts capture and confirms it
 * began. StopRecording reads the capture position, ends the device, undoes the hold through
 * ReleaseAudio and builds the final clip. Play trims silence and holds the noise detector for the
 * clip's length, and a coroutine releases it afterwards. The flags _starting, isRecording and
 * _audioHeld stop starts and releases from doubling up, and OnDisable ends any capture, pending
 * start or playback hold.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using App.Managers;
using App.Tools;
using UnityEngine;

public class RecordMic : MonoBehaviour
{
    /// <summary>
    /// Subfolder under Application.persistentDataPath where SaveWav writes its .wav files; SaveWav
    /// creates it if it is missing.
    /// </summary>
    public const String RECORDED_WAVES_FOLDER = "RecordedWaves";

    /// <summary>
    /// Awake overwrites this with the first listed device when any exist. A null or empty name
    /// means the default device, and the start coroutine then skips both IsRecording waits.
    /// </summary>
    public String deviceName;
    [Header("Recording")]
    public Int32 lengthSec = 10;
    /// <summary>
    /// Requested capture rate only; every later step reads the frequency back from the clip itself.
    /// </summary>
    public Int32 sampleRate = 44100;
    /// <summary>
    /// When true, the raw capture buffer is looped through audioSource while recording continues.
    /// </summary>
    public Boolean playWhileRecording = false;

    [Header("Runtime")]
    public AudioSource audioSource;

    /// <summary>
    /// Holds the raw Microphone.Start buffer during capture. StopRecording replaces it with the
    /// trimmed, normalized clip, which Play and SaveWav read.
    /// </summary>
    private AudioClip     recordedClip = null;
    private Boolean       isRecording  = false;
    /// <summary>
    /// Set from the start of the coroutine until capture is confirmed or cancelled; StartRecording
    /// refuses to launch a second routine while it is set.
    /// </summary>
    private Boolean       _starting    = false;
    /// <summary>
    /// True while AcquireAudio's listener pause and recording hold are in effect, so ReleaseAudio
    /// undoes them exactly once.
    /// </summary>
    private Boolean       _audioHeld   = false;
    private Coroutine     _startRoutine;
    /// <summary>
    /// Non-null while a playback hold on the noise detector is outstanding; OnDisable and a second
    /// Play use it to release that hold.
    /// </summary>
    private Coroutine     _releaseHoldRoutine;

    private void Awake()
    {
        // Falls back to an AudioSource on the same GameObject when none is assigned in the
        // Inspector.
        if (!audioSource) { audioSource = GetComponent<AudioSource>(); }

        var devices = Microphone.devices;

        if (devices is { Length: > 0 })
        {
            foreach (var mic in devices)
            {
                Debug.Log($"Mic device: {mic}");
            }
            deviceName = devices[0];
        }
    }

    /// <summary>
    /// deactivate microphone when change scene.
    /// </summary>
    private void OnDisable()
    {
        if (isRecording)
        {
            // Ends a confirmed capture; the recorded data is discarded because StopRecording's
            // trimming is skipped.
            Microphone.End(deviceName);
            isRecording = false;
        }
        // Also covers a capture that had fully started, since its _audioHeld hold is only released
        // by StopRecording or here.
        CancelPendingStart();
        // Release the hold we left on NoiseDetector (or it stays off for the whole session).
        if (_releaseHoldRoutine != null)
        {
            StopCoroutine(_releaseHoldRoutine);
            _releaseHoldRoutine = null;
            AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
        }
    }

    [ContextMenu("Start Recording")]
    public void StartRecording()
    {
        // A start already in flight is ignored rather than restarted.
        if (isRecording || _starting) { return; }
        _startRoutine = StartCoroutine(StartRecordingEnum());
    }

    private IEnumerator StartRecordingEnum()
    {
        _starting = true;
        // Audio is held before any Microphone call so both waits below happen with the listener
        // already paused.
        AcquireAudio();

        // Every Microphone call must happen on a settled frame — never immediately after a
        // route change (mixer pause / listener pause / speaker route).
        float deadline;
        // If a previous capture on this device is still running, wait up to 1 s of real time, one
        // frame per yield; real time makes the wait independent of Time.timeScale.
        if (!String.IsNullOrEmpty(deviceName))
        {
            deadline = Time.realtimeSinceStartup + 1.0f;
            while (Microphone.IsRecording(deviceName) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
        }

        // Non-looping, so the buffer holds lengthSec × sampleRate frames, e.g. 10 × 44100 = 441000
        // per channel.
        recordedClip = Microphone.Start(deviceName, loop: false, lengthSec, sampleRate);
        IOSAudioSession.RouteToSpeaker();

        if (!String.IsNullOrEmpty(deviceName))
        {
            deadline = Time.realtimeSinceStartup + 1.0f; // device may take a beat to open
            while (!Microphone.IsRecording(deviceName) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
        }

        // Success needs a clip and, for a named device, a device that reports recording; with no
        // device name only the clip is checked.
        Boolean started = recordedClip != null &&
                          (String.IsNullOrEmpty(deviceName) || Microphone.IsRecording(deviceName));
        if (!started)
        {
            Debug.LogWarning($"[RecordMic] Microphone did not start (device='{deviceName}')");
            // Cleared first so CancelPendingStart does not stop this routine, which ends itself
            // with yield break; CancelPendingStart then ends the device, clears _starting and
            // releases the audio hold.
            _startRoutine = null;
            CancelPendingStart();
            yield break;
        }

        isRecording = true;
        _starting = false;
        _startRoutine = null;
        Debug.Log($"[RecordMic] StartRecording — device='{deviceName}' isRecording={(!String.IsNullOrEmpty(deviceName) && Microphone.IsRecording(deviceName))}");

        // The live loop plays the whole fixed-length buffer; StopRecording later swaps in the
        // trimmed clip.
        if (playWhileRecording && audioSource)
        {
            audioSource.loop = true;
            audioSource.clip = recordedClip;
            StartCoroutine(PlayWhenReady());
        }
    }

    private IEnumerator PlayWhenReady()
    {
        // Waits until the device has written at least one sample so playback does not begin on an
        // empty buffer.
        while (Microphone.GetPosition(deviceName) <= 0)
        {
            yield return null;
        }
        audioSource.Play();
    }
    
    [ContextMenu("Stop Recording")]
    public void StopRecording()
    {
        // A start may still be pending in the coroutine; cancelling it ends the device and
        // releases the audio hold.
        if (!isRecording)
        {
            CancelPendingStart();
            return;
        }

        // Position is counted in frames per channel, not in interleaved values.
        var pos = Microphone.GetPosition(deviceName); // samples captured (count)
        // A non-looping capture that ran its full length has stopped on its own and reports 0.
        if (pos <= 0 && recordedClip && !Microphone.IsRecording(deviceName)) { pos = recordedClip.samples; }
        // The device is ended after reading the position, because the position is needed for
        // trimming.
        Microphone.End(deviceName);
        isRecording = false;
        ReleaseAudio();
        Debug.Log($"[RecordMic] StopRecording — pos={pos} clip={(recordedClip != null ? $"{recordedClip.frequency}Hz x{recordedClip.channels}" : "null")}");

        // Example: a 10 s buffer at 44100 Hz stopped after 2.5 s gives pos = 110250, so only the
        // first 110250 × channels values are kept.
        if (pos > 0 && recordedClip)
        {
            // IMPORTANT: to make a clean clip, do NOT replay into AudioSource.
            // To work with recorded clip correctly, copy only recorded samples to a new clip.
            var raw = new float[recordedClip.samples * recordedClip.channels];
            // GetData fills interleaved values, so the array is sized samples × channels.
            recordedClip.GetData(raw, 0);

            var trimmed = new float[pos * recordedClip.channels];
            Array.Copy(raw, trimmed, trimmed.Length);

            // Create a new clip with only valid vectors.
            var clip = AudioClip.Create(
                name:        "Recorded_" + DateTime.Now.ToString("HHmmss"), 
                lengthSamples: pos,
                channels:    recordedClip.channels, 
                frequency:   recordedClip.frequency,
                stream:      false);

            // The trimmed clip holds exactly pos frames, matching lengthSample.
            clip.SetData(trimmed, 0);
            
            // Normalize returns a new "_norm" clip, or the same clip if it is silent.
            recordedClip = Normalize(clip);
            
            if (audioSource)
            {
                // Stops any live-loop playback and installs the final clip without starting it.
                audioSource.Stop();
                audioSource.loop = false;
                audioSource.clip = recordedClip;
            }

            Debug.Log(
                $"[RecordMic] Recording stopped — length={recordedClip.length:0.00}s peak={MeasurePeak(recordedClip):0.0000}");
        }
        else
        {
            Debug.LogWarning($"[RecordMic] Nothing recorded (pos={pos}).");
        }
    }

    [ContextMenu("Play")]
    public void Play()
    {
        if (!recordedClip)
        {
            Debug.LogWarning("No recorded clip.");
            return;
        }
        // The AudioSource is looked up again here, since the Inspector reference may be empty.
        if (!audioSource) { audioSource = GetComponent<AudioSource>(); }
        if (!audioSource)
        {
            Debug.LogError("No AudioSource found.");
            return;
        }
        
        // Forces 2D, full-volume, unmuted, one-shot playback whatever state the source was left
        // in.
        audioSource.spatialBlend = 0f;
        audioSource.volume       = 1f;
        audioSource.mute         = false;
        audioSource.loop         = false;

        // TrimSilence builds a new clip on each call and leaves recordedClip untouched, so every
        // Play trims again.
        var preparedClip = TrimSilence(recordedClip);
        var peak         = MeasurePeak(preparedClip);

        audioSource.Stop();
        audioSource.clip = preparedClip;

        // Restart a playback window: cancel any previous one (Play pressed twice).
        if (_releaseHoldRoutine != null)
        {
            StopCoroutine(_releaseHoldRoutine);
            AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
            _releaseHoldRoutine = null;
        }
        // Keep NoiseDetector off for the clip so its IsMuted path (~1s at 0.85) doesn't
        // chop the beginning. PlaybackProcessor then drives the mixer from ToleranceMeter.
        AppManager.instance?.noiseDetector?.HoldForPlayback();
        audioSource.Play();
        // The release timer runs for the trimmed clip's length.
        _releaseHoldRoutine = StartCoroutine(ReleaseHoldAfterEnum(preparedClip.length));

        Debug.Log($"[RecordMic] Play — peak={peak:0.0000} isPlaying={audioSource.isPlaying} clipLen={preparedClip.length:0.00}s listenerPause={AudioListener.pause} group={(audioSource.outputAudioMixerGroup != null ? audioSource.outputAudioMixerGroup.name : "none")}");
    }

    // NoiseDetector never calls Evaluate() while we hold it, so it can't release for us.
    private IEnumerator ReleaseHoldAfterEnum(Single clipLength)
    {
        // WaitForSeconds uses scaled time, so the hold lasts longer or shorter than the clip if
        // Time.timeScale is not 1.
        yield return new WaitForSeconds(clipLength);
        AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
        _releaseHoldRoutine = null;
    }

    private void AcquireAudio()
    {
        // Returns early if the hold is already in place, so calling it again leaves a single hold.
        if (_audioHeld) { return; }
        _audioHeld = true;
        // Matches DetectionProcessor: NoiseDetector off for the session; level comes from
        // ToleranceMeter after ProcessAudioSample. Without this, IsMuted leaks into the
        // clip (raw samples × mixer 0.85) while the meter still reports the mic level.
        AppManager.instance?.noiseDetector?.HoldForRecording();
        // Pausing the listener silences AudioSources that do not ignore listener pause for the
        // length of the capture.
        AudioListener.pause = true;
    }

    private void ReleaseAudio()
    {
        // Returns early when nothing is held, so StopRecording, CancelPendingStart and OnDisable
        // can all call it.
        if (!_audioHeld) { return; }
        _audioHeld = false;
        AudioListener.pause = false;
        // The recording hold is ended through the same release call that Play's timer uses.
        AppManager.instance?.noiseDetector?.ReleasePlaybackHold();
    }

    private void CancelPendingStart()
    {
        if (_startRoutine != null)
        {
            // Only non-null while the start coroutine has not yet confirmed or failed.
            StopCoroutine(_startRoutine);
            _startRoutine = null;
        }
        _starting = false;
        if (!String.IsNullOrEmpty(deviceName))
        {
            // Ends the named device even if capture never began; an empty name skips this.
            Microphone.End(deviceName);
        }
        ReleaseAudio();
    }

    // call this method to find first audible sample in recordedclip.
    private Int32 FindFirstAudibleSample(AudioClip clip, Single threshold = 0.001f)
    {
        // Works on interleaved values, so the returned index counts values, not frames; it returns
        // total when nothing reaches the threshold.
        var total = clip.samples * clip.channels;
        var data  = new Single[total];
        clip.GetData(data, 0);
        
        Int32 i = 0;
        while (i < total)
        {
            if (Mathf.Abs(data[i]) >= threshold)
                break;
            i++;
        }

        return i;
    }

    // call this method amek sure recorded clip is silent or there is sound in it.
    private Boolean HasAudibleContent(AudioClip clip, Single minPeak = 0.005f)
    {
        // Caps the scan at 44100 interleaved values, or fewer for a shorter clip.
        var sampleCount = Math.Min(clip.samples * clip.channels, 44100); // scan first second
        var data      = new Single[sampleCount];
        clip.GetData(data, 0);

        var maxPeak = 0f;
        for (var i = 0; i < sampleCount; i++)
            maxPeak = Mathf.Max(maxPeak, Mathf.Abs(data[i]));

        Debug.Log($"Peak: {maxPeak:0.0000}");
        return maxPeak >= minPeak;
    }

    /// <summary>
    /// With no arguments the file takes the clip's name, e.g. "Recorded_&lt;time&gt;_norm.wav"; a
    /// non-empty filename overrides name. File.WriteAllBytes replaces an existing file of the same
    /// name.
    /// </summary>
    [ContextMenu("Save WAV")]
    public void SaveWav(String name = null, String filename = null)
    {
        if (!recordedClip)
        {
            Debug.LogWarning("No clip to save.");
            return;
        }

        var dir = Path.Combine(Application.persistentDataPath, RECORDED_WAVES_FOLDER);
        if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }

        if (String.IsNullOrEmpty(name))
        {
            name = recordedClip.name;
        }

        var path = Path.Combine(dir, (String.IsNullOrEmpty(filename) ? name : filename) + ".wav");
        File.WriteAllBytes(path, AudioClipToWav(recordedClip));
    }

    [ContextMenu("Test Tone 440Hz (1s)")]
    public void TestTone()
    {
        // This local hides the sampleRate field, so the tone is always one second of mono audio at
        // 44100 Hz and amplitude 0.5.
        Int32 sampleRate = 44100;
        Int32 totalSamples = sampleRate;
        var clip = AudioClip.Create("Tone440", totalSamples, 1, sampleRate, false);
        var samples = new Single[totalSamples];
        const Single dur = 2764.6016f;
        
        for (var i = 0; i < totalSamples; i++)
            samples[i] = Mathf.Sin(dur * i / sampleRate) * 0.5f;

        clip.SetData(samples, 0);
        // For a sine of amplitude 0.5 this logs peak ≈ 0.5000 and rms ≈ 0.3536, about -9.0 dBFS.
        LogPeak(clip, "Tone");

        if (!audioSource) { audioSource = GetComponent<AudioSource>(); }
        audioSource.spatialBlend = 0f;
        audioSource.clip = clip;
        audioSource.Play();
        Debug.Log("Played 440 Hz test tone.");
    }

    private void LogPeak(AudioClip clip, String label, Int32 sampleCheck = 44100)
    {
        if (!clip) { Debug.LogWarning($"{label}: null clip"); return; }
        // Scans at most sampleCheck interleaved values from the start.
        var total = Mathf.Min(sampleCheck, clip.samples * clip.channels);
        var data  = new Single[total];
        clip.GetData(data, 0);
        var peak = 0f; Double sumsq = 0;
        for (var i = 0; i < total; i++)
        {
            var v = Mathf.Abs(data[i]);
            peak  = Mathf.Max(peak, v);
            sumsq += v * v;
        }
        var rms = Math.Sqrt(sumsq / total);
        // RMS is floored at 1e-7 before the log, so silence reads as -140 dBFS instead of negative
        // infinity.
        var dBFS = (Single)(20f * Math.Log10(Mathf.Max(1e-7f, (Single)rms)));
        Debug.Log($"{label}: peak={peak:0.0000}, rms={rms:0.0000} ({dBFS:0.0} dBFS)");
    }

    // ---------------------- Helpers ----------------------
    
    private Single MeasurePeak(AudioClip clip, Int32 maxSamplesToScan = -1)
    {
        if (!clip) return 0f;
        var total = clip.samples * clip.channels;
        // A zero or negative limit means the whole clip is scanned.
        var count = maxSamplesToScan > 0
            ? Mathf.Min(maxSamplesToScan, total)
            : total;
        var data = new Single[count];
        clip.GetData(data, 0);
        
        var peak = 0f;
        for (var i = 0; i < count; i++)
            peak = Mathf.Max(peak, Mathf.Abs(data[i]));

        return peak;
    }

    private AudioClip TrimSilence(AudioClip src, Single threshold = 0.001f)
    {
        var total = src.samples * src.channels;
        var data  = new Single[total];
        src.GetData(data, 0);

        // a moves forward past quiet values and b moves back from the end without crossing a. In
        // an all-quiet clip a reaches total and b stays at total − 1, giving length 0.
        Int32 a = 0, b = total - 1;
        while (a < total && Mathf.Abs(data[a]) < threshold) a++;
        while (b > a && Mathf.Abs(data[b]) < threshold) b--;

        // Example: 1000 mono values with the first loud one at 100 and the last at 899 give length
        // 800.
        var length = Mathf.Max(0, (b - a + 1));
        if (length <= 0)
        {
            Debug.LogWarning("TrimSilence: all silence.");
            return src;
        }

        var trimmed = new Single[length];
        Array.Copy(data, a, trimmed, 0, length);

        // Integer division gives whole frames for AudioClip.Create.
        Int32 samples = length / src.channels;
        var clip = AudioClip.Create(src.name + "_trim", samples, src.channels, src.frequency, false);
        clip.SetData(trimmed, 0);

        // Seconds removed from the head, e.g. a = 4410 in a mono 44100 Hz clip gives 0.100 s.
        var leftTrim = a / (Single)src.channels / src.frequency;
        var rightTrim = (total - 1 - b) / (Single)src.channels / src.frequency;
        Debug.Log($"TrimSilence -{leftTrim:0.000}s head, -{rightTrim:0.000}s tail");

        return clip;
    }

    // Convert AudioClip (Single Vector -1f Vector 1f) to PCM16 WAV
    private byte[] AudioClipToWav(AudioClip clip)
    {
        var samples = new Single[clip.samples * clip.channels];
        clip.GetData(samples, 0);
        var pcm = new byte[samples.Length * 2];

        Int32 p = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            // Scales by 32767 and clamps out-of-range floats; -1 maps to -32767. Each value is
            // then written low byte first, as little-endian PCM needs.
            var vector = (short)Mathf.Clamp(samples[i] * short.MaxValue, short.MinValue, short.MaxValue);
            pcm[p++] = (Byte)(vector & 0xFF);
            pcm[p++] = (Byte)((vector >> 8) & 0xFF);
        }
        // Example: 1 s mono at 44100 Hz gives 88200 data bytes, byteRate 88200, blockAlign 2,
        // chunkSize 88236 and a 88244-byte file.
        var byteRate    = clip.frequency * clip.channels * 2;
        var blockAlign  = clip.channels * 2;
        var dataSize    = pcm.Length;
        var chunkSize   = 36 + dataSize;

        // 44 bytes is the fixed RIFF/WAVE header written below; BinaryWriter writes its integers
        // little-endian.
        using var ms = new MemoryStream(44 + pcm.Length);
        using var bw = new BinaryWriter(ms);
        
        bw.Write(Encoding.ASCII.GetBytes("RIFF"));
        bw.Write(chunkSize);
        bw.Write(Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(Encoding.ASCII.GetBytes("fmt "));
        // fmt chunk size 16, format tag 1 (PCM), then channels, rate, byte rate, block align and
        // 16 bits per sample.
        bw.Write(16);
        bw.Write((Int16)1);
        bw.Write((Int16)clip.channels);
        bw.Write(clip.frequency);
        bw.Write(byteRate);
        bw.Write((Int16)blockAlign);
        bw.Write((Int16)16);
        bw.Write(Encoding.ASCII.GetBytes("data"));
        bw.Write(dataSize);
        bw.Write(pcm);

        return ms.ToArray();
    }

    private AudioClip Normalize(AudioClip src, Single targetPeak = 0.95f)
    {
        var data = new Single[src.samples * src.channels];
        src.GetData(data, 0);
        var peak = 0f;
        for (var i = 0; i < data.Length; i++)
            peak = Mathf.Max(peak, Mathf.Abs(data[i]));
        // Below 1e-7 the clip is treated as silent and returned unchanged, which avoids dividing
        // by a near-zero peak.
        if (peak < 1e-7f) { Debug.LogWarning("Normalize: silent"); return src; }
        // Example: peak 0.19 gives gain 5.00, so every value is multiplied by 5 and the new peak
        // is 0.95.
        var gain = targetPeak / peak;
        for (var i = 0; i < data.Length; i++) data[i] *= gain;
        var clip = AudioClip.Create(src.name + "_norm", src.samples, src.channels, src.frequency, false);
        clip.SetData(data, 0);
        Debug.Log($"Normalized by x{gain:0.00} (old peak={peak:0.000})");
        return clip;
    }
}
