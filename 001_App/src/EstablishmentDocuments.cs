/*
 * Keeps the local cache of establishment documents in step with lists fetched from the server.
 * Refresh reconciles a whole list by id: known ids are updated in place, new ones are appended,
 * and cached documents whose id is absent are dropped. UpdateOrAddDocument and RemoveDocument
 * handle single items. onListChangedAction fires only when membership changes, while field changes
 * are reported through each document's own event.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

/// <summary>
/// Liste de documents d'un établissement. Structure parallèle à <see cref="UserDocuments"/> pour
/// rester indépendante.
/// </summary>
public class EstablishmentDocuments
{
    private List<EstablishmentDocument> _docList;

    public event Action<EstablishmentDocuments> onListChangedAction;

    public List<EstablishmentDocument> docList { get { return _docList; } }

    public EstablishmentDocuments(List<object> list)
    {
        _docList = new List<EstablishmentDocument>();
        this.Refresh(list);
    }

    public void Refresh(List<object> list)
    {
        if (_docList == null) _docList = new List<EstablishmentDocument>();

        // Ids seen in this pass. A null or empty id is never added, so a document without one is
        // created and then dropped again by the removal loop below.
        HashSet<string> validIds = new HashSet<string>();
        bool listChanged = false;

        if (list != null)
        {
            foreach (var item in list)
            {
                if (item is Dictionary<string, dynamic> rawDoc)
                {
                    string rawId = DicTools.GetValueString(rawDoc, "id");
                    if (!string.IsNullOrEmpty(rawId)) validIds.Add(rawId);

                    // If the same id appears twice in the list, the second entry updates the
                    // document built from the first, so the last one wins.
                    EstablishmentDocument doc = GetDocumentFromId(rawId);
                    if (doc != null)
                    {
                        doc.UpdateData(rawDoc);
                    }
                    else
                    {
                        doc = new EstablishmentDocument(rawDoc);
                        _docList.Add(doc);
                        listChanged = true;
                    }
                }
            }
        }

        // Walks backwards so RemoveAt does not shift entries not yet checked; a null list empties
        // the cache.
        for (int i = _docList.Count - 1; i >= 0; i--)
        {
            if (!validIds.Contains(_docList[i].id))
            {
                _docList.RemoveAt(i);
                listChanged = true;
            }
        }

        if (listChanged) onListChangedAction?.Invoke(this);
    }

    ~EstablishmentDocuments()
    {
        onListChangedAction = null;
    }

    public EstablishmentDocument GetDocumentFromId(string id)
    {
        foreach (var doc in _docList)
            if (doc.id == id) return doc;
        return null;
    }

    public void UpdateOrAddDocument(Dictionary<string, dynamic> dic)
    {
        if (dic == null) return;
        string id = DicTools.GetValueString(dic, "id");
        EstablishmentDocument doc = GetDocumentFromId(id);
        if (doc != null)
        {
            doc.UpdateData(dic);
            return;
        }
        doc = new EstablishmentDocument(dic);
        _docList.Add(doc);
        onListChangedAction?.Invoke(this);
    }

    public void RemoveDocument(EstablishmentDocument doc)
    {
        // Contains compares by reference, since EstablishmentDocument does not override Equals,
        // and the event fires only if something was actually removed.
        if (_docList.Contains(doc))
        {
            _docList.Remove(doc);
            onListChangedAction?.Invoke(this);
        }
    }
}
