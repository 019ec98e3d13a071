/*
 * Holds the server version string read from the configuration dictionary's version key.
 */
using ExternalTools.Common.Tools;
using System.Collections.Generic;

[System.Serializable]
public class ConfigServer
{
    public const string KEY_VERSION = "version";

    public string Version;

    public ConfigServer(Dictionary<string, object> dic)
    {
        Version = DicTools.GetValueString(dic, KEY_VERSION);
    }
}
