using UnityEngine;

/// Empty shim: no light sensor is available on iOS.
public static class IOSLightSensor
{
    /// <summary>
    /// Callers should check IsSupported; CurrentLux is always 0 here.
    /// </summary>
    public static bool  IsSupported   => false;
    public static float CurrentLux    => 0f;

    public static void Start() { }
    public static void Stop()  { }
}
