using System;
using System.Collections;
using System.Collections.Generic;
using App.Managers;
using App.Views;
using TMPro;
using UnityEngine;

namespace App.Popups
{
    /// <summary>
    /// Popup rapido di mood tagging per la giornata: mostra gli eventi che non
    /// hanno ancora una miniatura e permette di sceglierla senza aprire il
    /// detail di ciascuno. Solo per l'utente corrente, niente facet.
    ///
    /// Persistenza delle sole miniature (nessuna riscrittura di descrizione):
    /// PATCH di annotation.extra con il dizionario esistente, in cui la chiave
    /// "thumb" viene impostata oppure rimossa.
    /// </summary>
    public class PopupDayMoodCheck : Popup
    {
        [Header("PopupDayMoodCheck")]
        [SerializeField] private TextMeshProUGUI _subtitle;
        [SerializeField] private Transform _rowContainer;
        [SerializeField] private AgendaEventThumbRow _rowPrefab;
        private readonly List<AgendaEventThumbRow> _rows = new();

        // Coda "latest wins" per item con stesso pattern del toggleMark in
        // AgendaEventDetail: due click ravvicinati sulla row dello stesso
        // item non devono generare due PATCH paralleli che sovrascrivono
        // potenzialmente/l'uno l'altro (in particolare DELETE + CREATE), ma
        // collassano in un solo coroutine che parte dallo stato locale
        // corrente (gia' aggiornato dalla row) e fa l'ultimo PATCH.
        // Non persistente a restart per design.
        private static readonly Dictionary<CalendarItem, string> _pendingThumbs = new();
        private static readonly HashSet<CalendarItem> _savingItems = new();

        public void Init(DateTime day)
        {
            var cm = AppManager.instance?.calendarManager;
            if (cm == null) { ClosePopup(); return; }

            var items = cm.GetItemsForDay(day.Date);
            var now = DateTime.Now;
            var pending = new List<CalendarItem>();
            if (items != null)
            {
                foreach (var it in items)
                {
                    if (it == null) continue;
                    // Only events whose end, with override, is not after now count as finished;
                    // events still running are skipped.
                    if (it.endDateWithOverride > now) continue;
                    if (!string.IsNullOrEmpty(it.annotation?.extra?.thumb)) continue;
                    pending.Add(it);
                }
            }
            // With nothing to tag the popup closes at once, so _rows[0] below always has a row.
            if (pending.Count == 0) { ClosePopup(); return; }

            // Rows are listed by start time, earliest first.
            pending.Sort((a, b) => a.startDateWithOverride.CompareTo(b.startDateWithOverride));

            foreach (var it in pending)
            {
                var row = UnityEngine.Object.Instantiate(_rowPrefab, _rowContainer);
                row.Init(it, OnThumbChanged);
                _rows.Add(row);
            }
            App.Guides.GuideAnchors.Register(this, "List", _rowContainer);
            App.Guides.GuideAnchors.Register(this, "Thumbs", _rows[0].thumbsDisplay);
            UpdateSubtitle();
        }

        private void OnThumbChanged(CalendarItem item, string newThumb)
        {
            // The count is read from the rows' current thumbs, so it updates before the save
            // completes.
            UpdateSubtitle();

            // Coda "latest wins" stile toggleMark: ogni click reimposta newThumb
            // come target finale; se un coroutine sta gia' salvando lo stesso
            // item, esce innescando il successivo che leggera' il valore
            // aggiornato. Cosi' due click ravvicinati su item diversi non
            // collidono piu' (Dictionary indicizzata per item) e i due click
            // sullo stesso item consecutivi collassano nell'ultimo stato
            // (es. set -> delete -> set diventa 2 PATCH invece di 3).
            _pendingThumbs[item] = newThumb;
            // A save is already running for this item, and its loop will pick up the value just
            // queued.
            if (_savingItems.Contains(item)) return;
            AppManager.instance.StartCoroutine(PersistLatestThumbEnum(item));
        }

        private static IEnumerator PersistLatestThumbEnum(CalendarItem item)
        {
            // Both collections are static, so the per-item queue outlives this popup; the
            // coroutine runs on AppManager and keeps saving after the popup closes.
            _savingItems.Add(item);
            try
            {
                // Loop until no newer target is queued: each pass takes the latest value and
                // removes it before saving, so a click arriving during the yield queues one more
                // pass instead of starting a parallel save.
                while (_pendingThumbs.TryGetValue(item, out var nt))
                {
                    _pendingThumbs.Remove(item);
                    yield return PersistThumbEnum(item, nt);
                }
            }
            finally
            {
                // Cleared in finally so that a stopped or failed coroutine does not leave the item
                // marked as saving, which would block every later save for it.
                _savingItems.Remove(item);
            }
        }

        private static IEnumerator PersistThumbEnum(CalendarItem item, string newThumb)
        {
            // Copy the existing extra entries so the PATCH resends them unchanged and only "thumb"
            // differs; an empty or null thumb removes the key.
            var existing = item.annotation?.extra?.GetDataAsDic();
            var merged = existing != null
                ? new Dictionary<string, object>(existing)
                : new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(newThumb)) merged["thumb"] = newThumb;
            else merged.Remove("thumb");

            var extraPatch = new Dictionary<string, object>
            {
                ["extra"] = merged,
            };
            var patcher = new Dictionary<string, object>
            {
                ["annotation"] = extraPatch,
            };
            var cm = AppManager.instance?.calendarManager;
            // If the manager is gone, this value is dropped silently and the outer loop moves on.
            if (cm == null) yield break;
            yield return cm.PatchEventEnum(item, patcher, extraPatch, null, null, null);
        }

        /// <summary>
        /// Sottotitolo: contatore delle row che non hanno ancora una miniatura.
        /// </summary>
        private void UpdateSubtitle()
        {
            if (_subtitle == null) return;
            int left = 0;
            foreach (var r in _rows)
                if (string.IsNullOrEmpty(r.currentThumb)) left++;
            var tpl = ExternalTools.LangManager.L.Get("PopupDayMoodCheck_Subtitle");
            _subtitle.text = tpl.Replace("%COUNT%", left.ToString());
        }
    }
}
