/*
 * Editor asset listing bundled useful apps, each with a name, sprite, text id, link and hidden
 * flag. The useful-app widgets show its visible entries when no server list is cached.
 */
using System.Collections.Generic;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using App.Guides;
using App.Managers;
using ExternalTools.Common.UI;
using TMPro;

[CreateAssetMenu(fileName = "UsefulApp.asset", menuName = "ExternalTools/UsefulApp")]
public class UsefulAppAssets : ScriptableObject
{
    [SerializeField] List<UsefulApp> _usefulApp;

    public List<UsefulApp> usefulAppList { get { return _usefulApp; } }

    [System.Serializable]
    public class UsefulApp
    {
        public string name;
        public Sprite sprite;
        public string textId;
        public string url;
        public bool hidden;
    }

    /// <summary>
    /// Returns the first app whose name matches exactly, or null.
    /// </summary>
    public UsefulApp GetUsefulAppFromName(string name )
    {
        foreach (var app in _usefulApp) {
            if (app.name == name) { 
                return app;
            }
        }
        return null;
    }
}
