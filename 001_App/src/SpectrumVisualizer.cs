using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws averaged spectrum bars into a CPU texture every frame.
/// </summary>
public class SpectrumVisualizer : MonoBehaviour
{
    [Header("Refs")]
    public AudioSource audioSource;           // Source à observer
    public RawImage spectrumImage;            // Image UI où l’on dessine (Texture2D)

    [Header("FFT")]
    [Range(64, 8192)] public int fftSize = 1024; // Doit être une puissance de 2
    [Range(16, 512)] public int bars = 64;      // Nombre de barres à dessiner
    public FFTWindow window = FFTWindow.BlackmanHarris;

    [Header("Dessinateur")]
    [Range(128, 1024)] public int texWidth = 512;
    [Range(64, 512)] public int texHeight = 256;
    public Color background = new Color(0, 0, 0, 0f); // Transparent
    public Color barColor = Color.white;

    [Range(0.5f, 20f)] public float gain = 8f;      // Amplification visuelle
    [Range(0.5f, 0.99f)] public float decay = 0.85f;  // Lissage temporel

    Texture2D _tex;
    float[] _spectrum;
    float[] _barsCurrent;
    Color[] _clearRow;

    void Start()
    {
        // fftSize and bars are read only here. Changing them at runtime would break the array
        // bounds.
        _spectrum = new float[fftSize];
        _barsCurrent = new float[bars];
        _tex = new Texture2D(texWidth, texHeight, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };
        spectrumImage.texture = _tex;

        // Couleur de nettoyage, une ligne réutilisée pour effacer la texture ligne par ligne
        _clearRow = new Color[texWidth];
        for (int i = 0; i < _clearRow.Length; i++) _clearRow[i] = background;
    }

    void Update()
    {
        if (audioSource == null) return;

        // 1) Lire le spectre (0 = bas, N-1 = haut)
        audioSource.GetSpectrumData(_spectrum, 0, window);

        // 2) Agréger en N barres logiques (moyenne par plage)
        int binsPerBar = Mathf.Max(1, fftSize / (2 * bars)); // sous-échantillonnage simple

        // 3) Effacer la texture
        for (int y = 0; y < texHeight; y++)
            _tex.SetPixels(0, y, texWidth, 1, _clearRow);

        // 4) Dessiner les barres
        int barW = Mathf.Max(1, texWidth / bars);

        for (int b = 0; b < bars; b++)
        {
            // Moyenne des bins correspondant à cette barre
            int start = b * binsPerBar;
            int end = Mathf.Min(start + binsPerBar, _spectrum.Length);
            float sum = 0f;
            for (int i = start; i < end; i++) sum += _spectrum[i];
            float avg = sum / Mathf.Max(1, end - start);

            // Transformer en [0..1] (log pour un rendu plus naturel)
            float norm = Mathf.Clamp01(Mathf.Log10(1f + avg * gain) * 3f);

            // Lissage temporel (évite le scintillement)
            _barsCurrent[b] = Mathf.Max(norm, _barsCurrent[b] * decay);

            // Convertir en pixels
            int barHeight = Mathf.RoundToInt(_barsCurrent[b] * (texHeight - 1));

            // Dessiner la barre colonne par colonne
            for (int x = b * barW; x < Mathf.Min((b + 1) * barW, texWidth); x++)
            {
                // Even a zero bar draws one row at y 0.
                for (int y = 0; y <= barHeight; y++)
                {
                    _tex.SetPixel(x, y, barColor);
                }
            }
        }

        // 5) Pousser les changements au GPU
        _tex.Apply(false, false);
    }
}
