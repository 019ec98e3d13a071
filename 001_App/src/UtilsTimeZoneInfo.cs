/// <summary>
/// Holds a time zone's hour offset, which may be fractional, and a daylight-saving flag.
/// </summary>
public struct UtilsTimeZoneInfo
{
   public readonly float  offsetHour;
   public readonly bool hasDaylightSavingTime;

   public UtilsTimeZoneInfo(float offsetHour, bool hasDaylightSavingTime)
   {
      this.offsetHour = offsetHour;
      this.hasDaylightSavingTime = hasDaylightSavingTime;
   }    
}
