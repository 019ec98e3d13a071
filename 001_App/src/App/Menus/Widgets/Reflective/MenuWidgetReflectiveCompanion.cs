/*
 * Shows the intro tile of the reflective carousel: a title, the date range of the period selected
 * in the parent activity report, and a start button. OnEnable finds that parent once, subscribes
 * to its period changes and refreshes the range label. The button runs one coroutine at a time. It
 * locks the app, lists Open sessions, and reopens one whose dates match the selected period;
 * failing that it creates a session and opens the chat with the returned greeting. A failed list
 * shows an error popup and a failed create opens the period carousel. OnDisable stops the
 * coroutine and clears the guard.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExternalTools.LangManager;
using App.Managers;
using App.Popups;
using App.Reflective;
using App.Wellness;
using App.WebServices;

namespace App.Menus.Widgets.Reflective
{
    /// <summary>
    /// Intro state of the Réflexif carousel tile. Title + session label + a "start a session"
    /// CTA inviting the student to launch their first/next session.
    /// </summary>
    public class MenuWidgetReflectiveCompanion : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _currentSessionLabel;
        [SerializeField] private TextMeshProUGUI _ctaLabel;
        [SerializeField] private Button          _ctaButton;

        /// <summary>
        /// Stays null when the tile has no activity report above it. The label is then empty and
        /// starting a session uses the current week from today.
        /// </summary>
        private MenuWidgetActivityReport _parentReport;
        /// <summary>
        /// Blocks re-entry from repeated taps; it is cleared on every exit path that ends the
        /// request and in OnDisable.
        /// </summary>
        private bool _starting;
        private Coroutine _startRoutine;

        private void Awake()
        {
            if (_titleLabel != null)
                _titleLabel.text = L.Get("MenuWidgetReflectiveCompanion_Title");
            if (_ctaLabel != null)
                _ctaLabel.text = L.Get("MenuWidgetReflectiveCompanion_StartCta");

            if (_ctaButton != null)
                _ctaButton.onClick.AddListener(OnCtaClicked);

            if (_currentSessionLabel != null)
                _currentSessionLabel.gameObject.SetActive(true);
        }

        private void OnDestroy()
        {
            if (_ctaButton != null)
                _ctaButton.onClick.RemoveListener(OnCtaClicked);
            if (_parentReport != null)
                _parentReport.onPeriodChanged -= Refresh;
        }

        private void OnEnable()
        {
            // Resolve the parent lazily (the carousel may construct us before the embedded wrapper
            // finishes Awake); subscribe once and recompute on each activation so a period switch
            // elsewhere keeps the label fresh.
            if (_parentReport == null)
            {
                _parentReport = GetComponentInParent<MenuWidgetActivityReport>(true);
                // Subscribes only once because _parentReport is non-null on later activations;
                // OnDestroy removes the handler.
                if (_parentReport != null)
                    _parentReport.onPeriodChanged += Refresh;
            }
            Refresh();
        }

        private void Refresh()
        {
            if (_currentSessionLabel == null) return;
            if (_parentReport != null)
            {
                // Show the calendar range of the currently-selected period.
                _currentSessionLabel.text = MenuWidgetActivityReport.FormatPeriodRange(_parentReport.selectedPeriod, _parentReport.anchorDate);
            }
            else
            {
                _currentSessionLabel.text = string.Empty;
            }
        }

        private void OnDisable()
        {
            // Drop any in-flight start coroutine.
            if (_startRoutine != null)
                StopCoroutine(_startRoutine);
            _startRoutine = null;
            _starting = false;
        }

        private void OnCtaClicked()
        {
            if (_starting) return;
            _startRoutine = StartCoroutine(StartSessionEnum());
        }

        private IEnumerator StartSessionEnum()
        {
            _starting = true;

            AppManager.instance.Lock(this, useBlur: true);
            string token  = AppManager.instance.userManager.token;
            // The cast to ReflectivePeriod below converts by underlying integer, so both enums
            // must keep matching values.
            WellnessPeriod period = _parentReport != null ? _parentReport.selectedPeriod : WellnessPeriod.Week;
            var    anchor = _parentReport != null ? _parentReport.anchorDate : System.DateTime.Today;

            // Reuse rule: reopen an existing Open session matching the currently-selected range
            // before falling back to creating a new session.
            var listWs = new WebServiceApiReflectiveSessionList(
                token,
                status: ReflectiveStatusExtensions.ToApiString(ReflectiveStatus.Open),
                limit: 100,
                offset: 0);
            // Lists at most 100 Open sessions from offset 0; an older matching session beyond that
            // is not found and a new one is created instead.
            yield return listWs.Run();

            if (listWs.hasFailed)
            {
                // The lock is released before the popup so the popup can be used.
                AppManager.instance.Unlock(this);
                _starting = false;

                var popup = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (popup != null)
                {
                    popup.SetTitle(null);
                    popup.SetBody(L.Get("ReflectiveError_Generic"));
                }
                yield break;
            }

            ReflectiveSession match = null;
            if (!listWs.hasFailed)
            {
                System.Collections.Generic.Dictionary<string, object> listDic = null;
                // A result that doesn't parse is treated as no match and leads on to creating a
                // session.
                try { listDic = listWs.GetResultAsDic(); } catch { listDic = null; }
                if (listDic != null)
                {
                    var list = new ReflectiveSessionList(listDic);
                    match = FindMatchingSession(list.items, period, anchor);
                }
            }

            if (match != null)
            {
                // Reopen path: no greeting.
                AppManager.instance.Unlock(this);
                _starting = false;

                var chatExisting = AppManager.instance.menuManager.CreateMenu<MenuReflectiveChat>(MenuId.MenuReflectiveChat);
                if (chatExisting == null) yield break;

                chatExisting.SetSession(match, seedGreeting: null);
                chatExisting.Open(AppManager.instance.menuManager.CurrentMenu);
                yield break;
            }

            System.DateTime periodStart, periodEnd;
            (periodStart, periodEnd) = ((ReflectivePeriod)period).PeriodRange(anchor);
            var ws = new WebServiceApiReflectiveSessionCreate(token, periodStart, periodEnd);
            yield return ws.Run();

            // Unlocks on both outcomes of the create call before choosing a path.
            AppManager.instance.Unlock(this);
            _starting = false;

            if (ws.hasFailed)
            {
                // Creation failed: fall back to the carousel on the selected period.
                var carousel = AppManager.instance.menuManager.CreateMenu<MenuWidgetReflexiveTime>(MenuId.MenuWidgetReflexiveTime);
                if (carousel != null)
                {
                    var p = (ReflectivePeriod)period;
                    // The carousel opens on the period and anchor the tile was showing.
                    carousel.SetInitialPeriod(p, anchor);
                    carousel.Open(AppManager.instance.menuManager.CurrentMenu);
                }
                yield break;
            }

            System.Collections.Generic.Dictionary<string, object> dic = null;
            try { dic = ws.GetResultAsDic(); } catch { dic = null; }
            var created = dic != null ? new ReflectiveSessionCreated(dic) : null;
            // A successful response without a usable session ends the flow quietly; the lock is
            // already released.
            if (created == null || created.session == null) yield break;

            var chat = AppManager.instance.menuManager.CreateMenu<MenuReflectiveChat>(MenuId.MenuReflectiveChat);
            if (chat == null) yield break;

            // A new session opens with the server's greeting, unlike the reopen path.
            chat.SetSession(created.session, created.greeting);
            chat.Open(AppManager.instance.menuManager.CurrentMenu);
        }

        /// <summary>
        /// Picks the session whose period matches the given period/anchor and whose
        /// status is Open.
        /// </summary>
        private static ReflectiveSession FindMatchingSession(System.Collections.Generic.List<ReflectiveSession> sessions, WellnessPeriod period, System.DateTime anchor)
        {
            if (sessions == null || sessions.Count == 0) return null;
            // PeriodRange returns a (start, end) pair read below as Item1 and Item2.
            var anchorPeriod = ((ReflectivePeriod)period).PeriodRange(anchor);
            System.DateTime anchorStart = anchorPeriod.Item1;
            System.DateTime anchorEnd   = anchorPeriod.Item2;
            foreach (var s in sessions)
            {
                if (s == null) continue;
                if (s.status != ReflectiveStatus.Open) continue;
                // Session bounds are cut to dates before comparing, so a match needs exact
                // equality with the range bounds. The first qualifying session in list order wins.
                if (s.periodStart.Date != anchorStart || s.periodEnd.Date != anchorEnd) continue;
                return s;
            }
            return null;
        }

    }
}
