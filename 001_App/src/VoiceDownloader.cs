using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Downloads a voice's files into persistentDataPath/voices/ with
/// progress + SHA256 verification. Writes a local .meta.json containing the manifest
/// SHA256s so the catalog can later decide which voices need updating.
/// </summary>
public class VoiceDownloader
{
    private static string VoicesDir => Path.Combine(Application.persistentDataPath, "voices");

    public class Progress
    {
        public int currentFileIndex;
        public int totalFiles;
        public float currentFileFraction;    // [0..1]
        public float totalFraction;          // [0..1] across all files (size-weighted)
    }

    /// <summary>
    /// Download a voice. Returns true on success. The voice must list at least two
    /// files; they are downloaded in manifest order.
    /// </summary>
    public async Task<bool> DownloadAsync(VoiceCatalog.ManifestVoice voice,
                                          IProgress<Progress> progress,
                                          System.Threading.CancellationToken cancel)
    {
        // Remote engines (Edge) have no local download — the catalog already
        // marks them Downloaded. Just bump progress to 100% and return.
        if (voice != null && VoiceCatalog.IsRemoteEngine(VoiceCatalog.ResolveEngine(voice)))
        {
            progress?.Report(new Progress { currentFileIndex = 0, totalFiles = 0,
                                              currentFileFraction = 1f, totalFraction = 1f });
            await Task.Yield();
            return true;
        }

        if (voice?.files == null || voice.files.Length < 2)
        {
            Debug.LogError("[VoiceDownloader] voice has no files");
            return false;
        }

        if (!IsInsideVoicesDir(Path.Combine(VoicesDir, voice.id + ".meta.json")))
        {
            Debug.LogError($"[VoiceDownloader] invalid voice id: {voice.id}");
            return false;
        }

        try
        {
            Directory.CreateDirectory(VoicesDir);
        }
        catch (Exception e)
        {
            Debug.LogError($"[VoiceDownloader] mkdir failed: {e.Message}");
            return false;
        }

        long totalSize = 0;
        for (int i = 0; i < voice.files.Length; i++) totalSize += Math.Max(0, voice.files[i].size);
        long doneSize = 0;

        for (int i = 0; i < voice.files.Length; i++)
        {
            var f = voice.files[i];
            string localName = ResolveLocalName(voice.id, f.name);
            string destPath = Path.Combine(VoicesDir, localName);
            string tmpPath = destPath + ".tmp";

            if (!IsInsideVoicesDir(destPath))
            {
                Debug.LogError($"[VoiceDownloader] invalid file name: {f.name}");
                CleanupTmpFiles(voice.id);
                return false;
            }

            float baseFraction = totalSize > 0 ? (float)doneSize / totalSize : (float)i / voice.files.Length;
            int idx = i;

            if (!await DownloadFile(f, tmpPath, p =>
            {
                progress?.Report(new Progress
                {
                    currentFileIndex = idx,
                    totalFiles = voice.files.Length,
                    currentFileFraction = p,
                    totalFraction = baseFraction + p * (f.size > 0 && totalSize > 0 ? (float)f.size / totalSize : 1f / voice.files.Length)
                });
            }, cancel))
            {
                CleanupTmpFiles(voice.id);
                return false;
            }

            // Verify SHA256 against the manifest. Skip if the manifest didn't supply one
            // (defensive: a manifest without a hash disables verification for that file).
            if (!string.IsNullOrEmpty(f.sha256))
            {
                string actual = ComputeSha256Hex(tmpPath);
                string expected = NormalizeSha(f.sha256);
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                {
                    long tmpSize = -1;
                    try { tmpSize = new FileInfo(tmpPath).Length; } catch { }
                    Debug.LogError($"[VoiceDownloader] SHA256 mismatch for {f.name}\n" +
                                    $"  url={f.url}\n" +
                                    $"  expected={expected}\n" +
                                    $"  actual=  {actual}\n" +
                                    $"  size={tmpSize}B (manifest declared {f.size}B)");
                    CleanupTmpFiles(voice.id);
                    return false;
                }
            }

            // Atomic-ish move: replace any existing file.
            try
            {
                if (File.Exists(destPath)) File.Delete(destPath);
                File.Move(tmpPath, destPath);
            }
            catch (Exception e)
            {
                Debug.LogError($"[VoiceDownloader] finalize {destPath}: {e.Message}");
                CleanupTmpFiles(voice.id);
                return false;
            }

            doneSize += Math.Max(0, f.size);
        }

        // Archive file (espeak-ng-data.zip or .tar) — extract to {voiceId}.espeak-ng-data/
        // and remove the archive so the catalog probe sees a directory.
        try
        {
            ExtractEspeakIfNeeded(voice.id);
        }
        catch (Exception e)
        {
            Debug.LogError($"[VoiceDownloader] espeak extract failed: {e.Message}");
            return false;
        }

        // Write meta.json with the canonical SHA256 set so the catalog can diff against
        // the manifest later. The JSON is built by hand.
        try
        {
            string metaPath = Path.Combine(VoicesDir, voice.id + ".meta.json");
            string metaJson = BuildMetaJson(voice);
            File.WriteAllText(metaPath, metaJson);
        }
        catch (Exception e)
        {
            Debug.LogError($"[VoiceDownloader] meta write failed: {e.Message}");
            return false;
        }

        return true;
    }

    private static bool IsInsideVoicesDir(string path)
    {
        string baseDir = Path.GetFullPath(VoicesDir)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        return full.StartsWith(baseDir, StringComparison.Ordinal);
    }

    /// <summary>If the voice has an espeak-ng-data.zip (or .tar), extract it to a sibling
    /// directory (replacing any existing one) and delete the archive.</summary>
    private static void ExtractEspeakIfNeeded(string voiceId)
    {
        string zipPath = Path.Combine(VoicesDir, voiceId + ".espeak-ng-data.zip");
        string tarPath = Path.Combine(VoicesDir, voiceId + ".espeak-ng-data.tar");
        bool isTar = File.Exists(tarPath);
        if (isTar) zipPath = tarPath;
        if (!File.Exists(zipPath)) return; // not the multi-mode voice

        string extractedDir = Path.Combine(VoicesDir, voiceId + ".espeak-ng-data");
        if (Directory.Exists(extractedDir))
        {
            try { Directory.Delete(extractedDir, true); }
            catch (Exception e) { Debug.LogWarning($"[VoiceDownloader] wipe stale espeak dir: {e.Message}"); }
        }

        if (isTar) ExtractTar(zipPath, extractedDir);
        else System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractedDir);

        try { File.Delete(zipPath); } catch { /* non-fatal: catalog ignores it */ }
    }

    /// <summary>Extracts a tar archive: 512-byte headers, each followed by its data padded
    /// to 512 bytes. Folders and plain files are written, other entries skipped.</summary>
    private static void ExtractTar(string tarPath, string destDir)
    {
        byte[] header = new byte[512], buffer = new byte[81920];
        using (FileStream tar = File.OpenRead(tarPath))
        {
            // An all-zero header ends the archive.
            while (tar.Read(header, 0, 512) == 512 && header[0] != 0)
            {
                string prefix = TarField(header, 345, 155);
                string name = (prefix.Length > 0 ? prefix + "/" : "") + TarField(header, 0, 100);
                long size = Convert.ToInt64(TarField(header, 124, 12), 8);
                string path = Path.GetFullPath(Path.Combine(destDir, name));
                if (!IsInsideVoicesDir(path))
                    throw new IOException("tar entry outside the voices folder: " + name);
                char type = (char)header[156];
                if (type == '5') Directory.CreateDirectory(path);
                else if (type == '0' || type == '\0')
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (FileStream file = File.Create(path))
                    {
                        for (long left = size; left > 0; )
                        {
                            int read = tar.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                            if (read <= 0) throw new EndOfStreamException("tar entry cut short: " + name);
                            file.Write(buffer, 0, read);
                            left -= read;
                        }
                    }
                }
                else tar.Seek(size, SeekOrigin.Current);
                tar.Seek((512 - size % 512) % 512, SeekOrigin.Current);
            }
        }
    }

    /// <summary>A tar header text field: up to its first NUL, spaces trimmed.</summary>
    private static string TarField(byte[] header, int offset, int length)
    {
        int end = Array.IndexOf(header, (byte)0, offset, length);
        return System.Text.Encoding.UTF8.GetString(header, offset, (end < 0 ? offset + length : end) - offset).Trim();
    }

    /// <summary>Maps a manifest file.name to the local file name we save. Manifest may
    /// declare any name; we normalize to the conventions the catalog uses:
    /// {voiceId}.onnx, {voiceId}.onnx.json, {voiceId}.model.onnx, etc.</summary>
    private static string ResolveLocalName(string voiceId, string manifestName)
    {
        if (string.IsNullOrEmpty(manifestName)) return voiceId + ".bin";
        string lower = manifestName.ToLowerInvariant();

        if (lower.EndsWith("model.int8.onnx")) return voiceId + ".model.int8.onnx";
        if (lower.EndsWith("model.onnx"))      return voiceId + ".model.onnx";
        if (lower.EndsWith("voices.bin"))      return voiceId + ".voices.bin";
        if (lower.EndsWith("tokens.txt"))      return voiceId + ".tokens.txt";
        if (lower.EndsWith("espeak-ng-data.zip")) return voiceId + ".espeak-ng-data.zip";
        if (lower.EndsWith("espeak-ng-data.tar")) return voiceId + ".espeak-ng-data.tar";
        if (lower.EndsWith(".onnx.json") || lower.EndsWith(".json"))
                                                return voiceId + ".onnx.json";
        if (lower.EndsWith(".onnx"))            return voiceId + ".onnx";

        return manifestName;
    }

    private static async Task<bool> DownloadFile(VoiceCatalog.ManifestFile f, string destTmpPath,
                                                  Action<float> onProgress,
                                                  System.Threading.CancellationToken cancel)
    {
        if (string.IsNullOrEmpty(f.url))
        {
            Debug.LogError("[VoiceDownloader] empty url");
            return false;
        }

        var req = UnityWebRequest.Get(f.url);
        try
        {
            req.downloadHandler = new DownloadHandlerFile(destTmpPath) { removeFileOnAbort = true };

            // Disable transparent gzip decoding so the saved bytes stay exactly
            // as served, which is what the manifest SHA256 was computed against.
            req.SetRequestHeader("Accept-Encoding", "identity");

            req.timeout = 0; // no timeout — large model can take a while.

            var op = req.SendWebRequest();
            while (!op.isDone)
            {
                if (cancel.IsCancellationRequested)
                {
                    req.Abort();
                    return false;
                }
                onProgress?.Invoke(req.downloadProgress);
                await Task.Yield();
            }

            onProgress?.Invoke(1f);

            // With DownloadHandlerFile, downloadHandler.text is empty (body
            // streams to disk). Print url + http code instead so the user
            // can tell the manifest URL was the problem.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[VoiceDownloader] {f.name} failed (HTTP {req.responseCode}, {req.error}). URL={f.url}");
                return false;
            }

            return true;
        }
        finally
        {
            req.Dispose();
        }
    }

    private static string ComputeSha256Hex(string filePath)
    {
        try
        {
            using (var stream = File.OpenRead(filePath))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[VoiceDownloader] sha256 read failed: {e.Message}");
            return string.Empty;
        }
    }

    /// <summary>Strip optional algorithm/prefix from a manifest sha field. Piper ships
    /// bare hex; some upstream sources use "sha256:&lt;hex&gt;".</summary>
    private static string NormalizeSha(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        int colon = s.IndexOf(':');
        if (colon >= 0) s = s.Substring(colon + 1);
        return s.Trim().ToLowerInvariant();
    }

    private static void CleanupTmpFiles(string voiceId)
    {
        try
        {
            foreach (var path in Directory.GetFiles(VoicesDir, voiceId + ".*.tmp"))
            {
                try { File.Delete(path); } catch { /* best effort */ }
            }
        }
        catch { /* best effort */ }
    }

    /// <summary>Hand-built meta JSON, including the resolved engine and the
    /// per-file SHA256s for that engine.</summary>
    private static string BuildMetaJson(VoiceCatalog.ManifestVoice voice)
    {
        string Esc(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        string engine = VoiceCatalog.ResolveEngine(voice);

        // Per-file SHA fields, populated per-engine. Piper voices have
        // `.onnx` + `.onnx.json`; Kokoro voices have a model + voices.bin.
        string onnxSha = engine == VoiceCatalog.EnginePiper
            ? FindManifestSha(voice, ".onnx", excludeJson: true) : null;
        string configSha = engine == VoiceCatalog.EnginePiper
            ? FindManifestSha(voice, ".onnx.json") : null;
        string modelBasename = engine == VoiceCatalog.EngineKokoro
            ? FindKokoroModelBasename(voice) : null;
        string modelSha = !string.IsNullOrEmpty(modelBasename)
            ? FindManifestShaByBasename(voice, modelBasename) : null;
        string modelFilename = !string.IsNullOrEmpty(modelBasename) ? voice.id + "." + modelBasename : null;
        string voicesBinSha = engine == VoiceCatalog.EngineKokoro
            ? FindManifestShaByBasename(voice, "voices.bin") : null;

        return "{" +
               $"\"id\":\"{Esc(voice.id)}\"," +
               $"\"displayIndex\":{voice.displayIndex}," +
               $"\"gender\":\"{Esc(voice.gender)}\"," +
               $"\"languageCode\":\"{Esc(voice.languageCode)}\"," +
               $"\"speakerId\":\"{Esc(voice.speakerId)}\"," +
               $"\"engine\":\"{Esc(engine)}\"," +
               $"\"onnxSha256\":\"{Esc(onnxSha)}\"," +
               $"\"configSha256\":\"{Esc(configSha)}\"," +
               $"\"modelSha256\":\"{Esc(modelSha)}\"," +
               $"\"voicesBinSha256\":\"{Esc(voicesBinSha)}\"," +
               $"\"modelFilename\":\"{Esc(modelFilename)}\"" +
               "}";
    }

    /// <summary>Returns the model basename (`model.int8.onnx` or `model.onnx`)
    /// of the first model entry in the manifest.</summary>
    private static string FindKokoroModelBasename(VoiceCatalog.ManifestVoice voice)
    {
        if (voice?.files == null) return null;

        foreach (var f in voice.files)
        {
            if (f == null || f.name == null) continue;
            var lower = f.name.ToLowerInvariant();
            if (lower.EndsWith("model.int8.onnx")) return "model.int8.onnx";
            if (lower.EndsWith("model.onnx")) return "model.onnx";
        }

        return null;
    }

    private static string FindManifestSha(VoiceCatalog.ManifestVoice voice, string extension, bool excludeJson = false)
    {
        if (voice?.files == null) return null;

        foreach (var f in voice.files)
        {
            if (f == null || f.name == null) continue;
            var lower = f.name.ToLowerInvariant();
            if (excludeJson && lower.EndsWith(".onnx.json")) continue;
            if (lower.EndsWith(extension)) return f.sha256;
        }

        return null;
    }

    private static string FindManifestShaByBasename(VoiceCatalog.ManifestVoice voice, string basename)
    {
        if (voice?.files == null) return null;

        string lower = basename.ToLowerInvariant();
        foreach (var f in voice.files)
        {
            if (f == null || f.name == null) continue;
            if (f.name.ToLowerInvariant().EndsWith(lower)) return f.sha256;
        }

        return null;
    }
}
