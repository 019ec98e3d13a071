/*
 * Holds mobile client settings from the configuration dictionary: forced-update and maintenance
 * flags, minimum and recommended versions, a store link per platform, and a planning feed URL
 * template. All values are read once in the constructor. The template always ends up as either the
 * configured value or the built-in default.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

[System.Serializable]
public class ConfigMobile
{
    public const string KEY_FORCE_UPDATE = "force_update";
    public const string KEY_MAINTENANCE = "maintenance_mode";
    public const string KEY_MIN_VER = "minimum_supported_version";
    public const string KEY_RECO_VER = "recommended_version";
    public const string KEY_STORE_ANDROID = "store_url_android";
    public const string KEY_STORE_IOS = "store_url_ios";
    public const string KEY_ADE_PROJECT_ID = "ade_project_id";

    public const string DEFAULT_ADE_URL_TEMPLATE = "https://planning.example/jsp/custom/modules/plannings/anonymous_cal.jsp?projectId=1&resources=<RESOURCE_ID>&calType=ical&firstDate=<YYYY-MM-DD>&lastDate=<YYYY-MM-DD>";

    public bool IsUpdateForced;
    public bool IsInMaintenanceMode;
    public string MinSupportedVersion;
    public string RecommendedVersion;
    public string StoreAndroidUrl;
    public string StoreIOsUrl;
    public string AdeUrlTemplate = DEFAULT_ADE_URL_TEMPLATE;

    public ConfigMobile(Dictionary<string, object> dic)
    {
        IsUpdateForced = DicTools.GetValueBool(dic, KEY_FORCE_UPDATE);
        IsInMaintenanceMode = DicTools.GetValueBool(dic, KEY_MAINTENANCE);
        MinSupportedVersion = DicTools.GetValueString(dic, KEY_MIN_VER);
        RecommendedVersion = DicTools.GetValueString(dic, KEY_RECO_VER);
        StoreAndroidUrl = DicTools.GetValueString(dic, KEY_STORE_ANDROID);
        StoreIOsUrl = DicTools.GetValueString(dic, KEY_STORE_IOS);

        // ade_project_id est une URL complete avec le token literal "<RESOURCE_ID>".
        // Fallback sur le template codé en dur si la valeur manque ou est invalide
        // (ex : "ade_project_id": "null" => string "null", pas une URL).
        string raw = DicTools.GetValueString(dic, KEY_ADE_PROJECT_ID);
        // Any non-empty value containing the literal "<RESOURCE_ID>" is accepted as is; nothing
        // else about its form is checked. The check is case-sensitive, so "<resource_id>" falls
        // back to the default.
        AdeUrlTemplate = !string.IsNullOrEmpty(raw) && raw.Contains("<RESOURCE_ID>") ? raw : DEFAULT_ADE_URL_TEMPLATE;
    }
}
