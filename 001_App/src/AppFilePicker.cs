using System;
using ExternalTools;
using UnityEngine;
using UnityEngine.Networking;

public static class AppFilePicker
{
    /// <summary>
    /// Ouvre le sélecteur de fichiers natif pour choisir un fichier.
    /// Le callback reçoit le chemin local du fichier sélectionné (ou null si annulé).
    /// </summary>
    public static void PickFile(System.Action<string> callback, string[] mimes)
    {
        NativeFilePicker.PickFile(path => callback?.Invoke(path), mimes);
    }
}

/// <summary>
/// GameObject dédié à la réception du callback natif — évite d'être détruit
/// lors d'un changement de scène.
/// </summary>
public class AppFilePickerCallback : MonoBehaviour
{
    static AppFilePickerCallback _instance;
    System.Action<string> _pending;

    /// <summary>
    /// A single instance survives scene loads; each call replaces any callback still pending, so
    /// only the latest caller is answered.
    /// </summary>
    public static void Initialize(System.Action<string> callback)
    {
        if (_instance == null)
        {
            _instance = new GameObject("AppFilePickerCallback").AddComponent<AppFilePickerCallback>();
            DontDestroyOnLoad(_instance.gameObject);
        }
        _instance._pending = callback;
    }

    [UnityEngine.Scripting.Preserve]
    public void OnFilePicked(string path)
    {
        var cb = _pending;
        _pending = null;
        // An empty path is turned into null so callers test only for null on cancel.
        if (string.IsNullOrEmpty(path)) path = null;
        cb?.Invoke(path);
    }
}
