using ExternalTools.Common.Tools;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the latest remote configuration. Each section is rebuilt as a whole and its own event
/// fires after the swap.
/// </summary>
public class ConfigManager : MonoBehaviour
{
    /* COMMON KEYS */
    public const string KEY_FEATURES = "features";
    public const string KEY_MOBILE = "mobile";
    public const string KEY_MESSAGES = "messages";
    public const string KEY_SERVER = "server";

    /* DATAS */
    private ConfigFeatures _features;
    public ConfigFeatures features { get { return _features; } }

    private ConfigMobile _mobile;
    public ConfigMobile mobile { get { return _mobile; } }    

    private ConfigMessages _messages;
    public ConfigMessages messages { get { return _messages; } }

    private ConfigServer _server;
    public ConfigServer server { get { return _server; } }

    /* Events */
    public event Action onFeaturesUpdated;
    public event Action onMessagesUpdated;
    public event Action onMobileUpdated;
    public event Action onServerUpdated;

    /// <summary>
    /// Updates all the datas of the config from a dictionary
    /// </summary>
    /// <param name="dic"></param>
    public void UpdateData(Dictionary<string, object> dic)
    {
        // The cast throws if GetValueDictionary returns a type other than Dictionary<string,
        // object>.
        UpdateFeatures((Dictionary<string, object>)DicTools.GetValueDictionary(dic, KEY_FEATURES));
        UpdateMessages((Dictionary<string, object>)DicTools.GetValueDictionary(dic, KEY_MESSAGES));
        UpdateMobile((Dictionary<string, object>)DicTools.GetValueDictionary(dic, KEY_MOBILE));
        UpdateServer((Dictionary<string, object>)DicTools.GetValueDictionary(dic, KEY_SERVER));
    }

    /// <summary>
    /// Update the features of the config from a dictionary
    /// </summary>
    /// <param name="dic"></param>
    public void UpdateFeatures(Dictionary<string, object> dic)
    {
        // A new instance replaces the old one, so any references taken earlier keep their stale
        // values.
        _features = new ConfigFeatures(dic);
        onFeaturesUpdated?.Invoke();
    }

    /// <summary>
    /// Update the messages of the config from a dictionary
    /// </summary>
    /// <param name="dic"></param>
    public void UpdateMessages(Dictionary<string, object> dic)
    {
        _messages = new ConfigMessages(dic);
        onMessagesUpdated?.Invoke();
    }

    /// <summary>
    /// Update the datas of the DATA_MOBILE config from a dictionary
    /// </summary>
    /// <param name="dic"></param>
    public void UpdateMobile(Dictionary<string, object> dic)
    {
        _mobile = new ConfigMobile(dic);
        onMobileUpdated?.Invoke();
    }
    /// <summary>
    /// Update the datas of the SERVER config from a dictionary
    /// </summary>
    /// <param name="dic"></param>
    public void UpdateServer(Dictionary<string, object> dic)
    {
        _server = new ConfigServer(dic);
        onServerUpdated?.Invoke();
    }
}
