using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;



public class UserDocuments
{
    private List<UserDocument> _docList;

    public event Action<UserDocuments> onListChangedAction;

    public List<UserDocument> docList { get { return _docList; } }

    public UserDocuments(List<object> list)
    {
        _docList = new List<UserDocument>();
        this.Refresh(list);
    }


    public void Refresh(List<object> list)
    {
        // création de la liste en cas de besoin
        if( _docList == null )
            _docList = new List<UserDocument>();


        //-- mise à jour depuis le tableau

        HashSet<string> validIds = new HashSet<string>();
        bool listChanged = false;

        // A null list removes every cached document in the purge below.
        if(list != null) // au cas où...
        {
            foreach (var item in list)
            {
                if(item is Dictionary<string, dynamic> rawDoc)
                {
                    // A document without an id never enters validIds, so it is added and then
                    // removed again in the same pass.
                    string rawId = DicTools.GetValueString(rawDoc, "id");
                    if(!string.IsNullOrEmpty(rawId))
                        validIds.Add(rawId);

                    UserDocument doc = GetDocumentFromId(rawId);

                    // si le document existe déjà on le met à jour
                    if(doc != null)
                    {
                        // An update in place does not mark the list as changed; document
                        // subscribers are notified by UpdateData.
                        doc.UpdateData( rawDoc );
                    }
                    // sinon on en créé un nouveau
                    else
                    {
                        doc = new UserDocument(rawDoc);
                        _docList.Add(doc);
                        listChanged = true;
                    }
                }
            }
        }

        // Retrait des documents du cache local qui n'existent plus côté serveur (supprimés).
        for(int i = _docList.Count - 1; i >= 0; i--)
        {
            if(!validIds.Contains(_docList[i].id))
            {
                _docList.RemoveAt(i);
                listChanged = true;
            }
        }

        // Raised only on additions or removals.
        if(listChanged)
            onListChangedAction?.Invoke(this);
    }

    ~UserDocuments()
    {
        onListChangedAction = null;
    }

    public UserDocument GetDocumentFromId(string id)
    {
        foreach (var item in _docList)
            if( item.id == id )
                return item;

        return null;
    }

    // met à jour/ajoute un user document via ses données brutes
    public void UpdateOrAddDocument(Dictionary<string, dynamic> dic)
    {
        if(dic == null)
            return;
        string id = DicTools.GetValueString(dic, "id");
        UserDocument doc = GetDocumentFromId(id);
        if(doc != null)
        {
            doc.UpdateData(dic);
            return;
        }
        doc = new UserDocument(dic);
        _docList.Add(doc);
        // Only a new document raises the list event.
        onListChangedAction?.Invoke(this);
    }

    public void RemoveDocument(UserDocument doc)
    {
        // Guarding with Contains avoids a notification when nothing was removed.
        if(_docList.Contains(doc))
        {
            _docList.Remove(doc);
            onListChangedAction?.Invoke(this);
        }
    }

}
