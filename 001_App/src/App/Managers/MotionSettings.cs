namespace App.Managers
{
    /// <summary>
    /// Process-wide access switch for reducing motion
    /// </summary>
    public static class MotionSettings
    {
        /// <summary>
        /// Only changes when Refresh is called, so it stays false until then.
        /// </summary>
        public static bool reduceMotion { get; private set; }

        /// <summary>
        /// Tests set this to a known value first, otherwise the answer would depend on whether the machine running the suite has Reduce Motion switched
        /// on in System Settings, and would break between any two developers' machines or when a developer toggles it
        /// </summary>
        public static bool? testOverride;
        
        /// <summary>
        /// Returns the given duration, or 0 while Reduce Motion is enabled
        /// </summary>
        /// <param name="duration">The duration to evaluate</param>
        public static float Duration(float duration)
        {
            // With reduce motion on, every animation length collapses to 0, so callers must treat
            // a zero duration as an instant jump.
            if (!reduceMotion)
                return duration;
            return 0f;
        }

        /// <summary>
        /// Re-read the live value from the source of truth.
        /// </summary>
        public static void Refresh()
        {
            // A set override always wins over the system value, so tests get a fixed answer; clear
            // it with null to read the system again.
            var forced = testOverride;
            reduceMotion = forced.HasValue ? forced.Value : IsSystemReduceMotion();
        }

        private static bool IsSystemReduceMotion()
        {
            // Always reports off, so without an override reduceMotion is false.
            return false;
        }
    }
}
