/// <summary>
/// Ambient light sensor access is disabled: nothing ever registers a native sensor listener.
/// Start() / Stop() are kept as explicit no-ops so existing call sites keep compiling, and
/// every member returns safe defaults.
/// </summary>
public static class AndroidLightSensor
{
    /// <summary>
    /// Initialize only sets this flag, so _isAvailable stays false and IsAvailable always reports
    /// false.
    /// </summary>
    static bool _initialized;
    static bool _isAvailable;

    public static bool IsAvailable
    {
        get
        {
            if (!_initialized) Initialize();
            return _isAvailable;
        }
    }

    /// <summary>
    /// Fixed at zero because no sensor listener is ever registered.
    /// </summary>
    public static float CurrentLux => 0f;
    public static string SensorInfo => "[AndroidLightSensor] not Android";

    /// <summary>No-op — kept for API compatibility with existing call sites.
    /// Intentionally silent (no log line).</summary>
    public static void Start() { }

    public static void Stop() { }

    static void Initialize()
    {
        _initialized = true;
    }
}
