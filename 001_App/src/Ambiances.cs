using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

/// <summary>
/// Client-side list of ambiances kept in sync with server payloads by matching ids.
/// </summary>
public class Ambiances
{
    private List<Ambiance> _ambianceList;

    public event Action<Ambiances> onListChangedAction;

    public List<Ambiance> ambianceList => _ambianceList;

    // Constructeur
    public Ambiances(List<object> list)
    {
        _ambianceList = new List<Ambiance>();
        Refresh(list);
    }

    /// <summary>
    /// Met à jour la liste.
    /// </summary>
    /// <param name="list">Liste de données listant : les données des ambiances</param>
    public void Refresh(List<object> list)
    {
        if (_ambianceList == null)
        {
            _ambianceList = new List<Ambiance>();
        }
        var listIds = new HashSet<string>();
        var hasChanged = false;

        if (list != null)
        {
            foreach (var item in list)
            {
                var dicItem = item as Dictionary<string, object>;
                if (dicItem != null)
                {
                    var id = DicTools.GetValueString(dicItem, "id", null);
                    if (string.IsNullOrEmpty(id) == false)
                    {
                        // Entries without an id are still added below, but since their id is never
                        // recorded the removal pass drops them again in the same call.
                        listIds.Add(id);
                    }
                           
                    // Duplicate ids in the payload update the same object, so the last occurrence
                    // wins.
                    var ambiance = GetAmbianceFromId(id);
                    if (ambiance != null)
                    {
                        // Mise à jour des données d'un ambiance existant.
                        ambiance.UpdateData(dicItem);
                    }
                    else
                    {
                        // Création et ajout un ambiance qui n'existe pas
                        ambiance = new Ambiance(dicItem);
                        // Ajout
                        _ambianceList.Add(ambiance);
                        hasChanged = true;
                    }
                }
            }
        }

        // Iterates backwards so RemoveAt does not shift entries that have not been checked yet.
        for (var i = _ambianceList.Count - 1; i >= 0; i--)
        {
            if (listIds.Contains(_ambianceList[i].id) == false)
            {
                _ambianceList.RemoveAt(i);
                hasChanged = true;
            }
        }
        
        if (hasChanged)
        {
            onListChangedAction?.Invoke(this);
        }
    }

    // Destructeur
    ~Ambiances()
    {
        onListChangedAction = null;
    }

    // Retourne un ambiance à partir de son identifiant
    public Ambiance GetAmbianceFromId(string id)
    {
        // Linear search; the first match wins.
        foreach (var ambiance in _ambianceList)
        {
            if (ambiance.id == id)
            {
                return ambiance;
            }
        }
        return null;
    }

    /// <summary>
    /// Met à jour ou ajoute un ambiance à partir des données d'un dictionnaire.
    /// </summary>
    public void UpdateOrAddAmbiance(Dictionary<string, object> dic)
    {
        if (dic != null)
        {
            var id          = DicTools.GetValueString(dic, "id", null);
            Ambiance amb    = GetAmbianceFromId(id);
            if (amb != null)
            {
                amb.UpdateData(dic);
            }
            else
            {
                amb = new Ambiance(dic);
                _ambianceList.Add(amb);
                onListChangedAction?.Invoke(this);
            }
        }
    }
    
    /// <summary>
    /// Supprime un ambiance de la liste côté client. N'appelle pas le serveur.
    /// </summary>
    public void RemoveAmbiance(Ambiance ambiance)
    {
        if (_ambianceList.Contains(ambiance))
        {
            _ambianceList.Remove(ambiance);
            onListChangedAction?.Invoke(this);
        }
    }
}
