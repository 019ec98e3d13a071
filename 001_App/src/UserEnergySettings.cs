/*
 * Holds a user's energy limits, thresholds and display options, read from a server dictionary by
 * the constructor and by later UpdateData calls.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

// Paramètres énergie utilisateur.
[System.Serializable]
public class UserEnergySettings
{
    // dictionary keys
    public const string KEY_MAX_PER_DAY              = "max_per_day";
    public const string KEY_MAX_PER_EVENT            = "max_per_event";
    public const string KEY_THRESHOLD_PER_DAY        = "threshold_per_day";
    public const string KEY_THRESHOLD_PER_WEEK       = "threshold_per_week";
    public const string KEY_DISPLAY_IN_AGENDA        = "display_in_agenda";
    public const string KEY_PAUSE_REMINDERS_PER_DAY  = "pause_reminders_per_day";

    // variables
    public int  maxPerDay;
    public int  maxPerEvent;
    public int  thresholdPerDay;
    public int  thresholdPerWeek;
    public bool displayInAgenda;
    public int  pauseRemindersPerDay;

    public UserEnergySettings(Dictionary<string, dynamic> dic)
    {
        UpdateData(dic);
    }

    public void UpdateData(Dictionary<string, dynamic> dic)
    {
        // A null dictionary keeps the current values, which are 0 and false for a settings object
        // built from null.
        if (dic == null)
            return;

        // Every field is reassigned on each update, each read passing 0, or false for
        // displayInAgenda, as its last argument. No field is checked against the others, so a
        // threshold larger than its max is kept as given.
        this.maxPerDay             = DicTools.GetValueInt32(dic, KEY_MAX_PER_DAY,             0);
        this.maxPerEvent           = DicTools.GetValueInt32(dic, KEY_MAX_PER_EVENT,           0);
        this.thresholdPerDay       = DicTools.GetValueInt32(dic, KEY_THRESHOLD_PER_DAY,       0);
        this.thresholdPerWeek      = DicTools.GetValueInt32(dic, KEY_THRESHOLD_PER_WEEK,      0);
        this.displayInAgenda       = DicTools.GetValueBool (dic, KEY_DISPLAY_IN_AGENDA,       false);
        this.pauseRemindersPerDay  = DicTools.GetValueInt32(dic, KEY_PAUSE_REMINDERS_PER_DAY, 0);
    }
}
