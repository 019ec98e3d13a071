using UnityEngine;
using UnityEngine.UI;

public class WaveformRenderer : MonoBehaviour
{
    [Header("Refs")]
    public AudioSource audioSource;
    public RawImage waveformImage;
    public RectTransform playhead;  // vertical line that moves

    [Header("Waveform")]
    [Range(256,8192)] public int textureWidth = 2048;  // horizontal resolution
    [Range(64,2048)]  public int textureHeight = 256;  // vertical amplitude range
    public Color background = new Color(0,0,0,0);
    public Color waveformColor = Color.white;
    public int pixelsPerChannel = 1;

    Texture2D _tex;
    float[] _samples;
    Color[] _clearRow;
    Coroutine _build;

    void Start() => waveformImage.enabled = false;

    // update only the playhead each frame
    void Update()
    {
        if (audioSource == null || audioSource.clip == null)
            return;

        // Keep the playhead moving relative to the current playback time / clip length.
        if (playhead != null && waveformImage != null)
        {
            // Guards the division below against a zero-width rect; the playhead simply stays put
            // until the layout has a width.
            if (waveformImage.rectTransform.rect.width > 0f)
            {
                // Ratio of playback position to clip length, 0 at start and 1 at the end; e.g. 15
                // s into a 60 s clip on a 400-wide image puts the playhead at x = 100.
                float t = audioSource.time / audioSource.clip.length;
                float newX = t * waveformImage.rectTransform.rect.width;
                Vector2 p = playhead.anchoredPosition;
                p.x = newX;
                playhead.anchoredPosition = p;
            }
        }
    }

    // build (or rebuild) the waveform once, e.g. on clip load
    public void BuildWaveform()
    {
        if (_build != null)
            StopCoroutine(_build);
        _build = StartCoroutine(BuildWaveformEnum());
    }

    public System.Collections.IEnumerator BuildWaveformEnum()
    {
        if (audioSource == null || audioSource.clip == null || waveformImage == null)
            yield break;

        AudioClip clip = audioSource.clip;
        int ch = clip.channels;
        // GetData fills interleaved samples, so the buffer holds one float per channel per frame:
        // a 10-frame stereo clip needs 20.
        int totalSamples = clip.samples * ch;
        float[] samples = new float[totalSamples];
        clip.GetData(samples, 0);

        _tex = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false);
        _tex.wrapMode = TextureWrapMode.Clamp;
        _clearRow = new Color[textureWidth];
        for (int i = 0; i < _clearRow.Length; i++)
            _clearRow[i] = background;

        // Pack multiple audio samples into one horizontal texel to support clips longer than textureWidth.
        int packSize = Mathf.CeilToInt((float)(samples.Length / ch) / (float)textureWidth);
        // Clips shorter than the texture would otherwise give 0 and every column would cover no
        // frames.
        packSize = Mathf.Max(1, packSize);

        // Clear all texture

        for (int y = 0; y < textureHeight; y++)
            _tex.SetPixels(0, y, textureWidth, 1, _clearRow);

        int halfH = textureHeight / 2;

        // For each texel column x, compute min/max sample amplitude in its packed sample range.
        for (int x = 0; x < textureWidth; x++)
        {
            int start = x * packSize;
            // The last columns can run past the data, so end is capped at the frame count and such
            // columns draw only the centre line.
            int end = Mathf.Min(start + packSize, samples.Length / ch);
            // Starting min and max at 0 keeps the centre line in every column, even in silence.
            float min = 0f;
            float max = 0f;

            for (int i = start; i < end; i++)
            {
                float value = 0f;
                for (int c = 0; c < ch; c++)
                {
                    value += samples[i * ch + c];
                }
                // Channels are averaged into one mono value before the min/max test, so
                // opposite-phase channels can cancel out.
                value /= ch;

                if (value < min) min = value;
                if (value > max) max = value;
            }

            // Maps amplitude -1..1 onto 0..height-1 around the middle row; e.g. with height 256, a
            // value of 0.5 lands on row 192.
            int minY = Mathf.Clamp(halfH + Mathf.RoundToInt(min * halfH), 0, textureHeight - 1);
            int maxY = Mathf.Clamp(halfH + Mathf.RoundToInt(max * halfH), 0, textureHeight - 1);

            // manually draw a vertical line from minY to maxY on 'x'
            for (int y = minY; y <= maxY; y++)
                _tex.SetPixel(x, y, waveformColor);

            // spread the work over several frames: yield every 16 columns
            if ((x & 0x0F) == 0x0F)
                yield return null;
        }

        // One Apply after all columns uploads the texture once instead of once per column; it must
        // run before the texture is shown.
        _tex.Apply(false, false);
        waveformImage.texture = _tex;
        // The image stays hidden from Start until a build finishes, so a half-drawn texture is
        // never displayed.
        waveformImage.enabled = true;
    }
}
