/// <summary>
/// Time-formatting helpers that show durations in a minutes-first style
/// ("8m30s", "2m", "45s").
/// </summary>
public static class TimeFormat
{
    // Seconds -> "8m30s" / "2m" / "45s".
    public static string Sec(int totalSeconds)
    {
        if (totalSeconds < 60) return $"{totalSeconds}s";
        int m = totalSeconds / 60;
        int s = totalSeconds % 60;
        // Seconds are zero-padded, so 65 gives "1m05s" and 120 gives "2m".
        return s == 0 ? $"{m}m" : $"{m}m{s:00}s";
    }
}
