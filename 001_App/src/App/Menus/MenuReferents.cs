/*
 * Lists the current user's referents, their outgoing pending referent requests and their pending
 * invitations as rows cloned from a hidden template. Awake wires the buttons and starts a load.
 * LoadEnum fetches the three lists one after another and hands them to BuildRows, which rebuilds
 * the container. Deleting a referent goes through the static ConfirmRemoveReferent, which other
 * screens can call too. After the confirmation it runs the removal on AppManager and then calls
 * back, here Refresh. The invite button starts a ReferentInviteFlow that also ends with Refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Popups;
using App.Social;
using App.WebServices;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;
using LangManager = ExternalTools.LangManager;

namespace App.Menus
{
    /// <summary>
    /// Mes référents : the trusted contacts of the current user, with the referent requests
    /// and invitations that are still pending.
    /// </summary>
    public class MenuReferents : Menu
    {
        [Header("MenuReferents")]
        [SerializeField]
        TMPro.TextMeshProUGUI _titleLabel;
        [SerializeField]
        Transform _referentContainer;
        [SerializeField]
        ReferentRow _referentRowTemplate;
        [SerializeField]
        Button _inviteButton;
        [SerializeField]
        TMPro.TextMeshProUGUI _emptyLabel;

        /// <summary>
        /// Holds the rows made by the last BuildRows; its count decides whether the empty label
        /// shows.
        /// </summary>
        readonly List<ReferentRow> _rows = new List<ReferentRow>();
        MenuWidget_Top _top;

        protected override void Awake()
        {
            base.Awake();
            if (_titleLabel != null)
                _titleLabel.text = LangManager.L.Get("MenuReferents_Title");
            Guides.GuideAnchors.Register(this, "Invite", _inviteButton);
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null)
                _top.onBackClicked += OnBackClicked;
            // The template stays in the container, hidden, and is only cloned.
            if (_referentRowTemplate != null)
                _referentRowTemplate.gameObject.SetActive(false);
            if (_emptyLabel != null)
                _emptyLabel.gameObject.SetActive(false);
            if (_inviteButton != null)
                _inviteButton.onClick.AddListener(OnInviteClicked);
            // The list loads once here; later reloads come from deletions and the invite flow.
            Refresh();
        }

        protected override void OnDestroy()
        {
            if (_top != null)
                _top.onBackClicked -= OnBackClicked;
            if (_inviteButton != null)
                _inviteButton.onClick.RemoveListener(OnInviteClicked);
            base.OnDestroy();
        }

        void OnBackClicked()
        {
            Back();
        }

        void Refresh()
        {
            StartCoroutine(LoadEnum());
        }

        IEnumerator LoadEnum()
        {
            string token = AppManager.instance.userManager.token;
            WebServiceApiReferentsList wsRef = new WebServiceApiReferentsList(token);
            yield return wsRef.Run();
            List<App.Social.Referent> referents = ParseReferents(wsRef);
            List<App.Social.Relationship> pendingRefs = null;
            // Every page of pending relationships is fetched, and the callback stores the items.
            // The failed flag is not read, and a null list simply produces no request rows.
            yield return WebServices.PagedFetch.All(
                (limit, offset) => new WebServiceApiRelationshipsList(token, null, "pending", limit, offset),
                dic => new App.Social.RelationshipListResponse(dic).Items,
                (items, failed) => pendingRefs = items);
            WebServiceApiReferentInvitesList wsInv = new WebServiceApiReferentInvitesList(token);
            yield return wsInv.Run();
            List<App.Social.ReferentInvite> invites = ParseInvites(wsInv);
            // Only a failed referents list is worth a popup : the pending requests and
            // invites are shown when available.
            if (referents == null && wsRef.hasFailed)
            {
                PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (popup != null)
                {
                    popup.SetTitle(null);
                    popup.SetBody(LangManager.L.Get("Social_Error_Generic"));
                }
                yield break;
            }
            // When referents are null without a failed call, for example an unreadable result, the
            // rows are still built with the pending entries only.
            BuildRows(referents, OutgoingReferentRequests(pendingRefs), invites);
        }

        /// <summary>
        /// Keeps pending referent relationships sent by the current user, one per other user.
        /// HashSet.Add returns false on a repeat, so two requests to the same person give one row.
        /// A null input gives an empty list, so BuildRows can loop over the result without a check.
        /// </summary>
        static List<App.Social.Relationship> OutgoingReferentRequests(List<App.Social.Relationship> pending)
        {
            List<App.Social.Relationship> list = new List<App.Social.Relationship>();
            if (pending == null)
                return list;
            int myId = AppManager.instance.userManager.userId;
            HashSet<int> seen = new HashSet<int>();
            foreach (App.Social.Relationship r in pending)
            {
                if (r.IsReferent() && r.IsOutgoing(myId) && seen.Add(r.OtherUserId(myId)))
                    list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Returns null on a failed call, a null result or an exception while reading it. The
        /// caller tells these apart through ws.hasFailed.
        /// </summary>
        static List<App.Social.Referent> ParseReferents(WebServiceApiReferentsList ws)
        {
            if (ws.hasFailed)
                return null;
            Dictionary<string, object> dic = null;
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            if (dic == null)
                return null;
            return new App.Social.ReferentListResponse(dic).Items;
        }

        static List<App.Social.ReferentInvite> ParseInvites(WebServiceApiReferentInvitesList ws)
        {
            if (ws.hasFailed)
                return null;
            Dictionary<string, object> dic = null;
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            if (dic == null)
                return null;
            return new App.Social.ReferentInviteListResponse(dic).Items;
        }

        void BuildRows(
            List<App.Social.Referent> referents,
            List<App.Social.Relationship> requests,
            List<App.Social.ReferentInvite> invites)
        {
            _rows.Clear();
            if (_referentContainer == null || _referentRowTemplate == null)
                return;
            List<GameObject> toRemove = new List<GameObject>();
            // Children are gathered first and destroyed afterwards, and the template is skipped so
            // it can be cloned again. Unity's Destroy takes effect at the end of the frame.
            for (int i = _referentContainer.childCount - 1; i >= 0; i--)
            {
                Transform child = _referentContainer.GetChild(i);
                if (child != _referentRowTemplate.transform)
                    toRemove.Add(child.gameObject);
            }
            foreach (GameObject go in toRemove)
                Destroy(go);

            if (referents != null)
            {
                foreach (App.Social.Referent r in referents)
                {
                    string name = r.Name;
                    // The name is copied into a local per iteration so each row's delete callback
                    // keeps its own referent's name.
                    AddRow(name, SubtitleFor(r), r.Id, id => OnDeleteReferent(id, name));
                }
            }

            // Both pending lists come from the server : rows appear once per request
            // and refresh with the rest of the page.
            string pendingLabel = PendingLabel();
            int myId = AppManager.instance.userManager.userId;
            // Pending request and invite rows get no delete id or callback, and they share the
            // same pending subtitle.
            foreach (App.Social.Relationship req in requests)
                AddRow(req.OtherUserDisplayName(myId), pendingLabel);
            if (invites != null)
            {
                foreach (App.Social.ReferentInvite invite in invites)
                {
                    if (invite.IsPending)
                        AddRow(invite.Name, pendingLabel);
                }
            }

            // The page counts as empty only when there are no referents, requests or pending
            // invites; the label text is set just before it is shown.
            bool empty = _rows.Count == 0;
            if (_emptyLabel != null)
            {
                if (empty)
                    _emptyLabel.text = LocText.GetOr("MenuReferents_Empty", "Tu n'as pas encore de contact d'urgence.");
                _emptyLabel.gameObject.SetActive(empty);
            }
        }

        void AddRow(string name, string role, string deleteId = null, Action<string> onDelete = null)
        {
            // The template is inactive, so each clone must be activated explicitly.
            ReferentRow row = Instantiate(_referentRowTemplate, _referentContainer);
            row.gameObject.SetActive(true);
            row.SetData(name, role, deleteId, onDelete);
            _rows.Add(row);
        }

        /// <summary>
        /// Public so that other screens keep the same wording and the same delete call.
        /// </summary>
        public static string PendingLabel()
        {
            return LocText.GetOr("MenuReferents_Pending", "En attente");
        }

        /// <summary>
        /// An empty id does nothing. On validation the removal coroutine runs on AppManager, so it
        /// keeps going even if the calling screen closes.
        /// </summary>
        public static void ConfirmRemoveReferent(string referentId, string name, Action onDone)
        {
            if (string.IsNullOrEmpty(referentId))
                return;
            PopupConfirm popup = AppManager.instance.popupManager
                .OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            if (popup == null)
                return;
            popup.SetTitle(LangManager.L.Get("MenuReferents_Delete_Title"));
            // A null name becomes empty and Trim drops the space left before the text, so "{0}
            // ne…" with no name gives "ne…".
            string safeName = string.IsNullOrEmpty(name) ? "" : name;
            popup.SetBody(string.Format(
                LocText.GetOr("MenuReferents_Delete_BodyNotified",
                    "{0} ne recevra plus tes alertes. Cette personne sera prévenue du retrait."), safeName).Trim());
            popup.SetButtonLabels(LocText.GetOr("MenuReferents_Delete_Confirm", "Retirer"), null);
            popup.onValidPopup += () => AppManager.instance.StartCoroutine(RemoveReferentEnum(referentId, onDone));
        }

        void OnDeleteReferent(string id, string name)
        {
            ConfirmRemoveReferent(id, name, Refresh);
        }

        static IEnumerator RemoveReferentEnum(string id, Action onDone)
        {
            AppManager.instance.Lock(false, 1.5f);
            WebServiceApiReferentDelete ws = new WebServiceApiReferentDelete(
                AppManager.instance.userManager.token, id);
            yield return ws.Run();
            AppManager.instance.Unlock();
            // 404 = already gone : still a success from the user's point of view.
            if (ws.hasFailed && ws.errorCode != 404)
            {
                PopupInfo popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (popup != null)
                {
                    popup.SetTitle(LocText.GetOr("MenuReferents_Delete_Confirm", "Retirer"));
                    popup.SetBody(LocText.GetOr("MenuReferents_Delete_Error", "Le retrait n'a pas abouti. Réessaie."));
                }
            }
            // onDone runs after success and failure alike, so the list reloads either way.
            onDone?.Invoke();
        }

        /// <summary>
        /// Joins the type and channel labels with " · " and falls back to whichever one exists. A
        /// null referent gives null.
        /// </summary>
        static string SubtitleFor(App.Social.Referent r)
        {
            string typeKey = r != null ? r.TypeLocKey() : null;
            string typeLabel = string.IsNullOrEmpty(typeKey) ? null : LangManager.L.Get(typeKey);
            string channelLabel = r != null ? LangManager.L.Get(r.ChannelLocKey()) : null;
            if (string.IsNullOrEmpty(typeLabel))
                return channelLabel;
            if (string.IsNullOrEmpty(channelLabel))
                return typeLabel;
            return typeLabel + " · " + channelLabel;
        }

        void OnInviteClicked()
        {
            // Each click creates a new flow, which reloads the list when it finishes.
            ReferentInviteFlow flow = new ReferentInviteFlow();
            flow.Start(Refresh);
        }
    }
}
