/*
 * Declares what a tweened value exposes: a per-percentage update, a duration, a time-scale flag
 * and a target check.
 */
namespace Unity.Samples.Controls {
    internal interface ITweenValue {
        void TweenValue(float floatPercentage);
        bool ignoreTimeScale { get; }
        float duration { get; }
        bool ValidTarget();
    }
}
