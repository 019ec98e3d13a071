/*
 * Shows the user's documents as a list of views and keeps that list in step with the user
 * manager's document collection. Awake binds the cached collection at once, then a coroutine
 * fetches the documents again and rebinds. Each bind subscribes to the collection's list-changed
 * event, and every change rebuilds all views from scratch. Between rebuilds the widget remembers
 * which ids it has already shown, so a single newly added document can be registered as the
 * "NewDoc" guide anchor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Guides;
using App.Managers;
using App.Popups;
using UnityEngine;
using UnityEngine.UI;

public class MenuWidgetMyInfos : MenuWidgetBase
{
    [Header("MenuWidgetMyInfos")]
    [SerializeField]
    private Button _addDocButton;

    [SerializeField]
    private Transform _docsParent;

    [SerializeField]
    private DocumentView _viewPicturePrefab;

    [SerializeField]
    private GameObject _emptyLabel;

    /// <summary>
    /// The one collection whose list-changed event is subscribed; UnbindUserDocs must run before it
    /// is replaced so no stale handler stays attached.
    /// </summary>
    private UserDocuments _userDocs;
    private List<DocumentView> _docViews;

    /// <summary>
    /// Ids of the non-campus documents from the last non-null rebuild. It stays null until the
    /// first such rebuild, so documents present at startup are never flagged as new.
    /// </summary>
    private HashSet<string> _shownIds;
    /// <summary>
    /// Kept across rebuilds, so the "NewDoc" anchor is registered again on later rebuilds as long
    /// as that document is still listed.
    /// </summary>
    private string _newDocId;

    protected override void Awake()
    {
        base.Awake();
        GuideAnchors.Register(this, "AddButton", _addDocButton);
        _addDocButton.onClick.AddListener(OnAddDocClicked);

        // Binding the cached collection before the fetch lets the list appear at once; the rebind
        // after the fetch only resubscribes if the manager now holds a different object.
        BindUserDocs(AppManager.instance.userManager.docs);

        StartCoroutine(RefreshEnum());
    }

    private IEnumerator RefreshEnum()
    {
        AppManager.instance.Lock(this, false, 1.5f);
        yield return AppManager.instance.userManager.FetchDocumentsEnum();
        AppManager.instance.Unlock(this);

        BindUserDocs(AppManager.instance.userManager.docs);
    }

    protected override void OnDestroy()
    {
        UnbindUserDocs();
        _addDocButton.onClick.RemoveListener(OnAddDocClicked);
        base.OnDestroy();
    }

    private void BindUserDocs(UserDocuments docs)
    {
        if (docs == null)
        {
            return;
        }

        // Subscribing only when the object changes stops the same handler from being added twice,
        // but the views are rebuilt on every call.
        if (_userDocs != docs)
        {
            UnbindUserDocs();
            _userDocs = docs;
            _userDocs.onListChangedAction += OnDocListChanged;
        }

        InstantiateDocs(_userDocs);
    }

    private void UnbindUserDocs()
    {
        if (_userDocs != null)
        {
            _userDocs.onListChangedAction -= OnDocListChanged;
            _userDocs = null;
        }
    }

    private void OnDocListChanged(UserDocuments docs)
    {
        InstantiateDocs(docs);
    }

    private void OnAddDocClicked()
    {
        PopupDocument popupDoc = AppManager.instance
            .popupManager.OpenPopup<PopupDocument>(PopupManager.PopupId.Document, true);

        popupDoc.HideCampusSelector();
    }

    private void InstantiateDocs(UserDocuments docs)
    {
        ClearDocViews();

        HashSet<string> currentIds = new HashSet<string>();
        string newestId = null;
        Dictionary<string, DocumentView> viewsById = new Dictionary<string, DocumentView>();

        if (docs != null)
        {
            foreach (UserDocument doc in docs.docList)
            {
                if (doc.IsCampusInfo)
                {
                    continue;
                }

                DocumentView docView = Instantiate(_viewPicturePrefab, _docsParent);
                docView.InitDoc(doc);
                _docViews.Add(docView);

                currentIds.Add(doc.id);
                viewsById[doc.id] = docView;

                // Only ids missing from the previous build count as new. The first new id is kept;
                // a second turns it into an empty string. Example: shown {a,b} and list a,b,c
                // gives c; list a,b,c,d gives "" and keeps the previous _newDocId.
                if (_shownIds != null && !_shownIds.Contains(doc.id))
                {
                    newestId = newestId == null ? doc.id : string.Empty;
                }
            }

            if (!string.IsNullOrEmpty(newestId))
            {
                _newDocId = newestId;
            }

            if (_newDocId != null && viewsById.TryGetValue(_newDocId, out DocumentView newestView))
            {
                GuideAnchors.Register(this, "NewDoc", newestView);
            }

            _shownIds = currentIds;
        }

        if (_docViews.Count > 0)
        {
            GuideAnchors.Register(this, "List", _docViews[0]);
        }

        // Views are appended as children, so the add button is moved back to the end after every
        // rebuild.
        _addDocButton.transform.SetAsLastSibling();

        if (_emptyLabel != null)
        {
            _emptyLabel.SetActive(_docViews.Count == 0);
            // The empty label is also moved last, so it sits after the add button.
            _emptyLabel.transform.SetAsLastSibling();
        }
    }

    private void ClearDocViews()
    {
        if (_docViews != null)
        {
            foreach (DocumentView infoView in _docViews)
            {
                if (infoView != null)
                {
                    Destroy(infoView.gameObject);
                }
            }
        }

        // A new list replaces the old one even when it was null, so _docViews is never null after
        // the first rebuild.
        _docViews = new List<DocumentView>();
    }
}
