/*
 * Animates an image as if breathing. Each frame it advances a looping clock through four phases:
 * inhale, hold full, exhale, hold empty. The phase position becomes a value t from 0 to 1. Inhale
 * and exhale are eased with SmoothStep, while the holds keep t at 1 or 0. The value t multiplies
 * the target's starting scale between the min and max scale and sets its alpha between the min and
 * max alpha.
 */
using UnityEngine;
using UnityEngine.UI;

public class BreathingAnimator : MonoBehaviour
{
    [Header("Phases (seconds)")]
    [SerializeField] private float _inhaleDuration = 5f;
    [SerializeField] private float _holdFullDuration = 0f;
    [SerializeField] private float _exhaleDuration = 5f;
    [SerializeField] private float _holdEmptyDuration = 0f;

    [Header("Range")]
    [SerializeField, Range(0f, 1f)] private float _minScale = 0.7f;
    [SerializeField, Range(0f, 2f)] private float _maxScale = 1f;
    [SerializeField, Range(0f, 1f)] private float _minAlpha = 0.4f;
    [SerializeField, Range(0f, 1f)] private float _maxAlpha = 1f;

    [SerializeField] private Image _target;
    [SerializeField] private Transform _scaleTarget;

    private Vector3 _baseScale = Vector3.one;
    private float _elapsed;

    private float cycleLength =>
        _inhaleDuration + _holdFullDuration + _exhaleDuration + _holdEmptyDuration;

    private void Awake()
    {
        if (_scaleTarget == null && _target != null)
        {
            _scaleTarget = _target.transform;
        }

        if (_scaleTarget != null)
        {
            // The base scale is captured once, so each frame multiplies the scene's scale instead
            // of compounding earlier frames.
            _baseScale = _scaleTarget.localScale;
        }
    }

    private void OnEnable()
    {
        // Re-enabling the component restarts the cycle at the beginning of the inhale.
        _elapsed = 0f;
    }

    private void Update()
    {
        float cycle = cycleLength;
        // With every duration at zero there is no cycle, and the modulo below would yield NaN.
        if (cycle <= 0f) return;

        // The cycle loops by wrapping. With the defaults (5+0+5+0 = 10 s), 12 s wraps to 2 s,
        // which is 40% through the inhale.
        _elapsed = (_elapsed + Time.deltaTime) % cycle;
        float t;

        float cursor = _elapsed;
        // Each later test subtracts the finished phase's length from cursor, so cursor ends up as
        // the time inside the current phase.
        if (cursor < _inhaleDuration)
        {
            float p = _inhaleDuration > 0f ? cursor / _inhaleDuration : 1f;
            t = Mathf.SmoothStep(0f, 1f, p);
        }
        else if ((cursor -= _inhaleDuration) < _holdFullDuration)
        {
            t = 1f;
        }
        else if ((cursor -= _holdFullDuration) < _exhaleDuration)
        {
            float p = _exhaleDuration > 0f ? cursor / _exhaleDuration : 1f;
            t = Mathf.SmoothStep(1f, 0f, p);
        }
        else
        {
            t = 0f;
        }

        if (_scaleTarget != null)
        {
            // With the defaults, t = 0 gives 0.7 times the base scale and t = 1 gives 1 times.
            float scale = Mathf.Lerp(_minScale, _maxScale, t);
            _scaleTarget.localScale = _baseScale * scale;
        }

        if (_target != null)
        {
            Color c = _target.color;
            c.a = Mathf.Lerp(_minAlpha, _maxAlpha, t);
            _target.color = c;
        }
    }
}
