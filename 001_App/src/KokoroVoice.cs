/*
 * Describes a Kokoro voice as a set of file paths. CreateFromDisk checks that the model, voices
 * and tokens files and the espeak data directory exist, then builds an instance that exposes those
 * paths through read-only properties. Nothing is loaded into memory here.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// ScriptableObject describing a voice on disk. Carries only the paths to the
/// voice files (model.onnx / voices.bin / tokens.txt / espeak-ng-data/) — no
/// in-memory model.
/// </summary>
public class KokoroVoice : ScriptableObject
{
    public string id           => _id;
    public string languageCode => _languageCode;

    public string modelPath     => _modelPath;
    public string voicesBinPath => _voicesBinPath;
    public string tokensPath    => _tokensPath;
    public string espeakDataDir => _espeakDataDir;

    /// <summary>
    /// These fields are NonSerialized, so their values exist only on instances filled by
    /// CreateFromDisk and are not saved with an asset. An instance made any other way has null
    /// paths and languageCode "en".
    /// </summary>
    [NonSerialized] string _id;
    [NonSerialized] string _languageCode = "en";
    [NonSerialized] string _modelPath;
    [NonSerialized] string _voicesBinPath;
    [NonSerialized] string _tokensPath;
    [NonSerialized] string _espeakDataDir;

    /// <summary>
    /// Editor/runtime factory. Throws if any required file is missing.
    /// `languageCode` defaults to "en".
    /// </summary>
    public static KokoroVoice CreateFromDisk(
        string modelPath,
        string voicesBinPath,
        string tokensPath,
        string espeakDataDir,
        string languageCode,
        string id)
    {
        // Checks run in the order model, voices, tokens, espeak directory, then id. The first
        // failure throws, so an error reports only the first problem found.
        if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
            throw new FileNotFoundException("KokoroVoice: model.onnx missing", modelPath);
        if (string.IsNullOrEmpty(voicesBinPath) || !File.Exists(voicesBinPath))
            throw new FileNotFoundException("KokoroVoice: voices.bin missing", voicesBinPath);
        if (string.IsNullOrEmpty(tokensPath) || !File.Exists(tokensPath))
            throw new FileNotFoundException("KokoroVoice: tokens.txt missing", tokensPath);
        if (string.IsNullOrEmpty(espeakDataDir) || !Directory.Exists(espeakDataDir))
            throw new DirectoryNotFoundException("KokoroVoice: espeak-ng-data dir missing: " + espeakDataDir);
        if (string.IsNullOrEmpty(id))
            throw new ArgumentException("KokoroVoice: id required", nameof(id));

        var v = CreateInstance<KokoroVoice>();
        v._id           = id;
        v._modelPath    = modelPath;
        v._voicesBinPath = voicesBinPath;
        v._tokensPath   = tokensPath;
        v._espeakDataDir = espeakDataDir;
        // A null or empty languageCode falls back to "en". Any other value is lowercased
        // invariantly, so "FR" becomes "fr".
        v._languageCode = string.IsNullOrEmpty(languageCode) ? "en" : languageCode.ToLowerInvariant();
        // The Unity object name carries the id, so id "af" gives "KokoroVoice_af".
        v.name = "KokoroVoice_" + id;
        return v;
    }
}
