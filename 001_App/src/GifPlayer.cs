/*
 * Plays an animated GIF on a RawImage. LoadAndPlay decodes the bytes into frames through
 * GifDecoder, Update advances through the frames by each frame's delay, and Stop destroys the
 * frame textures. Pause and Resume only toggle the playing flag and keep the frames loaded.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GifPlayer : MonoBehaviour
{
    [SerializeField] private RawImage _target;

    private List<GifDecoder.Frame> _frames;
    private int   _currentIndex;
    private float _elapsed;
    private bool  _playing;

    /// Charge un GIF depuis ses bytes.
    /// Arrête toute lecture antérieure proprement.
    public void LoadAndPlay(byte[] gifBytes)
    {
        // Frees any previous GIF's textures before decoding. If decoding fails, the player is left
        // stopped with no texture shown.
        Stop();

        try
        {
            _frames = GifDecoder.Decode(gifBytes);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[GifPlayer] Decode failed: {e.Message}");
            return;
        }

        if (_frames == null || _frames.Count == 0) return;

        _currentIndex = 0;
        _elapsed      = 0f;
        _playing      = true;

        if (_target != null)
            _target.texture = _frames[0].texture;
    }

    /// Stoppe la lecture + libère les Textures GPU.
    public void Stop()
    {
        _playing = false;

        if (_frames != null)
        {
            foreach (var f in _frames)
                if (f.texture != null) Destroy(f.texture);
            _frames = null;
        }

        if (_target != null)
            _target.texture = null;
    }

    /// Pause sans libérer (utile pendant transitions).
    public void Pause()  => _playing = false;

    /// Reprend la lecture au dernier point.
    public void Resume() { if (_frames != null && _frames.Count > 0) _playing = true; }

    private void Update()
    {
        if (!_playing || _frames == null || _frames.Count == 0 || _target == null) return;

        _elapsed += Time.deltaTime;

        float frameDelay = _frames[_currentIndex].delaySec;
        if (_elapsed < frameDelay) return;

        // Subtracting the delay instead of zeroing keeps the overshoot, so elapsed 0.13 with a 0.1
        // delay leaves 0.03 toward the next frame. At most one frame advances per Update.
        _elapsed -= frameDelay;
        _currentIndex = (_currentIndex + 1) % _frames.Count;
        _target.texture = _frames[_currentIndex].texture;
    }

    /// <summary>
    /// Disabling only pauses and keeps the frames for Resume. Destruction frees the textures
    /// through Stop.
    /// </summary>
    private void OnDisable() => _playing = false;
    private void OnDestroy() => Stop();
}
