/*
 * Turns text into an enum value of T, ignoring case. One overload falls back to Enum.Parse, which
 * throws when nothing matches. The other returns false with default(T).
 */
using System;

public static class UtilsEnum
{
   public static T FromString<T>(string value)
   {
      foreach (var obj in Enum.GetValues(typeof (T)))
      {
         if (obj.ToString().ToLowerInvariant() == value.ToLowerInvariant())
              return (T)Enum.Parse(typeof(T), obj.ToString());
      }
      
      return (T)Enum.Parse(typeof(T), value);
   }

   public static bool FromString<T>(out T e, string value)
   {
      if (value == null)
      {
         e = default(T);
         return false;
      }

      try
      {
         e = (T)Enum.Parse(typeof(T), value, true);
         return true;
      }
      catch
      {
         e = default(T);
         return false;
      }
   }
}
