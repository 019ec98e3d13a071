using System;
using System.IO;
using SimpleOfflineTTS;
using UnityEngine;

/// <summary>
/// ScriptableObject describing a voice on disk. Carries only the path to the
/// ONNX model and the config JSON text — no in-memory session.
/// </summary>
public class PiperVoice : ScriptableObject
{
    public string id           => _id;
    public string languageCode => _languageCode;
    public string onnxPath     => _onnxPath;

    /// <summary>
    /// Without a config this is 0, not an error.
    /// </summary>
    public int numSpeakers => GetOrLoadConfig()?.num_speakers ?? 0;

    [NonSerialized] string _id;
    [NonSerialized] string _languageCode = "en";
    [NonSerialized] string _onnxPath;
    /// <summary>
    /// The raw JSON is held and parsed only on first use.
    /// </summary>
    [NonSerialized] string _configJson;
    [NonSerialized] PiperModelConfig _parsedConfig;

    /// <summary>
    /// Editor/runtime factory. Requires both files to exist on the filesystem.
    /// Throws if either file is missing.
    /// </summary>
    public static PiperVoice CreateFromDisk(string onnxPath, string configPath, string languageCode, string id)
    {
        if (string.IsNullOrEmpty(onnxPath) || !File.Exists(onnxPath))
            throw new FileNotFoundException("PiperVoice: onnx file missing", onnxPath);
        if (string.IsNullOrEmpty(configPath) || !File.Exists(configPath))
            throw new FileNotFoundException("PiperVoice: config file missing", configPath);
        if (string.IsNullOrEmpty(id))
            throw new ArgumentException("PiperVoice: id required", nameof(id));

        var v = CreateInstance<PiperVoice>();
        v._id           = id;
        v._onnxPath     = onnxPath;
        v._languageCode = string.IsNullOrEmpty(languageCode) ? "en" : languageCode.ToLowerInvariant();
        // The config is read at creation, so later edits to the file are not seen.
        v._configJson   = File.ReadAllText(configPath);
        v.name          = "PiperVoice_" + id;
        return v;
    }

    /// <summary>
    /// Lazy, memoized config accessor. Lets callers enumerate speakers
    /// (multi-speaker models) without touching the ONNX session.
    /// </summary>
    public PiperModelConfig GetOrLoadConfig()
    {
        // A failed or empty parse leaves null, and every call tries again.
        if (_parsedConfig != null) return _parsedConfig;
        if (!string.IsNullOrEmpty(_configJson))
            _parsedConfig = PiperModelConfig.LoadFromJson(_configJson);
        return _parsedConfig;
    }
}
