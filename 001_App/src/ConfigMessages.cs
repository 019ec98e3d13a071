/*
 * Holds the maintenance and update message texts, each read as a string from its own key in the
 * configuration dictionary.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

[System.Serializable]
public class ConfigMessages
{
    public const string KEY_MAINTENANCE = "maintenance_message";
    public const string KEY_UPDATE = "update_message";

    public string MaintenanceMessage;
    public string UpdateMessage;

    public ConfigMessages(Dictionary<string, object> dic)
    {
        MaintenanceMessage = DicTools.GetValueString(dic, KEY_MAINTENANCE);
        UpdateMessage = DicTools.GetValueString(dic, KEY_UPDATE);
    }
}
