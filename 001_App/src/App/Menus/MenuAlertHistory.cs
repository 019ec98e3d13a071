/*
 * Fetches the user's alert history once, when the menu wakes, and lists each alert as a row cloned
 * from a hidden template. Each row shows the alert's type label, its time and a
 * delivered-over-total count. LoadEnum holds the AppManager lock only around the request, then
 * hands the parsed list, or null, to BuildRows. BuildRows removes every child of the container
 * except the template, then either shows the empty label or fills the list.
 */
using System.Collections;
using System.Collections.Generic;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using App.Managers;
using App.Social;
using App.WebServices;

namespace App.Menus
{
    public class MenuAlertHistory : Menu
    {
        [Header("MenuAlertHistory")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private Transform _listContainer;
        [SerializeField] private ReferentRow _rowTemplate;
        [SerializeField] private TextMeshProUGUI _emptyLabel;

        private MenuWidget_Top _top;
        /// <summary>
        /// Tracks the rows built for the current list. BuildRows only empties this list, because it
        /// removes old rows by walking the container's children instead.
        /// </summary>
        private readonly List<ReferentRow> _rows = new List<ReferentRow>();

        // ================================================================================
        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null) { _titleLabel.text = LangManager.L.Get("MenuAlertHistory_Title"); }

            _top = GetComponentInChildren<MenuWidget_Top>(true);
            if (_top != null) { _top.onBackClicked += OnBackClicked; }

            // The template stays in the container, hidden, and is the source every row is cloned
            // from.
            if (_rowTemplate != null) { _rowTemplate.gameObject.SetActive(false); }
            if (_emptyLabel != null) { _emptyLabel.gameObject.SetActive(false); }

            // The load starts from Awake and nowhere else, so the history is fetched once per menu
            // instance.
            StartCoroutine(LoadEnum());
        }

        // ================================================================================
        protected override void OnDestroy()
        {
            if (_top != null) { _top.onBackClicked -= OnBackClicked; }
            base.OnDestroy();
        }

        // ================================================================================
        private void OnBackClicked() { Back(); }

        // ================================================================================
        private IEnumerator LoadEnum()
        {
            AppManager.instance.Lock(this, false, 1.5f);
            WebServiceApiAlertsList ws = new WebServiceApiAlertsList(AppManager.instance.userManager.token);
            yield return ws.Run();
            AppManager.instance.Unlock(this);

            List<Alert> alerts = null;
            if (!ws.hasFailed)
            {
                Dictionary<string, object> dic = null;
                // An exception while reading the result is caught and handled exactly like a
                // failed request.
                try { dic = ws.GetResultAsDic(); }
                catch { dic = null; }
                alerts = dic != null ? new AlertListResponse(dic).Items : null;
            }

            BuildRows(alerts);
            // A failed request and an unreadable payload both pass null: the empty label then
            // tells of the error, not of an empty history.
            if (alerts == null && _emptyLabel != null) { _emptyLabel.text = LangManager.L.Get("Social_Error_Generic"); }
        }

        // ================================================================================
        private void BuildRows(List<Alert> alerts)
        {
            _rows.Clear();
            if (_listContainer == null || _rowTemplate == null) { return; }

            // Retire l'ancienne liste, garde le template (masqué) en réserve.
            for (int i = _listContainer.childCount - 1; i >= 0; i--)
            {
                // The template's transform is skipped so it survives to be cloned for the new
                // rows; every other child is destroyed.
                Transform child = _listContainer.GetChild(i);
                if (child == _rowTemplate.transform) { continue; }
                Destroy(child.gameObject);
            }

            // moved is true for both a null and an empty list. Either way the empty label gets the
            // empty-history text, is shown, and no rows are built.
            bool moved = (alerts == null || alerts.Count == 0);
            if (_emptyLabel != null)
            {
                if (moved) { _emptyLabel.text = LangManager.L.Get("MenuAlertHistory_Empty"); }
                _emptyLabel.gameObject.SetActive(moved);
            }
            if (moved) { return; }

            foreach (Alert a in alerts)
            {
                ReferentRow row = Instantiate(_rowTemplate, _listContainer);
                row.gameObject.SetActive(true);

                // The header joins the localized type name and the creation time with a middle
                // dot. The time is formatted as day/month and 24-hour hour:minute, with no year.
                var head = LangManager.L.Get(AlertTypes.LocKey(a.Type)) + " · " + a.CreatedAt.ToString("dd/MM HH:mm");
                // The localized summary format receives DeliveredCount then TotalCount as its
                // first and second arguments, for example 3 and 5.
                var sub = string.Format(LangManager.L.Get("MenuAlertHistory_RowSummary"), a.DeliveredCount, a.TotalCount);
                row.SetData(head, sub);
                _rows.Add(row);
            }
        }
    }
}
