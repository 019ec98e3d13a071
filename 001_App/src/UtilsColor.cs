/*
 * Converts colours between RGB, HSV, HSL and "#RRGGBB" text, and picks colours for readability and
 * charts. RGB to HSV finds the strongest channel and hands it to a shared helper that places the
 * hue in that channel's sixth of the wheel. HSV to RGB reverses this by hue sector, and HSL goes
 * through HSV. The contrast and chart helpers work on plain Color values, using linear luminance
 * or the smallest channel.
 */
using System.Globalization;
using UnityEngine;

public static class UtilsColor
{
   /// <summary>
   /// The chart helpers compare the smallest channel against this, so a colour counts as too light
   /// only when all three channels exceed it.
   /// </summary>
   private const float CHART_MAX_WHITENESS = 0.9f;

   /// <summary>
   /// Each channel is rounded to the nearest integer after scaling by 255, so 0.5 gives 128 (80).
   /// Alpha is dropped, giving "#RRGGBB".
   /// </summary>
   public static string ToHTML(this Color c)
   {
      return "#"
             + Mathf.RoundToInt(c.r * 255f).ToString("X2")
             + Mathf.RoundToInt(c.g * 255f).ToString("X2")
             + Mathf.RoundToInt(c.b * 255f).ToString("X2");
   }

   /// <summary>
   /// Writes h, s and v as hex pairs, each floored after scaling by 255. The text is not an RGB
   /// colour, and HexaToColor will read it as r, g and b.
   /// </summary>
   public static string ToHTML(this HSVColor c)
   {
      return "#"
             + Mathf.FloorToInt(c.h * 255f).ToString("X2")
             + Mathf.FloorToInt(c.s * 255f).ToString("X2")
             + Mathf.FloorToInt(c.v * 255f).ToString("X2");
   }

   #region HSV

   /// <summary>
   /// Ties never pick blue or green, because both tests are strict. Magenta (1,0,1) fails both and
   /// takes the red branch: (0 - 1) / 1 = -1, divided by 6 and wrapped, gives hue 5/6.
   /// </summary>
   public static HSVColor ToHSV(this Color rgbColor)
   {
      if (rgbColor.b > rgbColor.g && rgbColor.b > rgbColor.r)
      {
         return RGBToHSVHelper(4f, rgbColor.b, rgbColor.r, rgbColor.g);
      }

      if (rgbColor.g > rgbColor.r)
      {
         return RGBToHSVHelper(2f, rgbColor.g, rgbColor.b, rgbColor.r);
      }

      return RGBToHSVHelper(0f, rgbColor.r, rgbColor.g, rgbColor.b);
   }

   /// <summary>
   /// The offset 0, 2 or 4 is the start of the dominant channel's sector. (colorone - colortwo) /
   /// diff moves the hue up to one sector either way, and dividing by 6 maps the result into 0..1.
   /// </summary>
   private static HSVColor RGBToHSVHelper(float offset, float dominantcolor, float colorone, float colortwo)
   {
      HSVColor hsv = default;
      hsv.v = dominantcolor;

      if (hsv.v != 0f)
      {
         float min = colorone > colortwo ? colortwo : colorone;
         float diff = hsv.v - min;

         if (diff != 0f)
         {
            hsv.s = diff / hsv.v;
            hsv.h = offset + (colorone - colortwo) / diff;
         }
         else
         {
            hsv.s = 0f;
            hsv.h = offset + (colorone - colortwo);
         }

         hsv.h /= 6f;
         // Only the red sector can go below zero (hue down to -1/6), and adding 1 wraps it to the
         // top of the wheel.
         if (hsv.h < 0f)
         {
            hsv.h++;
         }
      }
      else
      {
         hsv.s = 0f;
         hsv.h = 0f;
      }

      return hsv;
   }

   public static Color ToRGB(this HSVColor hsvColor)
   {
      // Starting from white keeps alpha at 1, since only r, g and b are set below.
      Color rgb = Color.white;

      if (hsvColor.s == 0f)
      {
         rgb.r = hsvColor.v;
         rgb.g = hsvColor.v;
         rgb.b = hsvColor.v;
      }
      else if (hsvColor.v == 0f)
      {
         rgb.r = 0f;
         rgb.g = 0f;
         rgb.b = 0f;
      }
      else
      {
         rgb.r = 0f;
         rgb.g = 0f;
         rgb.b = 0f;

         float h = hsvColor.h * 6f;
         // Case -1 catches a hue just below 0, and case 6 catches a hue of exactly 1. For example,
         // h 0.5, s 1, v 1 gives 3 with fraction 0, so p 0 and q 1, giving cyan (0,1,1).
         int sector = (int)Mathf.Floor(h);
         float fraction = h - sector;
         float p = hsvColor.v * (1f - hsvColor.s);
         float q = hsvColor.v * (1f - hsvColor.s * fraction);
         float t = hsvColor.v * (1f - hsvColor.s * (1f - fraction));

         switch (sector)
         {
            case -1:
               rgb.r = hsvColor.v;
               rgb.g = p;
               rgb.b = q;
               break;
            case 0:
               rgb.r = hsvColor.v;
               rgb.g = t;
               rgb.b = p;
               break;
            case 1:
               rgb.r = q;
               rgb.g = hsvColor.v;
               rgb.b = p;
               break;
            case 2:
               rgb.r = p;
               rgb.g = hsvColor.v;
               rgb.b = t;
               break;
            case 3:
               rgb.r = p;
               rgb.g = q;
               rgb.b = hsvColor.v;
               break;
            case 4:
               rgb.r = t;
               rgb.g = p;
               rgb.b = hsvColor.v;
               break;
            case 5:
               rgb.r = hsvColor.v;
               rgb.g = p;
               rgb.b = q;
               break;
            case 6:
               rgb.r = hsvColor.v;
               rgb.g = t;
               rgb.b = p;
               break;
         }

         rgb.r = Mathf.Clamp(rgb.r, 0f, 1f);
         rgb.g = Mathf.Clamp(rgb.g, 0f, 1f);
         rgb.b = Mathf.Clamp(rgb.b, 0f, 1f);
      }

      return rgb;
   }

   #endregion

   #region HSL

   public static HSLColor ToHSL(this HSVColor hsv)
   {
      // hsv is a copy, and its h is reused as scratch. The first argument reads the real hue, then
      // the second assigns L*2 = (2-s)*v. The third halves that to get L. For h 0.3, s 1, v 1, the
      // scratch value is 1, so saturation is 1/(2-1) = 1 and L is 0.5.
      return new HSLColor(
         hsv.h,
         SafeDivide(hsv.s * hsv.v, (hsv.h = (2f - hsv.s) * hsv.v) < 1f ? hsv.h : 2f - hsv.h),
         hsv.h / 2f);
   }

   public static HSVColor ToHSV(this HSLColor hsl)
   {
      // For l 0.5, s 1, s becomes 0.5, which gives v = 1 and HSV saturation 2*0.5/1 = 1.
      hsl.s *= hsl.l < 0.5 ? hsl.l : 1f - hsl.l;
      // Black (l=0, s=0) would divide zero by zero, so the saturation is 0 there.
      return new HSVColor(hsl.h, SafeDivide(2f * hsl.s, hsl.l + hsl.s), hsl.l + hsl.s);
   }

   private static float SafeDivide(float numerator, float denominator)
   {
      return denominator == 0f ? 0f : numerator / denominator;
   }

   #endregion

   public static Color FromHTML(string sColorString, Color defaultColor)
   {
      if (HexaToColor(sColorString, out Color color))
      {
         return color;
      }

      return defaultColor;
   }

   public static bool HexaToColor(string sColorString, out Color color)
   {
      // On any failure, the out value stays white. Only exactly "#" plus three hex pairs parses.
      color = Color.white;

      if (sColorString != null && sColorString.Length == 7 && sColorString[0] == '#')
      {
         NumberStyles styles = NumberStyles.HexNumber;
         CultureInfo culture = CultureInfo.InvariantCulture;

         if (byte.TryParse(sColorString.Substring(1, 2), styles, culture, out byte r)
             && byte.TryParse(sColorString.Substring(3, 2), styles, culture, out byte g)
             && byte.TryParse(sColorString.Substring(5, 2), styles, culture, out byte b))
         {
            // Going through Color32 maps each byte to 0..1 and gives alpha 1.
            color = new Color32(r, g, b, 255);
            return true;
         }
      }

      return false;
   }

   public static Color NewColorWithAlpha(Color old, float alpha = 0f)
   {
      return new Color(old.r, old.g, old.b, alpha);
   }

   #region Contrast

   /// <summary>
   /// Each sRGB channel is linearised and then weighted. Mid grey 0.5 linearises to about 0.214, so
   /// its luminance is about 0.214, and GetContrastColor picks white.
   /// </summary>
   public static float GetLuminance(Color c)
   {
      float Lin(float v)
      {
         if (v <= 0.03928f)
         {
            return v / 12.92f;
         }

         return Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
      }

      return 0.2126f * Lin(c.r) + 0.7152f * Lin(c.g) + 0.0722f * Lin(c.b);
   }

   public static Color GetContrastColor(Color bg)
   {
      return GetLuminance(bg) > 0.5f ? Color.black : Color.white;
   }

   #endregion

   #region Chart

   public static bool IsTooLightForChart(Color c)
   {
      return Mathf.Min(c.r, Mathf.Min(c.g, c.b)) > CHART_MAX_WHITENESS;
   }

   public static Color SaturateForChart(Color c)
   {
      Color current = c;
      int iterations = 0;

      // Because of the short circuit, iterations only counts passes that are still too light, so
      // the value is cut at most 8 times. White (1,1,1) stops after one pass, at 0.85.
      while (Mathf.Min(current.r, Mathf.Min(current.g, current.b)) > CHART_MAX_WHITENESS && iterations++ < 8)
      {
         Color.RGBToHSV(current, out float h, out float s, out float v);
         v *= 0.85f;
         current = Color.HSVToRGB(h, s, v);
      }

      // HSVToRGB returns alpha 1, so the input's alpha is put back.
      return new Color(current.r, current.g, current.b, c.a);
   }

   #endregion
}
