/*
 * Campus info widget with two collapsible sections: establishment-owned documents, and a "mine"
 * section that joins documents serialized in the build with the user's campus info documents.
 * Awake builds views from the cached lists, then a coroutine refetches and rebuilds. A rebuild
 * also runs when a bound list raises its change event, or when a hide or restore edits the hide
 * lists. Each rebuild destroys every view, prunes hide lists to the ids still available, recreates
 * the views and updates the restore rows. Hide state is kept per section under the keys "webadmin"
 * and "build".
 */
using System.Collections;
using System.Collections.Generic;
using App.Guides;
using App.Managers;
using App.Menus;
using App.Menus.Widgets;
using App.Popups;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using ExternalTools;
using LangManager = ExternalTools.LangManager;

public class MenuWidgetCampusInfos : MenuWidgetBase
{
    [Header ("MenuWidgetCampusInfos — common")]
    [SerializeField]
    private Button _addDocButton;
    [SerializeField]
    private DocumentView _viewPicturePrefab;
    /// <summary>
    /// Build-time documents, hidden and restored by their name, so two entries with the same name
    /// share one hide state.
    /// </summary>
    [SerializeField]
    private List<UserDocument> _localDocs;

    [Header ("Section: Du campus (WebAdmin)")]
    [SerializeField]
    private CampusInfoSectionHeader _webAdminSectionHeader;
    [SerializeField]
    private Transform _webAdminDocsParent;
    [SerializeField]
    private GameObject _webAdminRestoreRow;
    [SerializeField]
    private Button _webAdminRestoreButton;
    [SerializeField]
    private TextMeshProUGUI _webAdminRestoreLabel;

    [Header ("Section: Tes documents (Build + User)")]
    [SerializeField]
    private CampusInfoSectionHeader _mineSectionHeader;
    [SerializeField]
    private Transform _mineDocsParent;
    [SerializeField]
    private GameObject _mineRestoreRow;
    [SerializeField]
    private Button _mineRestoreButton;
    [SerializeField]
    private TextMeshProUGUI _mineRestoreLabel;

    /// <summary>
    /// Each stores 1 when its section is collapsed and 0 when expanded; a missing key counts as
    /// expanded.
    /// </summary>
    private const string PREF_COLLAPSED_WEBADMIN = "CampusInfos.SectionCollapsed.WebAdmin";
    private const string PREF_COLLAPSED_MINE = "CampusInfos.SectionCollapsed.Mine";
    private const string LOC_SECTION_WEBADMIN_TITLE = "MenuWidgetCampusInfos_Section_WebAdmin_Title";
    private const string LOC_SECTION_WEBADMIN_NOTICE = "MenuWidgetCampusInfos_Section_WebAdmin_Notice";
    private const string LOC_SECTION_MINE_TITLE = "MenuWidgetCampusInfos_Section_Mine_Title";
    private const string LOC_RESTORE_HIDDEN = "MenuWidgetCampusInfos_RestoreHidden";

    /// <summary>
    /// Views made by the last rebuild; null until ClearDocViews first runs.
    /// </summary>
    private List<DocumentView> _docViews;
    /// <summary>
    /// List instance currently subscribed to, kept so it can be unsubscribed on rebind or destroy.
    /// </summary>
    private EstablishmentDocuments _boundEstablishmentDocs;
    private UserDocuments _boundUserDocs;

    protected override void Awake ()
    {
        base.Awake ();
        // Both restore buttons are registered under the one guide anchor name "Restore".
        GuideAnchors.Register (this, "Restore", _webAdminRestoreButton, _mineRestoreButton);
        _addDocButton.onClick.AddListener (OnAddDocClicked);
        if (_webAdminRestoreButton != null) {
            _webAdminRestoreButton.onClick.AddListener (OnWebAdminRestoreClicked);
        }
        if (_mineRestoreButton != null) {
            _mineRestoreButton.onClick.AddListener (OnMineRestoreClicked);
        }
        InitSectionHeaders ();
        // Binds and builds from cached lists first, so content shows before the refetch in
        // RefreshEnum completes.
        BindEstablishmentDocs (AppManager.instance.userManager.establishmentDocs);
        BindUserDocs (AppManager.instance.userManager.docs);
        InstantiateDocs ();
        StartCoroutine (RefreshEnum ());
    }

    protected override void OnDestroy ()
    {
        UnbindEstablishmentDocs ();
        UnbindUserDocs ();
        _addDocButton.onClick.RemoveListener (OnAddDocClicked);
        if (_webAdminRestoreButton != null) {
            _webAdminRestoreButton.onClick.RemoveListener (OnWebAdminRestoreClicked);
        }
        if (_mineRestoreButton != null) {
            _mineRestoreButton.onClick.RemoveListener (OnMineRestoreClicked);
        }
        base.OnDestroy ();
    }

    private void InitSectionHeaders ()
    {
        if (_webAdminSectionHeader != null) {
            // Expanded unless a stored value other than 0 exists.
            bool expandedWebAdmin = !PlayerPrefs.HasKey (PREF_COLLAPSED_WEBADMIN) || PlayerPrefs.GetInt (PREF_COLLAPSED_WEBADMIN, 0) == 0;
            _webAdminSectionHeader.Init (LOC_SECTION_WEBADMIN_TITLE, LOC_SECTION_WEBADMIN_NOTICE, expandedWebAdmin, expanded => {
                PlayerPrefs.SetInt (PREF_COLLAPSED_WEBADMIN, expanded ? 0 : 1);
            });
        }
        if (_mineSectionHeader != null) {
            bool expandedMine = !PlayerPrefs.HasKey (PREF_COLLAPSED_MINE) || PlayerPrefs.GetInt (PREF_COLLAPSED_MINE, 0) == 0;
            // This section passes no notice key.
            _mineSectionHeader.Init (LOC_SECTION_MINE_TITLE, null, expandedMine, expanded => {
                PlayerPrefs.SetInt (PREF_COLLAPSED_MINE, expanded ? 0 : 1);
            });
        }
    }

    private IEnumerator RefreshEnum ()
    {
        // After each fetch the list is rebound, because the manager may now hold a new instance.
        // Bind ignores the instance it already holds.
        yield return AppManager.instance.userManager.FetchDocumentsEnum ();
        BindUserDocs (AppManager.instance.userManager.docs);
        // Establishment documents are refetched only when the feature flag is on.
        if (AppManager.instance.configManager.features.HasEstablishmentDocs) {
            yield return AppManager.instance.userManager.FetchEstablishmentDocumentsEnum ();
            BindEstablishmentDocs (AppManager.instance.userManager.establishmentDocs);
        }
        // Rebuilds at the end even when both bound instances were unchanged.
        InstantiateDocs ();
    }

    private void BindUserDocs (UserDocuments docs)
    {
        // Null and already-bound lists are ignored, so repeated binding never subscribes twice.
        if (docs == null || docs == _boundUserDocs) {
            return;
        }
        // The old list is unsubscribed before switching, so its later changes no longer trigger
        // rebuilds.
        UnbindUserDocs ();
        _boundUserDocs = docs;
        _boundUserDocs.onListChangedAction += OnUserDocsChanged;
    }

    private void UnbindUserDocs ()
    {
        if (_boundUserDocs != null) {
            _boundUserDocs.onListChangedAction -= OnUserDocsChanged;
            _boundUserDocs = null;
        }
    }

    private void OnUserDocsChanged (UserDocuments docs)
    {
        InstantiateDocs ();
    }

    private void BindEstablishmentDocs (EstablishmentDocuments docs)
    {
        if (docs == null || docs == _boundEstablishmentDocs) {
            return;
        }
        UnbindEstablishmentDocs ();
        _boundEstablishmentDocs = docs;
        _boundEstablishmentDocs.onListChangedAction += OnEstablishmentDocsChanged;
    }

    private void UnbindEstablishmentDocs ()
    {
        if (_boundEstablishmentDocs != null) {
            _boundEstablishmentDocs.onListChangedAction -= OnEstablishmentDocsChanged;
            _boundEstablishmentDocs = null;
        }
    }

    private void OnEstablishmentDocsChanged (EstablishmentDocuments docs)
    {
        InstantiateDocs ();
    }

    private void OnAddDocClicked ()
    {
        PopupDocument popup = AppManager.instance.popupManager.OpenPopup<PopupDocument> (PopupManager.PopupId.Document, true);
        popup.SetContext ("campus_info");
        // A submitted document triggers a full refetch and rebuild through RefreshEnum.
        popup.onDocSubmittedAction += OnDocSubmitted;
    }

    private void OnDocSubmitted ()
    {
        StartCoroutine (RefreshEnum ());
    }

    private void InstantiateDocs ()
    {
        // Rebuilds from scratch instead of diffing; every caller relies on this, including hide
        // and restore handlers.
        ClearDocViews ();

        // Reconcile persisted hides against what we have available right now (stops
        // the save from growing unbounded across doc deletions on the upstream side).
        ReconcileHideLists ();

        InstantiateWebAdmin ();
        InstantiateMine ();
        // Runs after reconcile, so counts leave out ids whose documents are gone.
        RefreshRestoreButtons ();

        if (_docViews.Count > 0) {
            // The first view belongs to the establishment section when it has any shown document,
            // otherwise to "mine".
            GuideAnchors.Register (this, "CampusDocs", _docViews[0]);
        }
    }

    private void InstantiateWebAdmin ()
    {
        if (_webAdminDocsParent == null) {
            return;
        }
        EstablishmentDocuments establishmentDocs = AppManager.instance.userManager.establishmentDocs;
        if (establishmentDocs == null) {
            return;
        }
        // The feature flag is checked here too, so a cached list is not shown once the feature is
        // off.
        if (!AppManager.instance.configManager.features.HasEstablishmentDocs) {
            return;
        }
        foreach (EstablishmentDocument doc in establishmentDocs.docList) {
            // Only establishment-owned documents are listed, and only these can be hidden in this
            // section.
            if (!doc.IsOwnedByEstablishment) {
                continue;
            }
            if (CampusInfosHideList.IsHidden ("webadmin", doc.id)) {
                continue;
            }
            DocumentView view = Instantiate (_viewPicturePrefab, _webAdminDocsParent);
            view.InitDoc (doc);
            view.EnableLocalHide (doc.id, OnHideWebAdminRequested);
            _docViews.Add (view);
        }
    }

    private void InstantiateMine ()
    {
        if (_mineDocsParent == null) {
            return;
        }

        if (_localDocs != null) {
            foreach (UserDocument doc in _localDocs) {
                if (doc == null) {
                    continue;
                }
                // Build documents have no id here, so the name is the hide key.
                string key = doc.name;
                if (CampusInfosHideList.IsHidden ("build", key)) {
                    continue;
                }
                DocumentView view = Instantiate (_viewPicturePrefab, _mineDocsParent);
                view.InitDoc (doc);
                view.EnableLocalHide (key, OnHideBuildRequested);
                _docViews.Add (view);
            }
        }

        UserDocuments userDocs = AppManager.instance.userManager.docs;
        if (userDocs != null) {
            foreach (UserDocument doc in userDocs.docList) {
                // User documents are limited to campus info ones and get no local hide option.
                if (!doc.IsCampusInfo) {
                    continue;
                }
                DocumentView view = Instantiate (_viewPicturePrefab, _mineDocsParent);
                view.InitDoc (doc);
                _docViews.Add (view);
            }
        }

        if (_addDocButton != null) {
            // New views are appended as children, so the add button is moved back to the end.
            _addDocButton.transform.SetAsLastSibling ();
        }
    }

    private void ReconcileHideLists ()
    {
        EstablishmentDocuments establishmentDocs = AppManager.instance.userManager.establishmentDocs;
        // With no establishment list, the "webadmin" hide list is left untouched rather than
        // emptied.
        if (establishmentDocs != null && establishmentDocs.docList != null) {
            HashSet<string> availableWebAdminIds = new HashSet<string> ();
            foreach (EstablishmentDocument doc in establishmentDocs.docList) {
                if (doc.IsOwnedByEstablishment) {
                    availableWebAdminIds.Add (doc.id);
                }
            }
            CampusInfosHideList.Reconcile ("webadmin", availableWebAdminIds);
        }

        // With no build list, the "build" hide list is left untouched.
        if (_localDocs == null) {
            return;
        }
        HashSet<string> availableBuildIds = new HashSet<string> ();
        foreach (UserDocument doc in _localDocs) {
            if (doc != null) {
                availableBuildIds.Add (doc.name);
            }
        }
        CampusInfosHideList.Reconcile ("build", availableBuildIds);
    }

    private void OnHideWebAdminRequested (string id)
    {
        // Each hide rebuilds the whole widget, which also refreshes the restore counts.
        CampusInfosHideList.Hide ("webadmin", id);
        InstantiateDocs ();
    }

    private void OnHideBuildRequested (string name)
    {
        CampusInfosHideList.Hide ("build", name);
        InstantiateDocs ();
    }

    private void RefreshRestoreButtons ()
    {
        int nWebAdminHidden = CampusInfosHideList.CountHidden ("webadmin");
        if (_webAdminRestoreRow != null) {
            // Each row shows only when its section has hidden documents.
            _webAdminRestoreRow.SetActive (nWebAdminHidden > 0);
        }
        if (_webAdminRestoreLabel != null && nWebAdminHidden > 0) {
            // The label is set only when the count is above zero, filling the localized template
            // with it, e.g. 3. A hidden row keeps its old text.
            _webAdminRestoreLabel.text = string.Format (LangManager.L.Get (LOC_RESTORE_HIDDEN), nWebAdminHidden);
        }

        int nMineHidden = CampusInfosHideList.CountHidden ("build");
        if (_mineRestoreRow != null) {
            _mineRestoreRow.SetActive (nMineHidden > 0);
        }
        if (_mineRestoreLabel != null && nMineHidden > 0) {
            _mineRestoreLabel.text = string.Format (LangManager.L.Get (LOC_RESTORE_HIDDEN), nMineHidden);
        }
    }

    private void OnWebAdminRestoreClicked ()
    {
        List<(string id, string title)> list = new List<(string id, string title)> ();
        EstablishmentDocuments establishmentDocs = AppManager.instance.userManager.establishmentDocs;
        if (establishmentDocs != null) {
            foreach (string id in CampusInfosHideList.GetHidden ("webadmin")) {
                // Hidden ids with no matching current document are left out of the popup.
                EstablishmentDocument doc = establishmentDocs.GetDocumentFromId (id);
                if (doc != null) {
                    list.Add ((id, doc.title));
                }
            }
        }
        OpenRestorePopup (list, "webadmin");
    }

    private void OnMineRestoreClicked ()
    {
        List<(string id, string title)> list = new List<(string id, string title)> ();
        if (_localDocs != null) {
            foreach (string name in CampusInfosHideList.GetHidden ("build")) {
                UserDocument doc = _localDocs.Find (d => d != null && d.name == name);
                if (doc != null) {
                    // Build documents use their name both as key and as the title shown.
                    list.Add ((name, doc.name));
                }
            }
        }
        OpenRestorePopup (list, "build");
    }

    private void OpenRestorePopup (List<(string id, string title)> hidden, string section)
    {
        // An empty list opens no popup, e.g. when no hidden id matches a current document.
        if (hidden.Count == 0) {
            return;
        }
        PopupRestoreCampusDocs popup = AppManager.instance.popupManager.OpenPopup<PopupRestoreCampusDocs> (PopupManager.PopupId.RestoreCampusDocs, true);
        popup.Init (hidden);
        // The lambdas capture section, so restores go back to the hide list the popup was opened
        // for.
        popup.onRestoreOne += id => OnRestoreSingle (section, id);
        popup.onRestoreAll += () => OnRestoreAll (section);
    }

    private void OnRestoreSingle (string section, string id)
    {
        CampusInfosHideList.Unhide (section, id);
        InstantiateDocs ();
    }

    private void OnRestoreAll (string section)
    {
        CampusInfosHideList.UnhideAll (section);
        InstantiateDocs ();
    }

    private void ClearDocViews ()
    {
        if (_docViews != null) {
            foreach (DocumentView view in _docViews) {
                if (view != null) {
                    Destroy (view.gameObject);
                }
            }
        }
        // A fresh list is always assigned, so _docViews is non-null after every rebuild.
        _docViews = new List<DocumentView> ();
    }
}
