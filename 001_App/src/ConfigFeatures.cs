/*
 * Reads the app's feature switches from a configuration dictionary, one boolean per key, set once
 * in the constructor. Each Has* field is filled from its KEY_* constant with
 * DicTools.GetValueBool, so an absent key gets whatever that helper returns for a missing value.
 * LogConfig prints the raw pairs and the parsed flags side by side, so the key-to-field mapping
 * can be checked.
 */
using ExternalTools.Common.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;

[System.Serializable]
public class ConfigFeatures
{
    /* Mobile Application */
    public const string KEY_AGENDA_MONTH = "agenda_month_view";
    public const string KEY_AGENDA_YEAR = "agenda_year_view";
    public const string KEY_RECURRENCE = "event_recurrence";
    public const string KEY_GARDEN = "garden_widget";
    public const string KEY_NOTIF = "push_notifications";
    public const string KEY_TODO_TEMPLATES = "todo_list_templates";
    public const string KEY_ESTABLISHMENT_DOCS = "establishment_docs";
    public const string KEY_VISUAL_SETTINGS = "visual_settings";

    public bool HasAgendaMonthView;
    public bool HasAgendaYearView;
    public bool HasTodoListTemplates;
    public bool HasEstablishmentDocs;
    public bool HasVisualSettings;
    public bool HasEventRecurrence;
    public bool HasGardenWidget;
    public bool HasPushNotifications;

    public ConfigFeatures(Dictionary<string, object> dic)
    {
        // Each line pairs one field with one key, and the pairs do not follow the order of the
        // constants above, so match them by name rather than by position.
        HasAgendaMonthView = DicTools.GetValueBool(dic, KEY_AGENDA_MONTH);
        HasAgendaYearView = DicTools.GetValueBool(dic, KEY_AGENDA_YEAR);
        HasTodoListTemplates = DicTools.GetValueBool(dic, KEY_TODO_TEMPLATES);
        HasEstablishmentDocs = DicTools.GetValueBool(dic, KEY_ESTABLISHMENT_DOCS);
        HasVisualSettings = DicTools.GetValueBool(dic, KEY_VISUAL_SETTINGS);
        HasEventRecurrence = DicTools.GetValueBool(dic, KEY_RECURRENCE);
        HasGardenWidget = DicTools.GetValueBool(dic, KEY_GARDEN);
        HasPushNotifications = DicTools.GetValueBool(dic, KEY_NOTIF);
    }

    /// <summary>
    /// This is compiled out unless BRAREZA_CONFIG_LOGS is defined. It is not called in the code
    /// shown.
    /// </summary>
    [Conditional("BRAREZA_CONFIG_LOGS")]
    private void LogConfig(Dictionary<string, object> dic)
    {
        // string.Join over the dictionary uses each KeyValuePair's ToString, giving entries like
        // "[key, value]" separated by commas; a null dictionary prints "<null>".
        string rawDic = dic == null ? "<null>" : string.Join(", ", dic);
        UnityEngine.Debug.Log($"[ConfigFeatures] raw dic: {{{rawDic}}}");

        UnityEngine.Debug.Log($"[ConfigFeatures] parsed: AgendaMonth={HasAgendaMonthView} AgendaYear={HasAgendaYearView} "
            + $"TodoTemplates={HasTodoListTemplates} EstablishmentDocs={HasEstablishmentDocs} "
            + $"VisualSettings={HasVisualSettings} Recurrence={HasEventRecurrence} "
            + $"Garden={HasGardenWidget} Push={HasPushNotifications}");
    }
}
