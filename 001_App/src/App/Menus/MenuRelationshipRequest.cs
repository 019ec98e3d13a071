using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Social;
using App.WebServices;
using App.Guides;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Menus
{
    /// <summary>
    /// Ecran unique pour ajouter quelqu'un (remplace
    /// l'Add Friend + l'ex-People). Champ de saisie + bouton rechercher +
    /// liste. Cycle : SearchEnum -> GET /api/users?search= (Etape 2) -> liste.
    /// Cliquer "Ajouter" cree une demande (POST /api/relationships,
    /// Etape 3) ; le serveur auto-accepte si l'autre nous avait deja demande.
    /// </summary>
    public class MenuRelationshipRequest : Menu
    {
        [Header("MenuRelationshipRequest")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TMP_InputField _searchInput;
        [SerializeField] private Button _searchButton;
        [SerializeField] private Transform _rowsParent;
        [SerializeField] private UserSearchRow _rowPrefab;
        [SerializeField] private TextMeshProUGUI _emptyLabel;
        [SerializeField] private TextMeshProUGUI _statusLabel;

        private MenuWidget_Top _top;
        private readonly List<UserSearchRow> _rows = new List<UserSearchRow>();
        private readonly List<ContactEntry> _contacts = new List<ContactEntry>();
        /// <summary>
        /// Counts distinct accepted contacts before AlreadyHandled filters them. This separates "no
        /// contacts at all" (0) from "all already handled" (_contacts empty).
        /// </summary>
        private int _contactsSeen;
        /// <summary>
        /// At most one search and one contact load run at a time; both are stopped and restarted
        /// rather than run alongside each other.
        /// </summary>
        private Coroutine _searchRoutine;
        private Coroutine _contactsRoutine;

        // Groupe cible pour "Ajouter un membre" (0 = ajout d'ami habituel)
        private int _groupId;
        private System.Action _onGroupMemberAdded;

        /// <summary>
        /// memberIds is copied, so later changes to the caller's list don't affect filtering. null
        /// means no known members.
        /// </summary>
        public void SetGroupContext(int groupId, Action onAdded, bool contactsOnly = false,
            List<int> memberIds = null)
        {
            _groupId = groupId;
            _onGroupMemberAdded = onAdded;
            _contactsOnly = contactsOnly;
            _groupMemberIds.Clear();
            if (memberIds != null) _groupMemberIds.AddRange(memberIds);
        }

        // Categorisation d'un contact existant (v1.27.0, brief ami-categories-detail.md)
        private int _categoryId;
        private string _categoryName;
        private System.Action _onCategoryFiled;

        // Choix d'un referent (banniere de l'ecran Contacts) : filtre sur les
        // contacts qui n'ont pas deja ce role. Distinct d'un ajout d'ami.
        private bool _referentMode;
        private System.Action _onReferentAdded;

        /// <summary>
        /// Unlike the group context, this sets no contacts-only flag, so a filter with no match can
        /// still fall back to the directory search.
        /// </summary>
        public void SetCategoryContext(int categoryId, string categoryName, Action onFiled)
        {
            _categoryId = categoryId;
            _categoryName = categoryName;
            _onCategoryFiled = onFiled;
        }

        public void SetReferentContext(Action onAdded)
        {
            _referentMode = true;
            _onReferentAdded = onAdded;
        }

        // Restreint la recherche aux contacts existants (v1.26.4, brief
        // people-bugs-v1.26.2-correctif.md section 3, et cle memoire
        // dejaMembre) :
        //  - onglet Amis : ressembler a un annuaire expose un seul champ pour
        //    tout trouver ; l'utilisateur ne parvient plus a distinguer "rentrer
        //    un ami a l'ecole" de "chercher un parent pour un enfant existant".
        //    Un ami ne peut etre que contact ou rien d'autre (ni parent, ni
        //    referent, ni membre du personnel) : on ne cherche donc que parmi
        //    les contacts.
        //  - dialogue "Ajouter un membre" d'un groupe : le brief indique
        //    "GET /api/users?search= (contacts)", on borne de la meme facon et
        //    l'independance par groupe (une adulte peut etre dans plusieurs
        //    groupes) reste gerée par la double check dejaMembre.
        private bool _contactsOnly;
        private readonly List<int> _groupMemberIds = new List<int>();

        /// <summary>
        /// Every context is reset before leaving, so the next caller starts as a plain friend
        /// request unless it sets a context again.
        /// </summary>
        public override void Back()
        {
            _groupId = 0;
            _onGroupMemberAdded = null;
            _contactsOnly = false;
            _groupMemberIds.Clear();
            _categoryId = 0;
            _categoryName = null;
            _onCategoryFiled = null;
            _referentMode = false;
            _onReferentAdded = null;
            base.Back();
        }

        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null)
            {
                _titleLabel.text = L.Get("MenuAddFriend_Title");
                _titleLabel.overflowMode = TextOverflowModes.Ellipsis;
            }
            // Includes inactive children so the top bar is found even when it is hidden at Awake.
            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) _top.onBackClicked += OnBackClicked;
            if (_searchButton != null)
                _searchButton.onClick.AddListener(OnSearchClicked);

            GuideAnchors.Register(this, "SearchInput", _searchInput);
            GuideAnchors.Register(this, "SearchButton", _searchButton);
            GuideAnchors.RegisterList(this, "Results", _rowsParent);

            // Recherche au fil de la frappe pour un compte enfant + un adulte
            // (v1.26.1, NOUVEAU_1.26.1.md section IV) : un filtre sur place pour
            // les contacts (v1.26.4, cf. _contactsOnly).
            if (_searchInput != null)
            {
                _searchInput.onSubmit.AddListener(OnSearchSubmitted);
                _searchInput.onValueChanged.AddListener(OnSearchChanged);
            }
            if (_emptyLabel != null) _emptyLabel.gameObject.SetActive(false);
            if (_statusLabel != null) _statusLabel.gameObject.SetActive(false);
        }

        protected override void OnDestroy()
        {
            if (_top != null) _top.onBackClicked -= OnBackClicked;
            if (_searchButton != null) _searchButton.onClick.RemoveListener(OnSearchClicked);
            if (_searchInput != null)
            {
                _searchInput.onSubmit.RemoveListener(OnSearchSubmitted);
                _searchInput.onValueChanged.RemoveListener(OnSearchChanged);
            }
            base.OnDestroy();
        }

        protected override void Activation()
        {
            base.Activation();
            // Clears the guard in case the screen was left while an add was still running.
            _adding = false;
            if (_titleLabel != null)
            {
                if (_categoryId > 0)
                    _titleLabel.text = string.Format(L.Get("MenuContacts_AddToCategory_Title"), _categoryName);
                else
                    _titleLabel.text = L.Get(_groupId > 0 ? "MenuGroupDetail_AddMember"
                        : _referentMode ? "MenuReferents_Add_Title"
                        : "MenuAddFriend_Title");
            }
            if (_searchInput != null)
            {
                // Without notify, so OnSearchChanged doesn't filter a contact list that is about
                // to be reloaded.
                _searchInput.SetTextWithoutNotify("");
                if (_searchInput.placeholder is TextMeshProUGUI ph)
                    ph.text = !UsesContacts() ? L.Get("MenuAddFriend_SearchPlaceholder")
                        : _contactsOnly ? L.Get("MenuAddFriend_SearchContactsPlaceholder")
                        // v1.39.1, etape 6 : un contact OU une personne du repertoire.
                        : LocText.GetOr("MenuAddFriend_SearchContactsOrDirectoryPlaceholder",
                            "Rechercher un contact ou une personne...");
            }
            ClearRows();
            HideEmpty();
            _contacts.Clear();
            _contactsSeen = 0;
            if (_statusLabel != null) _statusLabel.gameObject.SetActive(false);
            // A load left over from a previous activation is stopped before _contacts is refilled,
            // so two loads can't add to the same list.
            if (_contactsRoutine != null) StopCoroutine(_contactsRoutine);
            _contactsRoutine = null;
            if (UsesContacts())
                _contactsRoutine = StartCoroutine(LoadContactsEnum());
        }

        void OnBackClicked() => Back();
        void OnSearchClicked() => TriggerSearch();
        void OnSearchSubmitted(string _) => TriggerSearch();

        // Ajout dans un groupe, un classement ou un referent : tout part des
        // contacts acceptes.
        private bool UsesContacts() => _categoryId > 0 || _groupId > 0 || _referentMode;

        // Contacts : filtre en direct, sans appel reseau, a chaque frappe.
        void OnSearchChanged(string q)
        {
            // While contacts are loading, _contactsRoutine is non-null and typing is ignored; the
            // load ends by showing the current field text.
            if (!UsesContacts() || _contactsRoutine != null) return;
            if (_searchRoutine != null)
            {
                StopCoroutine(_searchRoutine);
                _searchRoutine = null;
            }
            ShowContacts(q);
        }

        void TriggerSearch()
        {
            if (_searchInput == null) return;
            string q = _searchInput.text != null ? _searchInput.text.Trim() : "";

            // Onglet Amis, ou dialogue "Ajouter un membre" d'un groupe : on ne
            // cherche que parmi les contacts (v1.26.4). Inutile d'ouvrir un
            // champ qui designe une autre adulte puis de la refuser cote serveur.
            // Onglet Contacts (v1.27.0) : son champ affiche aussi le repertoire,
            // il sert a chercher les contacts a categoriser, pas a en inviter de
            // nouveaux (une recherche sans resultat ramene vers Nouveau).
            if (UsesContacts())
            {
                // Returning here drops the query; it is applied when the load finishes.
                if (_contactsRoutine != null) return; // chargement des contacts encore en cours
                ShowContacts(q);
                // In contacts mode, the directory search runs only when no contact matched and the
                // flow isn't contacts-only.
                if (_rows.Count > 0 || _contactsOnly) return;
            }
            // An empty query never reaches the server.
            if (string.IsNullOrEmpty(q)) return;
            if (_searchRoutine != null) StopCoroutine(_searchRoutine);
            _searchRoutine = StartCoroutine(SearchEnum(q));
        }

        // Liste complete des relations acceptees, en recuperant toutes les pages.
        IEnumerator LoadContactsEnum()
        {
            AppManager.instance.Lock(this, false, 1.5f);
            string token = AppManager.instance.userManager.token;
            int currentUserId = AppManager.instance.userManager.userId;
            List<Relationship> accepted = null; bool failed = false;
            // PagedFetch gathers every page before calling back. failed may be true even when
            // accepted is null.
            yield return PagedFetch.All<Relationship>(
                (limit, offset) => new WebServiceApiRelationshipsList(token, null, "accepted", limit, offset),
                dic => new RelationshipListResponse(dic).Items,
                (items, fail) => { accepted = items; failed = fail; });

            // Qui est referent, pour ecarter ceux qui le sont deja.
            _referentIds.Clear();
            if (accepted == null) accepted = new List<Relationship>();
            // Referent ids are collected from every accepted relationship first, so AlreadyHandled
            // can see all of them.
            foreach (var r in accepted)
                if (r.IsReferent()) _referentIds.Add(r.OtherUserId(currentUserId));

            foreach (var r in accepted)
            {
                int otherId = r.OtherUserId(currentUserId);
                // Drops invalid ids and relationships that point back to the current user.
                if (otherId <= 0 || otherId == currentUserId) continue;
                // Duplicate relationships to the same person make a single entry, with the first
                // one's id and categories.
                if (_contacts.Exists(c => c.Hit.Id == otherId)) continue;
                _contactsSeen++;
                if (AlreadyHandled(r, otherId)) continue;
                _contacts.Add(new ContactEntry
                {
                    Hit = ContactHit(otherId, r.OtherUserDisplayName(currentUserId)),
                    RelationshipId = r.Id,
                    CategoryIds = r.CategoryIds
                });
            }

            // Unlock and clearing _contactsRoutine happen before any display, so typing works
            // again even after a failure.
            AppManager.instance.Unlock(this);
            _contactsRoutine = null;
            if (failed)
            {
                ClearRows();
                ShowEmpty(L.Get("Social_Error_Generic"));
                yield break;
            }
            ShowContacts(_searchInput != null ? _searchInput.text : "");
        }

        // Contact deja traite : pas de ligne, sinon l'adulte se reproposait a
        // l'identique apres une inscription reussie.
        bool AlreadyHandled(Relationship r, int otherId)
        {
            // Only one rule applies, in the same priority as OnAddClicked: category, then group,
            // then referent. A plain friend request filters nothing.
            if (_categoryId > 0)
                return r.CategoryIds != null && r.CategoryIds.Contains(_categoryId);
            if (_groupId > 0)
                return _groupMemberIds.Contains(otherId);
            return _referentMode && _referentIds.Contains(otherId);
        }

        IEnumerator SearchEnum(string q)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            // The server is asked for at most 20 results.
            var ws = new WebServiceApiUsersSearch(AppManager.instance.userManager.token, q, 20);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            ClearRows();
            if (ws.hasFailed) { ShowEmpty(L.Get("Social_Error_Generic")); yield break; }

            Dictionary<string, object> dic = null;
            // A response that can't be parsed is treated like an empty result rather than an
            // error.
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            var list = dic != null ? new UserSearchResponse(dic) : null;
            if (list == null || list.Items.Count == 0)
            {
                ShowEmpty(L.Get("MenuContacts_Empty_Generic"));
                yield break;
            }
            HideEmpty();

            int currentUserId = AppManager.instance.userManager.userId;
            foreach (var hit in list.Items)
            {
                // Rows filtered out here can leave the list empty even though the server returned
                // results, hence the second empty check below.
                if (hit.Id == currentUserId) continue;                 // pas soi-meme
                if (_groupId > 0 && _groupMemberIds.Contains(hit.Id)) continue; // deja membre
                AddRow(hit, DirectoryLinkLabel(hit));
            }
            if (_rows.Count == 0) ShowEmpty(L.Get("MenuContacts_Empty_Generic"));
        }

        // Repertoire complet (v1.27.3, cf. ``ami-categories-detail.md``
        // section 3) : une personne deja rattachee a l'ecole reste affichee,
        // son lien est signale dans la ligne (bouton masque par
        // ``UserSearchRow.SetLinkedState``) plutot que retiree. Le lien recommande
        // etait invisible tant qu'il gardait un lien dans un autre groupe, le
        // message "aucun resultat" interpretant alors un etat legitime comme
        // l'absence de donnee.
        string DirectoryLinkLabel(UserSearchResult hit)
        {
            // Blocked is flagged in every mode. The other statuses are flagged only in the plain
            // directory flow.
            string status = hit != null ? hit.RelationshipStatus : null;
            if (status == "blocked") return "MenuAddFriend_Row_Blocked";
            // Ecran Contacts (v1.27.0) : ajouter un ami de l'organisation,
            // pas un lien "Enfant/Parent/Referent" deja cree vers une autre
            // personne de l'organisation. Il retombe alors sur
            // "MenuAddFriend_NoContactToAdd" : la bonne issue de parcours.
            if (UsesContacts()) return null;
            if (status == "accepted") return "MenuAddFriend_Row_AlreadyLinked";
            if (status == "pending_out" || status == "pending_in") return "MenuAddFriend_Row_Pending";
            return null;
        }

        // Filtre sur la liste des contacts charges (v1.26.4).
        // Liste + filtre (v1.27.0) : les contacts, sur le compte ``contact``
        // de chaque relation (astuce debut de fix, ``diagnostique.md``
        // section 4). Sert aussi la recherche quand elle ne trouve rien.
        void ShowContacts(string query)
        {
            ClearRows();
            // An empty or whitespace-only query lists every contact.
            string q = query != null ? query.Trim() : "";
            foreach (var c in _contacts)
                if (q.Length <= 0 || Matches(c.Hit, q)) AddRow(c.Hit);

            if (_rows.Count > 0) { HideEmpty(); return; }
            // Distinguer "aucun contact disponible" de "contacts bien la, mais aucun
            // trouve pour cette recherche" : le premier ramenait l'adulte vers le
            // repertoire (ecran Amis), alors que c'est ici le seul endroit connu.
            if (_contactsSeen == 0)
            {
                // Falls back to the generic text when the directory-specific key has no
                // translation.
                ShowEmpty(_contactsOnly ? L.Get("MenuContacts_Empty_Amis")
                    : LocText.GetOr("MenuAddFriend_NoContacts_Directory",
                        L.Get("MenuContacts_Empty_Amis")));
                return;
            }
            if (_contacts.Count == 0)
            {
                ShowEmpty(_contactsOnly ? L.Get("MenuAddFriend_NoContactToAdd")
                    : LocText.GetOr("MenuAddFriend_NoContactToAdd_Directory",
                        L.Get("MenuAddFriend_NoContactToAdd")));
                return;
            }
            if (_contactsOnly) ShowEmpty(L.Get("MenuAddFriend_NoContactMatch"));
            else ShowEmpty(L.Get("MenuAddFriend_NoContactMatch_Directory"));
        }

        static bool Matches(UserSearchResult c, string q)
        {
            var name = c != null ? c.DisplayName : null;
            return !string.IsNullOrEmpty(name)
                && name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Le signalement du contact suffit a le joindre ; UserSearchResult demeure
        // le type commun des deux listes.
        static UserSearchResult ContactHit(int id, string displayName)
        {
            var dic = new Dictionary<string, object>();
            dic.Add("id", id);
            // A missing name is shown as "#" followed by the id, so the row is never blank. Search
            // matching then runs against that text.
            dic.Add("pseudo", string.IsNullOrEmpty(displayName) ? "#" + id : displayName);
            return new UserSearchResult(dic);
        }

        void AddRow(UserSearchResult hit, string linkedLocKey = null)
        {
            if (_rowPrefab == null || _rowsParent == null) return;
            var row = Instantiate(_rowPrefab, _rowsParent);
            // The row calls back with this same hit object; OnAddClicked finds its contact by
            // reference, so the instance must not be replaced.
            row.SetData(hit, OnAddClicked);
            row.SetLinkedState(linkedLocKey);
            _rows.Add(row);
        }

        bool _adding;

        void OnAddClicked(UserSearchResult hit)
        {
            if (_adding) return;
            // Reference match; directory results have no entry, so in category mode they fall
            // through to the group, referent or friend flow.
            var contact = _contacts.Find(c => c.Hit == hit);
            var r = _categoryId > 0 && contact != null
                ? FileInCategoryEnum(contact)
                : _groupId > 0 ? AddMemberEnum(hit)
                : _referentMode ? SendReferentEnum(hit)
                : SendRequestEnum(hit);
            // The routine is built before the guard is set, but its body doesn't run until
            // AddingEnum starts it, so a second click is still refused.
            StartCoroutine(AddingEnum(r));
        }

        // Un double clic dans l'attente envoyait la demande deux fois ; le bouton
        // reagit deja sur l'image, le drapeau complete sur le code.
        IEnumerator AddingEnum(IEnumerator routine)
        {
            _adding = true;
            yield return routine;
            _adding = false;
        }

        // Met une relation existante dans la categorie du bouton
        // (``ami-categories-detail.md`` section 3) : on n'envoie pas une
        // demande d'ami, le contact l'est deja.
        IEnumerator FileInCategoryEnum(ContactEntry contact)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            // The contact's category list is copied, so a failed call leaves the local entry
            // unchanged. The category is added only once.
            var ids = contact.CategoryIds != null
                ? new List<int>(contact.CategoryIds) : new List<int>();
            if (!ids.Contains(_categoryId)) ids.Add(_categoryId);
            var ws = new WebServiceApiRelationshipSetCategories(
                AppManager.instance.userManager.token, contact.RelationshipId, ids);
            yield return ws.Run();
            AppManager.instance.Unlock(this);
            if (ws.hasFailed) { ShowStatus(L.Get("Social_Error_Generic")); yield break; }
            _onCategoryFiled?.Invoke();
            Back();
        }

        // POST /api/relationships avec role=referent : lien adulte->adulte,
        // approuve d'office cote serveur.
        IEnumerator SendReferentEnum(UserSearchResult hit)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            var ws = new WebServiceApiRelationshipCreate(
                AppManager.instance.userManager.token, hit.Id, "referent");
            yield return ws.Run();
            AppManager.instance.Unlock(this);
            if (ws.hasFailed)
            {
                if (ws.errorCode == 400) ShowStatus(L.Get("MenuAddFriend_Error_Self"));
                else ShowStatus(L.Get("Social_Error_Generic"));
                yield break;
            }
            // A 200 reply means the link already existed; any other success code counts as newly
            // created. The callback still fires in both cases.
            ShowStatus(L.Get(ws.errorCode == 200 ? "MenuAddFriend_AlreadyLinked" : "MenuAddFriend_Success"));
            _onReferentAdded?.Invoke();
            // Leaves the status visible before going back.
            yield return new WaitForSeconds(1.2f);
            Back();
        }

        // POST /api/groups/{id}/members avec l'utilisateur choisi. Un 403 signifie
        // qu'il n'est pas un contact accepte (card 11.3 ; une relation en
        // referent ne vaut pas contact).
        IEnumerator AddMemberEnum(UserSearchResult hit)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            var ws = new WebServiceApiGroupMemberAdd(
                AppManager.instance.userManager.token, _groupId, hit.Id,
                "member");
            yield return ws.Run();
            AppManager.instance.Unlock(this);
            if (ws.hasFailed)
            {
                // On failure the screen stays open, so the user can pick someone else.
                if (ws.errorCode == 403) ShowStatus(L.Get("MenuGroupDetail_AddMember_NotContact"));
                else ShowStatus(L.Get("Social_Error_Generic"));
                yield break;
            }
            _onGroupMemberAdded?.Invoke();
            Back();
        }

        IEnumerator SendRequestEnum(UserSearchResult hit)
        {
            AppManager.instance.Lock(this, false, 1.5f);
            var ws = new WebServiceApiRelationshipCreate(
                AppManager.instance.userManager.token, hit.Id, "ami");
            yield return ws.Run();
            AppManager.instance.Unlock(this);
            if (ws.hasFailed)
            {
                if (ws.errorCode == 400) ShowStatus(L.Get("MenuAddFriend_Error_Self"));
                else ShowStatus(L.Get("Social_Error_Generic"));
                yield break;
            }
            // hasFailed is false here, so errorCode carries the success status: 200 for an
            // existing request, anything else for a new one.
            string msg = ws.errorCode == 200
                ? L.Get("MenuAddFriend_AlreadyLinked")     // demande deja existante
                : L.Get("MenuAddFriend_Success");           // demande envoyee
            ShowStatus(msg);
            yield return new WaitForSeconds(1.2f);
            Back();
        }

        void ShowStatus(string text)
        {
            if (_statusLabel == null) return;
            _statusLabel.text = text;
            _statusLabel.gameObject.SetActive(true);
        }

        void ShowEmpty(string text)
        {
            if (_emptyLabel == null) return;
            _emptyLabel.text = text;
            _emptyLabel.gameObject.SetActive(true);
        }

        void HideEmpty()
        {
            if (_emptyLabel != null) _emptyLabel.gameObject.SetActive(false);
        }

        void ClearRows()
        {
            // Rows already destroyed elsewhere compare equal to null and are skipped.
            foreach (var r in _rows) if (r != null) Destroy(r.gameObject);
            _rows.Clear();
        }

        // Relation reconnue dans l'annuaire, avec la categorie si elle en a
        // deja une (retirer d'une categorie revient a la vider :
        // ``diagnostique.md`` section 2).
        class ContactEntry
        {
            public UserSearchResult Hit;
            public int RelationshipId;
            public List<int> CategoryIds;
        }

        // Qui est deja referent (pour ne pas proposer de nouveau), charge a
        // l'activation par la meme relation GET que le filtre de recherche.
        readonly HashSet<int> _referentIds = new HashSet<int>();
    }
}
