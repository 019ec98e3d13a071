/*
 * Decides whether the dark skin applies and picks the skin model to show. The auto mode and the
 * manual dark flag are stored in PlayerPrefs as strings. ShouldUseDarkMode reads the mode and
 * dispatches to the system check, a clock-based night window or the manual flag. ResolveSkin takes
 * that result and a preferred id and returns a model from a SkinListAssets, falling back to the
 * first entry, and to the light model when no usable dark variant exists.
 */
using System;
using ExternalTools.Common.UI;
using UnityEngine;

namespace App.Managers
{
    /// <summary>
    /// Sélection automatique du skin selon le mode horaire ou le mode système.
    /// </summary>
    public static class SkinAutoManager
    {
        public enum AutoMode
        {
            None,           // Manuel
            SystemDark,     // Selon le système
            TimeBased       // Selon heure (jour/nuit)
        }

        public const string MODE_NONE = "none";
        public const string MODE_SYSTEM = "system";
        public const string MODE_TIME = "time";

        public static AutoMode GetAutoMode()
        {
            // A key that was never written reads as MODE_SYSTEM; any unrecognised string maps to
            // None, the manual mode.
            string modeStr = PlayerPrefs.GetString(PlayerPrefKeys.AUTO_SKIN_MODE, MODE_SYSTEM);
            switch (modeStr)
            {
                case MODE_SYSTEM: return AutoMode.SystemDark;
                case MODE_TIME: return AutoMode.TimeBased;
                default: return AutoMode.None;
            }
        }

        public static void SetAutoMode(AutoMode mode)
        {
            string modeStr;
            switch (mode)
            {
                case AutoMode.SystemDark: modeStr = MODE_SYSTEM; break;
                case AutoMode.TimeBased: modeStr = MODE_TIME; break;
                default: modeStr = MODE_NONE; break;
            }
            // Save flushes right away, so the choice survives an abrupt quit.
            PlayerPrefs.SetString(PlayerPrefKeys.AUTO_SKIN_MODE, modeStr);
            PlayerPrefs.Save();
        }

        public static bool GetManualDarkMode()
        {
            // Only the exact ON string counts as dark; a missing key reads as OFF.
            return PlayerPrefs.GetString(PlayerPrefKeys.MANUAL_DARK_MODE, PlayerPrefKeys.OFF) == PlayerPrefKeys.ON;
        }

        public static void SetManualDarkMode(bool isDark)
        {
            PlayerPrefs.SetString(PlayerPrefKeys.MANUAL_DARK_MODE, isDark ? PlayerPrefKeys.ON : PlayerPrefKeys.OFF);
            PlayerPrefs.Save();
        }

        /// <summary>Doit-on utiliser le skin sombre ? (mode horaire ou système).</summary>
        public static bool ShouldUseDarkMode()
        {
            return ShouldUseDarkMode(GetAutoMode());
        }

        /// <summary>
        /// The night window wraps past midnight: with the defaults 20 and 8, hours 20–23 and 0–7
        /// are night and hours 8–19 are day.
        /// </summary>
        public static bool ShouldUseDarkMode(AutoMode mode, int nightStartHour = 20, int nightEndHour = 8)
        {
            switch (mode)
            {
                case AutoMode.SystemDark:
                    return IsSystemDarkMode();
                case AutoMode.TimeBased:
                    return IsNightTime(nightStartHour, nightEndHour);
                case AutoMode.None:
                    return GetManualDarkMode();
                default:
                    return false;
            }
        }

        public static UISkinModel ResolveSkin(SkinListAssets skinList, string preferredId, bool useDark)
        {
            if (skinList == null)
            {
                return null;
            }

            SkinListAssets.SkinEntry entry = !string.IsNullOrEmpty(preferredId) ? skinList.GetEntryById(preferredId) : null;
            if (entry == null)
            {
                // An empty or unknown preferred id falls back to the first skin; an empty list
                // gives null.
                entry = skinList.skins.Count > 0 ? skinList.skins[0] : null;
            }
            if (entry == null)
            {
                return null;
            }

            // The dark variant is used only if its id resolves to an entry that has a model;
            // otherwise the light model is returned.
            if (useDark && !string.IsNullOrEmpty(entry.darkVariantId))
            {
                SkinListAssets.SkinEntry darkEntry = skinList.GetEntryById(entry.darkVariantId);
                if (darkEntry?.model != null)
                {
                    return darkEntry.model;
                }
            }

            return entry.model;
        }

        private static bool IsNightTime(int nightHour, int dayHour)
        {
            int hour = DateTime.Now.Hour;
            // Uses the local clock hour. The OR covers the wrap: at hour 2, 2 < 8 holds, so it
            // counts as night.
            return hour >= nightHour || hour < dayHour;
        }

        private static bool IsSystemDarkMode()
        {
            // Returns false, so SystemDark mode always resolves to the light skin.
            return false;
        }
    }
}
