/*
 * Lists the user's blocked relationships, fetched page by page through PagedFetch, and lets the
 * user unblock one by deleting that relationship after confirmation. Refresh runs on Start and on
 * each later Activation, and tracks the running fetch in _refreshRoutine so a new refresh replaces
 * the old one. Every AppManager lock goes through TakeLock and ReleaseLock, which count them in
 * _locksHeld. That count lets OnDisable release locks whose coroutines were stopped before
 * reaching their own release. After an unblock, whether it succeeded or not, the list is
 * refreshed.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using App.Managers;
using App.Popups;
using App.Social;
using App.WebServices;

namespace App.Menus
{
    /// <summary>
    /// Gestion des personnes bloquées : liste des relations `blocked`.
    /// Débloquer = supprimer la relation.
    /// </summary>
    public class MenuBlockedContacts : Menu
    {
        [Header("MenuBlockedContacts")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private Transform _rowsParent;
        [SerializeField] private ContactRow _rowPrefab;
        [SerializeField] private TextMeshProUGUI _emptyLabel;

        private MenuWidget_Top _top;
        /// <summary>
        /// Built once in Awake and shared by every row; only the unblock action is wired.
        /// </summary>
        private ContactRow.Callbacks _callbacks;
        private readonly List<ContactRow> _rows = new List<ContactRow>();
        /// <summary>
        /// The running RefreshEnum, or null when none is pending.
        /// </summary>
        private Coroutine _refreshRoutine;
        /// <summary>
        /// Set in Start so that Activation refreshes only once Start has already triggered the
        /// first load.
        /// </summary>
        private bool _started;

        // Verrous comptés : une désactivation en cours de chargement doit tous les relâcher.
        private int _locksHeld;

        // ================================================================================
        protected override void Awake()
        {
            base.Awake();

            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) { _top.onBackClicked += OnBackClicked; }

            if (_titleLabel != null) { _titleLabel.text = LocText.GetOr("MenuBlockedContacts_Title", "Personnes bloquées"); }
            if (_emptyLabel != null) { _emptyLabel.gameObject.SetActive(false); }
            _callbacks = new ContactRow.Callbacks { OnUnblock = OnUnblockClicked };
        }

        // ================================================================================
        protected override void OnDestroy()
        {
            if (_top != null) { _top.onBackClicked -= OnBackClicked; }
            base.OnDestroy();
        }

        // ================================================================================
        protected override void Start()
        {
            base.Start();
            _started = true;
            Refresh();
        }

        // ================================================================================
        protected override void Activation()
        {
            base.Activation();
            if (_started) { Refresh(); }
        }

        // ================================================================================
        private void OnDisable()
        {
            if (_refreshRoutine != null) { StopCoroutine(_refreshRoutine); }
            _refreshRoutine = null;
            // Every counted lock is released. A coroutine that still reaches its own ReleaseLock
            // later finds the counter at zero, and that release does nothing.
            while (_locksHeld > 0) { ReleaseLock(); }
        }

        // ================================================================================
        private void TakeLock()
        {
            _locksHeld++;
            AppManager.instance.Lock(false, 1.5f);
        }

        // ================================================================================
        private void ReleaseLock()
        {
            // This guard keeps the number of Unlock calls from exceeding the Lock calls this menu
            // made.
            if (_locksHeld <= 0) { return; }
            _locksHeld--;
            // The null-conditional lets a release during teardown pass quietly when the AppManager
            // instance is gone.
            AppManager.instance?.Unlock();
        }

        // ================================================================================
        private void Refresh()
        {
            // A stopped RefreshEnum never reaches its own ReleaseLock, so its lock is released
            // here before the new run takes one.
            if (_refreshRoutine != null) { StopCoroutine(_refreshRoutine); ReleaseLock(); }
            _refreshRoutine = StartCoroutine(RefreshEnum());
        }

        // ================================================================================
        private IEnumerator RefreshEnum()
        {
            TakeLock();
            // The token is read once and captured by the request factory, so every page uses the
            // same one.
            string token = AppManager.instance.userManager.token;
            List<Relationship> blocked = null;
            bool failed = false;
            // PagedFetch.All is given three things: a factory that builds one list request with
            // the blocked filter for each limit and offset, a parser turning each page into
            // relationships, and a callback that stores the items and the failure flag.
            yield return PagedFetch.All<Relationship>(
                (limit, offset) => new WebServiceApiRelationshipsList(token, null, "blocked", limit, offset),
                dic => new RelationshipListResponse(dic).Items,
                (items, f) => { blocked = items; failed = f; });
            ReleaseLock();
            _refreshRoutine = null;

            // A null result becomes an empty list, so BuildRows can read Count without a null
            // check.
            BuildRows(blocked ?? new List<Relationship>(), failed);
        }

        // ================================================================================
        private void BuildRows(List<Relationship> items, bool failed)
        {
            ClearRows();
            // The error text appears only when no items arrived. If items come back together with
            // the failure flag, they are listed and the flag is not shown.
            if (items.Count == 0) { ShowEmpty(failed ? LangManager.L.Get("Social_Error_Generic") : EmptyText()); return; }
            if (_emptyLabel != null) { _emptyLabel.gameObject.SetActive(false); }

            // The current user's id is passed to each row so it can pick out the other party, as
            // OnUnblockClicked does with OtherUserDisplayName.
            int me = AppManager.instance.userManager.userId;
            foreach (Relationship r in items)
            {
                ContactRow row = Instantiate(_rowPrefab, _rowsParent);
                row.SetData(r, me, _callbacks, true);
                _rows.Add(row);
            }
        }

        // ================================================================================
        private void ClearRows()
        {
            foreach (ContactRow r in _rows)
            {
                if (r != null) { Destroy(r.gameObject); }
            }
            _rows.Clear();
        }

        // ================================================================================
        private void ShowEmpty(string text)
        {
            if (_emptyLabel == null) { return; }
            _emptyLabel.text = text;
            _emptyLabel.gameObject.SetActive(true);
        }

        // ================================================================================
        private static string EmptyText()
        {
            return LocText.GetOr("MenuBlockedContacts_Empty", "Tu n'as bloqué personne.");
        }

        #region Events

        private void OnBackClicked() { Back(); }

        // ================================================================================
        private void OnUnblockClicked(Relationship r)
        {
            int me = AppManager.instance.userManager.userId;
            string other = r.OtherUserDisplayName(me);
            // With no display name, the other user's id is shown instead, for example #42.
            if (string.IsNullOrEmpty(other)) { other = "#" + r.OtherUserId(me); }

            PopupConfirm p = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            // Without a confirm popup, the unblock proceeds at once.
            if (p == null) { StartCoroutine(UnblockEnum(r)); return; }
            p.SetTitle(LangManager.L.Get("MenuContacts_Action_Unblock"));
            p.SetBody(other + "\n\n" + LocText.GetOr("MenuBlockedContacts_Unblock_Body",
                "Cette personne pourra de nouveau t'envoyer une demande. Vous n'êtes plus en contact : pour vous écrire, il faudra une nouvelle demande."));
            // Only the validate button gets a custom label; null is passed for the other one.
            p.SetButtonLabels(LangManager.L.Get("MenuContacts_Action_Unblock"), null);
            p.onValidPopup += () => { StartCoroutine(UnblockEnum(r)); };
        }

        // ================================================================================
        private IEnumerator UnblockEnum(Relationship r)
        {
            TakeLock();
            WebServiceApiRelationshipDelete w = new WebServiceApiRelationshipDelete(
                AppManager.instance.userManager.token, r.Id);
            yield return w.Run();
            ReleaseLock();

            // A 404 is not reported, so a relationship that is already gone counts as unblocked.
            // Any other failure shows the generic error popup.
            if (w.hasFailed && w.errorCode != 404)
            {
                PopupInfo pi = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (pi != null)
                {
                    pi.SetTitle(null);
                    pi.SetBody(LangManager.L.Get("Social_Error_Generic"));
                }
            }
            // The list is refetched in every case so it matches the server.
            Refresh();
        }
        #endregion
    }
}
