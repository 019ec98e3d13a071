/*
 * Routes push data: every incoming push raises OnIncoming, and a tapped push becomes a navigation
 * action chosen by its kind. Taps arriving before OnAppReady are held in a single pending slot,
 * where a later tap replaces an earlier one; OnAppReady then runs the held action once the next
 * menu has finished opening. Navigation runs only while the user manager holds a non-empty token,
 * and failures in listeners or navigation are logged as warnings instead of thrown. All state is
 * static and shared across the app.
 */
using System;
using System.Collections.Generic;
using App.Managers;
using App.Menus;
using App.Popups;
using UnityEngine;

namespace App.Notifications
{
    public static class PushDispatcher
    {
        /// <summary>
        /// Set once by OnAppReady; until then Dispatch stores navigation instead of running it.
        /// </summary>
        private static bool _appReady;
        /// <summary>
        /// Holds at most one action; each early tap overwrites the previous one.
        /// </summary>
        private static Action _pendingNavigation;

        public static event Action OnIncoming;

        /// <summary>
        /// The slot is emptied before the sign-in check, so a held action is discarded, not kept,
        /// when no token is present.
        /// </summary>
        public static void OnAppReady()
        {
            _appReady = true;
            if (_pendingNavigation == null) return;
            Action act = _pendingNavigation;
            _pendingNavigation = null;
            if (!SignedIn()) return;
            AppManager.instance.StartCoroutine(RunOnLandingEnum(act));
        }

        /// <summary>
        /// The login flow opens its landing menu right after OnAppReady, and an open asked during
        /// that transition is dropped: the held navigation waits until that menu is shown.
        /// </summary>
        private static System.Collections.IEnumerator RunOnLandingEnum(Action act)
        {
            MenuManager menus = AppManager.instance.menuManager;
            Menu before = menus.CurrentMenu;
            // Waits frame by frame until the current menu differs from the one captured at start,
            // is non-null and is not in a transition; if the menu never changes, the coroutine
            // keeps waiting.
            while (menus.CurrentMenu == before || menus.CurrentMenu == null || menus.isInTransition)
                yield return null;
            try { act(); }
            catch (Exception e) { Debug.LogWarning("[Push] Pending nav failed: " + e.Message); }
        }

        /// <summary>
        /// OnIncoming fires for every non-null push, tapped or not, before any navigation is
        /// considered.
        /// </summary>
        public static void Dispatch(IDictionary<string, string> data, bool wasTapped)
        {
            if (data == null) return;

            try { OnIncoming?.Invoke(); }
            catch (Exception e) { Debug.LogWarning("[Push] OnIncoming listener failed: " + e.Message); }

            // A push that was not tapped only notifies listeners and opens nothing.
            if (!wasTapped) return;

            data.TryGetValue("kind", out string kind);
            if (string.IsNullOrEmpty(kind)) return;

            Action nav = BuildNavigation(kind, data);
            if (nav == null) return;

            if (!_appReady)
            {
                _pendingNavigation = nav;
                return;
            }

            // Checked after the readiness test, so a held action is checked again for sign-in in
            // OnAppReady.
            if (!SignedIn()) return;

            try { nav(); }
            catch (Exception e) { Debug.LogWarning("[Push] Nav failed: " + e.Message); }
        }

        private static bool SignedIn()
        {
            return !string.IsNullOrEmpty(AppManager.instance?.userManager?.token);
        }

        /// <summary>
        /// Returns null for unknown kinds. Broadcast kinds need a conversation id that parses to a
        /// positive integer, so "17" opens conversation 17 while "0" or "abc" gives no action; the
        /// id is fixed when the action is built.
        /// </summary>
        private static Action BuildNavigation(string kind, IDictionary<string, string> data)
        {
            if (kind == AppNotification.KIND_BROADCAST || kind == AppNotification.KIND_BROADCAST_PRIVATE_REPLY)
            {
                if (!data.TryGetValue(AppNotification.PAYLOAD_CONVERSATION_ID, out string raw)) return null;
                if (!int.TryParse(raw, out int conv_id) || conv_id <= 0) return null;

                return () =>
                {
                    MenuConversationDetail detail = AppManager.instance?.menuManager
                        ?.GetMenu<MenuConversationDetail>(MenuId.MenuConversationDetail);
                    if (detail == null) return;
                    detail.SetConversationId(conv_id);
                    detail.Open();
                };
            }

            if (kind == AppNotification.KIND_CALENDAR_SOURCE)
            {
                return () =>
                {
                    // Agenda first so the popup stacks above it.
                    MenuAgenda agenda = AppManager.instance?.menuManager?.GetMenu<MenuAgenda>(MenuId.MenuAgenda);
                    // A missing agenda menu is skipped, but the sources popup is still opened.
                    agenda?.Open();
                    AppManager.instance?.popupManager?.OpenPopup<PopupAgendaSources>(
                        PopupManager.PopupId.AgendaSources, true);
                };
            }

            if (kind == AppNotification.KIND_RELATIONSHIP_REQUEST)
            {
                return () =>
                {
                    MenuContacts contacts = AppManager.instance?.menuManager?.GetMenu<MenuContacts>(MenuId.MenuContacts);
                    if (contacts == null) return;
                    contacts.OpenOnPendingTab();
                };
            }

            return null;
        }
    }
}
