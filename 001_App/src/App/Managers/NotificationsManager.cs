/*
 * Keeps a per-type notification switchboard: each notification type maps to delivery channels
 * (in-app popup, device-local, server push), a default on/off toggle and optional time-of-day and
 * days-ahead settings, all stored in PlayerPrefs under keys built from the type name. Toggle and
 * time changes on push types are sent to the backend as single-key PATCH coroutines, and
 * FetchFromBackend pulls the server values back for push types only. Fire and its variants check
 * login, the user toggle and the type's channels before opening a popup. A list of recurring
 * rules, registered by RegisterAllRules, is walked by RefreshRecurring7Days, which cancels each
 * type's remembered schedule refs and rebuilds content for the next seven days, saving the refs as
 * JSON so they survive a restart. Tap payloads are routed through a queue that waits for
 * OnAppReady before running popup actions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using App.Popups;
using App.WebServices;
using ExternalTools;
using LangManager = ExternalTools.LangManager;
using ExternalTools.Common.Tools;
using UnityEngine;

namespace App.Managers
{
    // Gestion unifiée des notifications de l'app. Un type = un ou plusieurs canaux de livraison
    // (popup in-app, push FCM, notification locale).
    public static class NotificationsManager
    {
        // Mécanisme de livraison.
        // - Popup : notification in-app instantanée (PopupInfo + son d'alerte).
        // - Local : notification locale programmée sur l'appareil.
        // - Push : géré par le serveur (Firebase). La pref locale sert à afficher le toggle
        //          et à synchroniser le choix avec le backend.
        [Flags]
        public enum Channel
        {
            /// <summary>
            /// Each channel is a separate bit so a type can combine several, e.g. Popup | Local has
            /// the value 3, and tests elsewhere use (mech &amp; Channel.X) != 0.
            /// </summary>
            None  = 0,
            Popup = 1 << 0,
            Local = 1 << 1,
            Push  = 1 << 2
        }

        /// <summary>
        /// Member names double as storage and network keys: ToString() builds the PlayerPrefs keys
        /// and the backend PATCH keys, and Enum.TryParse maps server keys back, so renaming a
        /// member detaches its saved prefs and its server entry.
        /// </summary>
        public enum Type
        {
            // Rappel avant un évènement de l'agenda : Push.
            AgendaReminder,
            // Récap du matin : Local.
            AgendaMorningRecap,
            // Seuil énergétique journalier : Local.
            EnergyDailyThreshold,
            // Seuil énergétique hebdomadaire : Local.
            EnergyWeeklyThreshold,
            // Détection de bruit : Popup + Local.
            NoiseAlert,
            // Nouveau message reçu : Push.
            Messages,
            // Batterie faible : Local.
            BatteryLow,
            // Sync échouée : Popup.
            SyncFailed,
            // Fin de timer : Popup + Local.
            TimerFinished,
            // Préparation de la journée à venir (évènements et tâches restantes) : Local.
            TomorrowPrep,
            // Récap hebdomadaire : Push.
            WeeklyRecap,
            // Bilan d'humeur pour les évènements terminés de la journée : Local.
            EveningMoodCheck,
            // Toutes les tâches liées aux évènements du jour ont été faites : Local.
            DailyPositiveFeedback,
            // Suggestion de pause quand un palier d'énergie consommée est franchi : Popup + Local.
            PauseSuggestion,
            // Tâches non faites sur les évènements des prochains jours : Local.
            TaskDeadlineApproaching,
            // Détection de lumière vive : Popup + Local.
            BrightLightAlert,
        }

        // Canaux de livraison par type.
        private static readonly Dictionary<Type, Channel> MechanismsByType = new Dictionary<Type, Channel>
        {
            { Type.AgendaReminder, Channel.Push },
            { Type.AgendaMorningRecap, Channel.Local },
            { Type.EnergyDailyThreshold, Channel.Local },
            { Type.EnergyWeeklyThreshold, Channel.Local },
            { Type.NoiseAlert, Channel.Popup | Channel.Local },
            { Type.Messages, Channel.Push },
            { Type.BatteryLow, Channel.Local },
            { Type.SyncFailed, Channel.Popup },
            { Type.TimerFinished, Channel.Popup | Channel.Local },
            { Type.TomorrowPrep, Channel.Local },
            { Type.WeeklyRecap, Channel.Push },
            { Type.EveningMoodCheck, Channel.Local },
            { Type.DailyPositiveFeedback, Channel.Local },
            { Type.PauseSuggestion, Channel.Popup | Channel.Local },
            { Type.TaskDeadlineApproaching, Channel.Local },
            { Type.BrightLightAlert, Channel.Popup | Channel.Local },
        };

        // Valeurs de départ des toggles. Convergence avec le backend au prochain login.
        private static readonly Dictionary<Type, bool> DefaultsByType = new Dictionary<Type, bool>
        {
            { Type.AgendaReminder,     true  },
            { Type.AgendaMorningRecap, false },
            { Type.EnergyDailyThreshold,  true  },
            { Type.EnergyWeeklyThreshold, true  },
            { Type.NoiseAlert,         false }, // opt-in : popups intrusifs désactivés par défaut
            { Type.Messages,           true  },
            { Type.BatteryLow,         true  },
            { Type.SyncFailed,         true  },
            { Type.TimerFinished,      true  },
            { Type.TomorrowPrep,       true  },
            { Type.WeeklyRecap,        true  },
            { Type.EveningMoodCheck,   true  },
            { Type.DailyPositiveFeedback, true  },
            { Type.PauseSuggestion,       true  },
            { Type.TaskDeadlineApproaching, true  },
            { Type.BrightLightAlert,      false }, // opt-in : popups intrusifs désactivés par défaut
        };

        /// <summary>
        /// Toggle key is this prefix plus the type name, e.g. "Notif_NoiseAlert"; the stored int is
        /// 1 for on and 0 for off.
        /// </summary>
        private const string PrefKeyPrefix = "Notif_";

        /// <summary>
        /// The Conditional attribute removes every call, argument evaluation included, from builds
        /// that do not define BRAREZA_NOTIF_LOGS.
        /// </summary>
        [System.Diagnostics.Conditional("BRAREZA_NOTIF_LOGS")]
        private static void Log(string msg)
        {
            Debug.Log("[Notifications] " + msg);
        }

        [System.Diagnostics.Conditional("BRAREZA_NOTIF_LOGS")]
        private static void LogWarning(string msg)
        {
            Debug.LogWarning("[Notifications] " + msg);
        }

        /// <summary>
        /// Reads the stored toggle, falling back to the default table; a type absent from
        /// DefaultsByType reads as off until SetEnabled or a backend sync writes a value.
        /// </summary>
        public static bool IsEnabled(Type type)
        {
            // The && d form makes a missing entry count as false instead of throwing.
            bool defaultValue = DefaultsByType.TryGetValue(type, out var d) && d;
            return PlayerPrefs.GetInt(PrefKeyPrefix + type, defaultValue ? 1 : 0) != 0;
        }

        /// <summary>
        /// The local write happens first so the UI reflects the change immediately, whether or not
        /// the network call ever completes.
        /// </summary>
        public static void SetEnabled(Type type, bool enabled)
        {
            PlayerPrefs.SetInt(PrefKeyPrefix + type, enabled ? 1 : 0);
            PlayerPrefsExt.SetDirty();
            // Only AgendaReminder, Messages and WeeklyRecap carry the Push bit, so toggling a
            // local or popup type stays on the device.
            if ((GetMechanism(type) & Channel.Push) != 0)
                PushPrefToBackend(type, enabled);
        }

        // ###### Horaires des notifs récurrentes (clé sur PlayerPrefs, minutes depuis minuit). ######
        private const string TimePrefKeyPrefix = "Notif_Time_";

        /// <summary>
        /// Values are minutes since midnight, so 1200 is 20 × 60, i.e. 20:00; a type listed here is
        /// what HasConfigurableTime reports as configurable.
        /// </summary>
        private static readonly Dictionary<Type, int> DefaultTimesByType = new Dictionary<Type, int>
        {
            { Type.TomorrowPrep,            1200 }, // 20:00
            { Type.EnergyDailyThreshold,    1260 }, // 21:00
            { Type.WeeklyRecap,             1140 }, // 19:00
            { Type.EveningMoodCheck,        1140 }, // 19:00
            { Type.DailyPositiveFeedback,   1170 }, // 19:30
            { Type.TaskDeadlineApproaching,  540 }, // 09:00
        };

        public static bool HasConfigurableTime(Type type) => DefaultTimesByType.ContainsKey(type);

        /// <summary>
        /// Returns the stored time, or the table default, or 0 (midnight) for a type with no
        /// default.
        /// </summary>
        public static int GetScheduledMinutes(Type type)
        {
            int def = DefaultTimesByType.TryGetValue(type, out var d) ? d : 0;
            return PlayerPrefs.GetInt(TimePrefKeyPrefix + type, def);
        }

        public static void SetScheduledMinutes(Type type, int minutes)
        {
            // Keeps the value within one day: 1500 becomes 1439 (23:59) and -5 becomes 0.
            int clamped = Mathf.Clamp(minutes, 0, 1439);
            PlayerPrefs.SetInt(TimePrefKeyPrefix + type, clamped);
            PlayerPrefsExt.SetDirty();
            // Of the types with a configurable time only WeeklyRecap is a push type, so it is the
            // one time change that reaches the backend here.
            if ((GetMechanism(type) & Channel.Push) != 0 && HasConfigurableTime(type))
                PushTimeToBackend(type, clamped);
        }

        // ###### Anticipation pour les rappels liés à une date ou à un rdv ######
        // (clé sur PlayerPrefs : combien de jours à l'avance on regarde)
        private const string DaysAheadPrefKeyPrefix = "Notif_DaysAhead_";
        /// <summary>
        /// Bounds applied on write by SetScheduledDaysAhead; reads are not clamped, so a value
        /// stored outside 1..7 by other code comes back as is.
        /// </summary>
        private const int    DaysAheadMin = 1;
        private const int    DaysAheadMax = 7;

        /// <summary>
        /// TaskDeadlineApproaching is the only type with an anticipation window, starting at two
        /// days.
        /// </summary>
        private static readonly Dictionary<Type, int> DefaultDaysAheadByType = new Dictionary<Type, int>
        {
            { Type.TaskDeadlineApproaching, 2 },
        };

        public static bool HasConfigurableDaysAhead(Type type) => DefaultDaysAheadByType.ContainsKey(type);

        public static int GetScheduledDaysAhead(Type type)
        {
            // A type without an entry falls back to DaysAheadMin, i.e. one day.
            int def = DefaultDaysAheadByType.TryGetValue(type, out var d) ? d : DaysAheadMin;
            return PlayerPrefs.GetInt(DaysAheadPrefKeyPrefix + type, def);
        }

        public static void SetScheduledDaysAhead(Type type, int days)
        {
            // Out-of-range input is pinned, e.g. 10 becomes 7 and 0 becomes 1; nothing is sent to
            // the backend for this setting.
            PlayerPrefs.SetInt(DaysAheadPrefKeyPrefix + type, Mathf.Clamp(days, DaysAheadMin, DaysAheadMax));
            PlayerPrefsExt.SetDirty();
        }

        // ###### Sync GET depuis le backend ######
        // Récupère les préférences de notification persistées côté serveur et les applique au local.
        public static IEnumerator FetchFromBackend(string token)
        {
            // Without a token the request is not attempted and the coroutine ends at once, leaving
            // local values untouched.
            if (string.IsNullOrEmpty(token))
                yield break;

            var ws = new WebServiceApiNotificationPreferencesGet(token);
            yield return ws.Run();

            if (ws.hasFailed)
            {
                // Échec silencieux : défauts locaux conservés.
                yield break;
            }

            var response = ws.GetResultAsDic();
            // The response is expected to hold a "preferences" map of type name to flag and a
            // "times" map of type name to minutes; either may be absent and is then skipped.
            var preferences = DicTools.GetValueDictionary(response, "preferences");
            if (preferences != null)
            {
                foreach (var kvp in preferences)
                {
                    // Keys that are not type names are ignored; Enum.TryParse also accepts numeric
                    // strings, but an undefined number maps to no channels and is dropped by the
                    // next check.
                    if (!Enum.TryParse<Type>(kvp.Key, out var type))
                        continue;
                    // Server values only overwrite push types, so toggles of local and popup types
                    // stay device-owned.
                    if ((GetMechanism(type) & Channel.Push) == 0)
                        continue;
                    // A JSON boolean is used directly; anything else goes through
                    // DicTools.GetValueBool with false as fallback.
                    bool value = (kvp.Value is bool b)
                        ? b
                        : DicTools.GetValueBool(preferences, kvp.Key, false);
                    // Written straight to PlayerPrefs rather than through SetEnabled, so applying
                    // server values does not trigger a PATCH back to the server.
                    PlayerPrefs.SetInt(PrefKeyPrefix + type, value ? 1 : 0);
                }
            }

            var times = DicTools.GetValueDictionary(response, "times");
            if (times != null)
            {
                foreach (var kvp in times)
                {
                    if (!Enum.TryParse<Type>(kvp.Key, out var type))
                        continue;
                    if ((GetMechanism(type) & Channel.Push) == 0)
                        continue;
                    // A time is only accepted for a push type that also has a default time, which
                    // in the tables above is WeeklyRecap alone.
                    if (!HasConfigurableTime(type))
                        continue;
                    // Server minutes get the same 0..1439 clamp as SetScheduledMinutes.
                    int minutes = Mathf.Clamp(DicTools.GetValueInt32(times, kvp.Key), 0, 1439);
                    PlayerPrefs.SetInt(TimePrefKeyPrefix + type, minutes);
                }
            }

            // Marked dirty once after both maps are applied, also when neither map was present.
            PlayerPrefsExt.SetDirty();
        }

        // ###### Sync PATCH vers le backend ######
        // Fire-and-forget : le SetEnabled reste instantané en local, l'envoi réseau est async.
        private static void PushPrefToBackend(Type type, bool enabled)
        {
            // Quietly drops the update when there is no app instance, user manager or token, so a
            // toggle changed while logged out stays local until the next FetchFromBackend
            // overwrites it.
            var app = AppManager.instance;
            if (app == null || app.userManager == null)
                return;
            var token = app.userManager.token;
            if (string.IsNullOrEmpty(token))
                return;

            // The body carries only the changed type, e.g. { "Messages": false }, so other server
            // preferences are left as they are.
            var partial = new Dictionary<string, bool> { { type.ToString(), enabled } };
            // The coroutine is hosted on AppManager because this static class has no MonoBehaviour
            // of its own to run it.
            app.StartCoroutine(SendPatchPrefsCoroutine(token, partial));
        }

        /// <summary>
        /// Same guards and hosting as PushPrefToBackend, but for one time value in minutes.
        /// </summary>
        private static void PushTimeToBackend(Type type, int minutes)
        {
            var app = AppManager.instance;
            if (app == null || app.userManager == null)
                return;
            var token = app.userManager.token;
            if (string.IsNullOrEmpty(token))
                return;

            var partialTimes = new Dictionary<string, int> { { type.ToString(), minutes } };
            app.StartCoroutine(SendPatchTimesCoroutine(token, partialTimes));
        }

        private static IEnumerator SendPatchPrefsCoroutine(string token, Dictionary<string, bool> partial)
        {
            // Passes the toggle map with a null times map, so one request updates either toggles
            // or times, never both; the result is not inspected.
            var ws = new WebServiceApiNotificationPreferencesPatch(token, partial, null);
            yield return ws.Run();
        }

        private static IEnumerator SendPatchTimesCoroutine(string token, Dictionary<string, int> partial)
        {
            // Mirror of the toggle PATCH: null toggles, one time entry.
            var ws = new WebServiceApiNotificationPreferencesPatch(token, null, partial);
            yield return ws.Run();
        }

        /// <summary>
        /// Unknown types yield Channel.None, which makes every channel test in Fire and the sync
        /// code fail.
        /// </summary>
        public static Channel GetMechanism(Type type)
        {
            if (!MechanismsByType.TryGetValue(type, out var m))
                return Channel.None;
            return m;
        }

        // Fire : dispatche selon le mécanisme du type, filtrage par pref toggle côté user.
        // forcePopup=true affiche la popup même si le toggle utilisateur est OFF.
        // Le mécanisme du type n'est pas contourné : un type sans canal Popup n'apparaîtra pas via forcePopup.
        public static void Fire(Type type, string title, string body, bool forcePopup = false)
        {
            // Nothing is shown while logged out, not even with forcePopup.
            if (!IsUserLoggedIn())
                return;

            // Truth table: enabled shows popup and local for whichever channels the type has;
            // disabled with forcePopup shows only the popup; disabled without forcePopup shows
            // nothing.
            bool enabled = IsEnabled(type);
            if (!enabled && !forcePopup)
                return;

            var mech = GetMechanism(type);
            if ((mech & Channel.Popup) != 0 && (enabled || forcePopup))
                FirePopup(type, title, body);

            // The local channel ignores forcePopup, so a disabled type never reaches FireLocal.
            if ((mech & Channel.Local) != 0 && enabled)
                FireLocal(title, body, type);
        }

        // Variante sans notification locale : popup uniquement, toggle utilisateur respecté.
        public static void FirePopupOnly(Type type, string title, string body)
        {
            // Unlike Fire there is no force option, and the local channel is never used even for
            // types that have it.
            if (!IsUserLoggedIn())
                return;
            if (!IsEnabled(type))
                return;
            if ((GetMechanism(type) & Channel.Popup) == 0)
                return;
            FirePopup(type, title, body);
        }

        // Une notif push reçue doit-elle être affichée ? Seul filtre : pref utilisateur.
        public static bool ShouldShowIncomingPush(Type type)
        {
            // Incoming pushes are filtered only by the user toggle; login state and channel bits
            // play no part here.
            return IsEnabled(type);
        }

        // ###### Catégorie de volume utilisée pour le son d'alerte de chaque type ######
        private static AudioVolumes.Channel ChannelFor(Type type)
        {
            // Maps each type to a volume category for its alert sound; all types not listed share
            // the Alerts category.
            switch (type)
            {
                case Type.NoiseAlert:
                    return AudioVolumes.Channel.DetectionNoise;
                case Type.BrightLightAlert:
                    return AudioVolumes.Channel.DetectionLight;
                case Type.TimerFinished:
                    return AudioVolumes.Channel.Timer;
                case Type.Messages:
                    return AudioVolumes.Channel.Notifications;
                default:
                    return AudioVolumes.Channel.Alerts;
            }
        }

        // Types qui jouent déjà leur propre son et doivent éviter le son d'alerte générique.
        private static bool HasOwnSound(Type type)
        {
            // Only TimerFinished skips the generic alert; FirePopup checks this before playing a
            // sound.
            return type == Type.TimerFinished;
        }

        // ###### Popup in-app ######
        private static readonly Dictionary<Type, PopupInfo> _activePopupByType = new Dictionary<Type, PopupInfo>();

        private static bool IsUserLoggedIn()
        {
            // The null-conditional chain makes a missing AppManager or user manager count as
            // logged out, the same as an empty token.
            return !string.IsNullOrEmpty(AppManager.instance?.userManager?.token);
        }

        /// <summary>
        /// _activePopupByType keeps the last popup opened per type; while a type's stored reference
        /// is not null, further popups of that type are skipped, and the map is cleared only by
        /// CancelAllLocal.
        /// </summary>
        private static void FirePopup(Type type, string title, string body)
        {
            // Garde anti-spam : une popup pour ce type déjà ouverte → skip sans son.
            if (_activePopupByType.TryGetValue(type, out var existing) && existing != null)
                return;
            // Any exception from opening the popup, setting its text or playing the sound is
            // swallowed, so a failed popup never breaks the caller.
            try
            {
                var popup = AppManager.instance?.popupManager?.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                if (popup != null)
                {
                    popup.SetTitle(title);
                    popup.SetBody(body);
                    // The popup is recorded before the sound plays, so the anti-spam guard applies
                    // even if the sound call throws.
                    _activePopupByType[type] = popup;
                    // The sound plays only after a popup actually opened, so a blocked or failed
                    // popup stays silent.
                    if (!HasOwnSound(type))
                        AppSfxService.instance?.PlayAlert(ChannelFor(type));
                }
            }
            catch (Exception)
            {
                // PopupManager non initialisé (scène pas chargée) : silencieux.
            }
        }

        private static void FireLocal(string title, string body, Type type = Type.AgendaReminder)
        {
            GetTapPayload(type);
        }

        public static int ScheduleLocal(Type type, string title, string body, DateTime fireTimeUtc, string identifier = null)
        {
            if (!IsUserLoggedIn())
                return 0;
            if (!IsEnabled(type))
                return 0;

            fireTimeUtc.ToLocalTime();
            GetTapPayload(type);
            return 0;
        }

        public static void CancelScheduled(int handle, string identifier = null)
        {
        }

        // ######  Scheduling récurrent des notifs depuis le calendrier ######
        // Heure : défaut du type, ou l'horaire configuré par l'utilisateur.

        private static DateTime ScheduledOn(DateTime day, Type type) =>
            day.Date.AddMinutes(GetScheduledMinutes(type));

        // Builders : appelés à chaque RefreshRecurring7Days, retournent null si la notif
        // ne doit pas être programmée pour ce jour.
        public static void RegisterAllRules()
        {
            // Each call replaces any rule already registered for the same type, so running this
            // again does not duplicate rules.
            RegisterRecurring(Type.TomorrowPrep,
                day => ScheduledOn(day, Type.TomorrowPrep),
                BuildTomorrowPrep);

            RegisterRecurring(Type.EnergyDailyThreshold,
                day => ScheduledOn(day, Type.EnergyDailyThreshold),
                BuildEnergyDailyThreshold);

            RegisterRecurring(Type.EveningMoodCheck,
                day => ScheduledOn(day, Type.EveningMoodCheck),
                BuildEveningMoodCheck);

            RegisterRecurring(Type.DailyPositiveFeedback,
                day => ScheduledOn(day, Type.DailyPositiveFeedback),
                BuildDailyPositiveFeedback);

            RegisterRecurring(Type.TaskDeadlineApproaching,
                day => ScheduledOn(day, Type.TaskDeadlineApproaching),
                BuildTaskDeadlineApproaching);
        }

        // Compte les tâches non faites des évènements situés dans les N prochains jours
        // (N = anticipation utilisateur, 1..7).
        private static (string title, string body)? BuildTaskDeadlineApproaching(DateTime day)
        {
            var cm = AppManager.instance?.calendarManager;
            var todoLists = AppManager.instance?.userManager?.todoLists;
            if (cm == null || todoLists == null)
                return null;

            // Plage [jour ; jour + N jour(s)].
            int daysAhead = GetScheduledDaysAhead(Type.TaskDeadlineApproaching);
            DateTime windowStart = day.Date;
            // With the default of two days the window runs from the start of the given day to the
            // start of the day two days later.
            DateTime windowEnd = day.Date.AddDays(daysAhead);

            var items = cm.GetItems(windowStart, windowEnd);
            if (items == null || items.Count == 0)
                return null;

            // Counts every unfinished task in every list attached to each event in the window; a
            // task with no title still counts.
            int count = 0;
            foreach (var item in items)
            {
                var lists = todoLists.GetTodoListsFromEvent(item.id);
                foreach (var list in lists)
                    foreach (var task in list.items)
                        if (!task.isDone)
                            count++;
            }

            // No open tasks means no reminder for that day.
            if (count == 0)
                return null;

            // The localized body is filled by plain text replacement of the %COUNT% and %DAYS%
            // markers.
            string title = LangManager.L.Get("Notification_TaskDeadline_Title");
            string body = LangManager.L.Get("Notification_TaskDeadline_Body")
                .Replace("%COUNT%", count.ToString())
                .Replace("%DAYS%", daysAhead.ToString());
            return (title, body);
        }

        // Rappel de préparation : évènements et tâches restantes du jour ciblé.
        private static (string title, string body)? BuildTomorrowPrep(DateTime day)
        {
            // Rappel réglé avant midi : il concerne la journée en cours. Sinon : le lendemain.
            bool fireSameDayMorning = GetScheduledMinutes(Type.TomorrowPrep) < 12 * 60;
            // Despite its name this variable holds the target date: with the default 1200 (20:00)
            // it is the next day, while a time such as 540 (09:00) is under 720 and targets the
            // same day.
            DateTime items = fireSameDayMorning ? day.Date : day.Date.AddDays(1);

            var cm = AppManager.instance?.calendarManager;
            var todoLists = AppManager.instance?.userManager?.todoLists;
            if (cm == null)
                return null;

            var events = cm.GetItemsForDay(items);
            // A day with no events produces no reminder, even if unrelated tasks are open.
            if (events == null || events.Count == 0)
                return null;

            int taskCount = 0;
            var sampleTasks = new List<string>();
            if (todoLists != null)
            {
                foreach (var ev in events)
                {
                    var lists = todoLists.GetTodoListsFromEvent(ev.id);
                    foreach (var list in lists)
                    {
                        foreach (var task in list.items)
                        {
                            if (!task.isDone)
                            {
                                taskCount++;
                                // Up to three titled open tasks are kept as samples; the count
                                // itself keeps growing past three.
                                if (sampleTasks.Count < 3 && !string.IsNullOrEmpty(task.title))
                                    sampleTasks.Add(task.title);
                            }
                        }
                    }
                }
            }

            // Titre selon le moment d'envoi (matin : "prévois la journée" / soir : "prépare demain").
            string titleKey = fireSameDayMorning ? "Notification_TodayPrep_Title" : "Notification_TomorrowPrep_Title";
            string bodyKey = fireSameDayMorning ? "Notification_TodayPrep_Body" : "Notification_TomorrowPrep_Body";

            string title = LangManager.L.Get(titleKey);

            // Samples become a bulleted block, e.g. two tasks give a newline, a bullet and the
            // first title, then a newline, a bullet and the second; with none the marker is
            // replaced by an empty string.
            string taskListStr = sampleTasks.Count > 0
                ? "\n• " + string.Join("\n• ", sampleTasks)
                : string.Empty;
            string body = LangManager.L.Get(bodyKey)
                .Replace("%EVENTS%", events.Count.ToString())
                .Replace("%TODOS%", taskCount.ToString())
                .Replace("%TASK_LIST%", taskListStr);
            return (title, body);
        }

        /// <summary>
        /// Sums the effectiveEnergy of tomorrow's events onto maxPerDay and warns when the result
        /// is below the user's daily threshold.
        /// </summary>
        private static (string title, string body)? BuildEnergyDailyThreshold(DateTime day)
        {
            // Énergie prévue pour le lendemain.
            DateTime tomorrow = day.Date.AddDays(1);

            var cm = AppManager.instance?.calendarManager;
            var energy = AppManager.instance?.userManager?.energySettings;
            if (cm == null || energy == null)
                return null;

            // A zero or negative threshold turns this reminder off without touching the toggle.
            int threshold = energy.thresholdPerDay;
            if (threshold <= 0)
                return null;

            var events = cm.GetItemsForDay(tomorrow);
            if (events == null || events.Count == 0)
                return null;

            // Énergie restante = max journalier + énergie des évènements de demain.
            int pendingEnergy = 0;
            foreach (var ev in events)
                pendingEnergy += ev.effectiveEnergy;
            // Example: maxPerDay 100 and tomorrow's events summing to -80 give 20; with a
            // threshold of 30 the reminder fires with %REMAINING% 20 and %THRESHOLD% 30.
            int remaining = energy.maxPerDay + pendingEnergy;
            // At or above the threshold nothing is sent.
            if (remaining >= threshold)
                return null;

            string title = LangManager.L.Get("Notification_EnergyDailyThreshold_Title");
            string body = LangManager.L.Get("Notification_EnergyDailyThreshold_Body")
                .Replace("%REMAINING%", remaining.ToString())
                .Replace("%THRESHOLD%", threshold.ToString());
            return (title, body);
        }

        /// <summary>
        /// Counts the day's events that have ended by the reminder time and still lack a mood
        /// value, and asks the user to rate them.
        /// </summary>
        private static (string title, string body)? BuildEveningMoodCheck(DateTime day)
        {
            var cm = AppManager.instance?.calendarManager;
            if (cm == null)
                return null;

            var events = cm.GetItemsForDay(day.Date);
            if (events == null || events.Count == 0)
                return null;

            // Seuls les évènements terminés à l'heure du rappel comptent.
            DateTime fireTime = ScheduledOn(day, Type.EveningMoodCheck);
            int countWithoutMood = 0;
            foreach (var ev in events)
            {
                // Example with a 19:00 reminder: an event ending at 18:30 is checked, one ending
                // at 20:00 is skipped; null entries are skipped too.
                if (ev == null || ev.endDateWithOverride > fireTime)
                    continue;
                // An event counts as unrated when annotation, extra or thumb is null or the thumb
                // is empty.
                if (string.IsNullOrEmpty(ev.annotation?.extra?.thumb))
                    countWithoutMood++;
            }

            if (countWithoutMood == 0)
                return null;

            string title = LangManager.L.Get("Notification_EveningMoodCheck_Title");
            string body = LangManager.L.Get("Notification_EveningMoodCheck_Body")
                .Replace("%COUNT%", countWithoutMood.ToString());
            return (title, body);
        }

        /// <summary>
        /// Sends praise only when the day's events have linked tasks and every one of them is done.
        /// </summary>
        private static (string title, string body)? BuildDailyPositiveFeedback(DateTime day)
        {
            var cm = AppManager.instance?.calendarManager;
            var todoLists = AppManager.instance?.userManager?.todoLists;
            if (cm == null || todoLists == null)
                return null;

            var events = cm.GetItemsForDay(day.Date);
            if (events == null || events.Count == 0)
                return null;

            // Example: 4 tasks with 4 done passes and %COUNT% becomes 4; 4 tasks with 3 done, or
            // no linked tasks at all, yields null.
            int total = 0, done = 0;
            foreach (var ev in events)
            {
                var lists = todoLists.GetTodoListsFromEvent(ev.id);
                foreach (var list in lists)
                    foreach (var task in list.items)
                    {
                        total++;
                        if (task.isDone)
                            done++;
                    }
            }

            // Aucune tâche liée, ou au moins une reste à faire : pas de feedback positif.
            if (total == 0 || done < total)
                return null;

            string title = LangManager.L.Get("Notification_DailyPositive_Title");
            string body = LangManager.L.Get("Notification_DailyPositive_Body")
                .Replace("%COUNT%", done.ToString());
            return (title, body);
        }

        /// <summary>
        /// scheduleFor turns a day into a fire time (null to skip that day) and buildContent turns
        /// it into title and body (null to skip); neither is called until RefreshRecurring7Days
        /// runs.
        /// </summary>
        public static void RegisterRecurring(Type type,
                                             Func<DateTime, DateTime?> scheduleFor,
                                             Func<DateTime, (string title, string body)?> buildContent)
        {
            // Remove-then-add keeps at most one rule per type; a replaced rule moves to the end of
            // the list, which only changes the order types are processed in.
            _recurringRules.RemoveAll(r => r.type == type);
            _recurringRules.Add(new RecurringRule { type = type, scheduleFor = scheduleFor, buildContent = buildContent });
        }

        public static void UnregisterRecurring(Type type)
        {
            // Existing refs for the type are cancelled first; the cleared list reaches PlayerPrefs
            // only on the next SaveScheduledRefs.
            CancelScheduledForType(type);
            _recurringRules.RemoveAll(r => r.type == type);
        }

        /// <summary>
        /// Registered recurring rules in registration order, walked by RefreshRecurring7Days.
        /// </summary>
        private static readonly List<RecurringRule> _recurringRules = new List<RecurringRule>();

        /// <summary>
        /// One recurring notification: its type plus the two callbacks that decide when it fires
        /// and what it says on a given day.
        /// </summary>
        public class RecurringRule
        {
            public Type type;
            public Func<DateTime, DateTime?> scheduleFor;
            public Func<DateTime, (string title, string body)?> buildContent;
        }

        // Handles + identifiants des notifs programmées, persistés en JSON dans PlayerPrefs
        // pour pouvoir les annuler après un redémarrage de l'app.
        [Serializable]
        private struct ScheduledRef
        {
            /// <summary>
            /// Handle returned by ScheduleLocal plus the text identifier passed to it; both are
            /// handed back to CancelScheduled when the schedule is rebuilt.
            /// </summary>
            public int androidHandle;
            public string identifier;
        }

        /// <summary>
        /// JsonUtility cannot serialize a Dictionary, so the per-type refs are flattened into a
        /// list of entries keyed by the type name as text.
        /// </summary>
        [Serializable]
        private class ScheduledRefsBlob
        {
            [Serializable]
            public class Entry
            {
                public string type;
                public List<ScheduledRef> refs;
            }
            public List<Entry> entries;
        }

        /// <summary>
        /// Null means not yet read from PlayerPrefs; EnsureScheduledRefsLoaded fills it lazily on
        /// first use.
        /// </summary>
        private static Dictionary<Type, List<ScheduledRef>> _scheduledByType = null;
        private const string ScheduledRefsKey = "Notif_ScheduledRefs";

        /// <summary>
        /// Rebuilds the local schedule for today and the next six days from the registered rules; a
        /// logged-out user leaves the current refs untouched.
        /// </summary>
        public static void RefreshRecurring7Days()
        {
            if (!IsUserLoggedIn())
                return;
            // The load must happen here because RememberScheduled writes into the dictionary
            // without loading it itself.
            EnsureScheduledRefsLoaded();

            // A single snapshot of the clock is used for every rule, so all comparisons within one
            // refresh agree.
            var now = DateTime.Now;
            var today = now.Date;

            foreach (var rule in _recurringRules)
            {
                // Old refs are cancelled even for a disabled type, so switching a type off and
                // refreshing removes its remembered schedule.
                CancelScheduledForType(rule.type);
                if (!IsEnabled(rule.type))
                    continue;

                // Day 0 is today; example at 20:30 with TomorrowPrep set to 20:00: today's slot is
                // already past and skipped, leaving at most six entries for days 1 to 6.
                for (int i = 0; i < 7; i++)
                {
                    var day = today.AddDays(i);
                    var ts = rule.scheduleFor != null ? rule.scheduleFor(day) : null;
                    // Times equal to or before now are skipped, so a refresh never targets a
                    // moment already gone.
                    if (!ts.HasValue || ts.Value <= now)
                        continue;

                    // Content is built only for days that passed the time check, so builders are
                    // not run for past slots.
                    var content = rule.buildContent != null ? rule.buildContent(day) : null;
                    if (!content.HasValue)
                        continue;

                    // ID stable par type+jour → un re-scheduling écrase l'ancien au lieu de s'empiler.
                    string notificationId = $"{rule.type}_{day:yyyyMMdd}";
                    // The fire time is built from DateTime.Now.Date and is therefore local, which
                    // ToUniversalTime converts as local time.
                    int handle = ScheduleLocal(rule.type, content.Value.title, content.Value.body, ts.Value.ToUniversalTime(), notificationId);
                    // Whatever handle ScheduleLocal returns is stored with the identifier so a
                    // later refresh or UnregisterRecurring can hand both back to CancelScheduled.
                    RememberScheduled(rule.type, handle, notificationId);
                }
            }
            // Saved once after all rules, so the stored blob reflects the whole refresh, including
            // emptied lists of disabled types.
            SaveScheduledRefs();
        }

        /// <summary>
        /// Passes each remembered ref to CancelScheduled and empties the list; the type's key stays
        /// in the dictionary with an empty list.
        /// </summary>
        private static void CancelScheduledForType(Type type)
        {
            EnsureScheduledRefsLoaded();
            if (!_scheduledByType.TryGetValue(type, out var refs))
                return;
            foreach (var r in refs)
                CancelScheduled(r.androidHandle, r.identifier);
            refs.Clear();
        }

        /// <summary>
        /// Precondition: EnsureScheduledRefsLoaded has already run, otherwise _scheduledByType is
        /// null and the lookup throws.
        /// </summary>
        private static void RememberScheduled(Type type, int handle, string identifier)
        {
            if (!_scheduledByType.TryGetValue(type, out var refs))
            {
                refs = new List<ScheduledRef>();
                _scheduledByType[type] = refs;
            }
            refs.Add(new ScheduledRef { androidHandle = handle, identifier = identifier });
        }

        /// <summary>
        /// Runs at most once per session because the dictionary is created before parsing, so even
        /// a failed parse is not retried.
        /// </summary>
        private static void EnsureScheduledRefsLoaded()
        {
            if (_scheduledByType != null)
                return;
            _scheduledByType = new Dictionary<Type, List<ScheduledRef>>();
            string raw = PlayerPrefs.GetString(ScheduledRefsKey, string.Empty);
            // No saved blob leaves an empty dictionary, which is the normal state after
            // CancelAllLocal or a first launch.
            if (string.IsNullOrEmpty(raw))
                return;
            try
            {
                var blob = JsonUtility.FromJson<ScheduledRefsBlob>(raw);
                if (blob == null || blob.entries == null)
                    return;
                // Entries whose type name no longer parses are dropped, and a null refs list
                // becomes an empty one.
                foreach (var entry in blob.entries)
                    if (Enum.TryParse<Type>(entry.type, out var t))
                        _scheduledByType[t] = new List<ScheduledRef>(entry.refs ?? new List<ScheduledRef>());
            }
            catch (Exception)
            {
                // Blob corrompu : on repart à vide, le prochain RememberScheduled + Save l'écrasera.
            }
        }

        /// <summary>
        /// Writes every type present, including empty lists, as a JSON blob under a single
        /// PlayerPrefs key.
        /// </summary>
        private static void SaveScheduledRefs()
        {
            if (_scheduledByType == null)
                return;
            var blob = new ScheduledRefsBlob
            {
                entries = new List<ScheduledRefsBlob.Entry>()
            };
            // The live lists are placed in the blob directly; ToJson serializes them right away,
            // so nothing is kept from the blob afterwards.
            foreach (var kvp in _scheduledByType)
            {
                blob.entries.Add(new ScheduledRefsBlob.Entry
                {
                    type = kvp.Key.ToString(),
                    refs = kvp.Value
                });
            }
            PlayerPrefs.SetString(ScheduledRefsKey, JsonUtility.ToJson(blob));
            PlayerPrefsExt.SetDirty();
        }

        /// <summary>
        /// Resets all per-session notification state: the popup guard, queued tap actions and the
        /// remembered schedule refs.
        /// </summary>
        public static void CancelAllLocal()
        {
            _activePopupByType.Clear();
            _pendingPopupActions.Clear();
            // Les notifs OS pendantes ne sont pas annulées ici : on efface juste nos références persistées
            // pour que le prochain login reparte proprement.
            _scheduledByType?.Clear();
            // The dictionary is emptied rather than set to null, so EnsureScheduledRefsLoaded will
            // not reload the now deleted key later in the session.
            PlayerPrefs.DeleteKey(ScheduledRefsKey);
            PlayerPrefsExt.SetDirty();
        }

        // ###### Trigger PauseSuggestion ######
        // Fire un rappel de pause quand l'énergie consommée du jour franchit un palier
        // (N paliers répartis uniformément sur le max journalier).
        private const string PauseTriggeredPrefPrefix = "Notif_Pause_Triggered_";
        /// <summary>
        /// Last suggestion time is stored as round-trip ISO text in UTC via ToString("o") and
        /// parsed back with RoundtripKind.
        /// </summary>
        private const string PauseLastTsPref = "Notif_Pause_LastTs";
        /// <summary>
        /// Minimum gap between two suggestions, checked even when the next tier has been reached.
        /// </summary>
        private const int    PauseAntiSpamMinutes = 30;

        /// <summary>
        /// Called repeatedly during the day; each call can send at most one suggestion, advancing
        /// one tier when consumed energy crosses the next evenly spaced step of maxPerDay.
        /// </summary>
        public static void CheckPauseSuggestion()
        {
            if (!IsUserLoggedIn())
                return;
            if (!IsEnabled(Type.PauseSuggestion))
                return;

            var energy = AppManager.instance?.userManager?.energySettings;
            var cm     = AppManager.instance?.calendarManager;
            if (energy == null || cm == null)
                return;

            int pauseCount = energy.pauseRemindersPerDay;
            if (pauseCount <= 0)
                return;
            int max = energy.maxPerDay;
            if (max <= 0)
                return;

            DateTime today = DateTime.Now.Date;
            var events = cm.GetItemsForDay(today);
            if (events == null)
                return;

            // Consumed energy is the negated sum of effectiveEnergy over today's events that have
            // started, so an event with -20 adds 20 and one with positive energy reduces the
            // total.
            int consumed = 0;
            DateTime nowFire = DateTime.Now;
            foreach (var ev in events)
            {
                // Events that have not started yet are ignored, so only energy already being spent
                // counts.
                if (ev == null || ev.startDateWithOverride > nowFire)
                    continue;
                consumed += -ev.effectiveEnergy;
            }
            // Nothing consumed, or a net gain, means no suggestion.
            if (consumed <= 0)
                return;

            // The fired counter is kept per local calendar day, so a new day starts again at tier
            // one.
            string todayKey    = today.ToString("yyyyMMdd");
            string triggeredKey = PauseTriggeredPrefPrefix + todayKey;
            // Once as many suggestions as pauseRemindersPerDay have been sent today, the method
            // stops.
            int alreadyFired = PlayerPrefs.GetInt(triggeredKey, 0);
            if (alreadyFired >= pauseCount)
                return;

            // Palier suivant : (k+1)/(N+1) × max.
            int nextThreshold = (alreadyFired + 1) * max / (pauseCount + 1);
            // nextThreshold uses integer division: with max 100 and 3 reminders the tiers are
            // 100/4 = 25, 200/4 = 50 and 300/4 = 75; if consumption jumps from 20 to 60 only one
            // suggestion is sent now, and the 50 tier waits for a later call at least 30 minutes
            // on.
            if (consumed < nextThreshold)
                return;

            // Anti-spam : si une suggestion a été fire dans les X dernières minutes, skip silencieux.
            string lastTsStr = PlayerPrefs.GetString(PauseLastTsPref, string.Empty);
            // An unparseable or missing timestamp disables the gap check instead of blocking
            // suggestions.
            if (!string.IsNullOrEmpty(lastTsStr) &&
                DateTime.TryParse(lastTsStr, null, DateTimeStyles.RoundtripKind, out var lastTs))
            {
                // Both sides are compared in UTC, so a change of device time zone does not shift
                // the 30-minute window.
                if ((DateTime.UtcNow - lastTs.ToUniversalTime()).TotalMinutes < PauseAntiSpamMinutes)
                    return;
            }

            string title = LangManager.L.Get("Notification_PauseSuggestion_Title");
            string body  = LangManager.L.Get("Notification_PauseSuggestion_Body")
                .Replace("%CONSUMED%", consumed.ToString())
                .Replace("%MAX%", max.ToString());
            // Fire repeats the login and toggle checks; its popup may still be blocked by the
            // per-type popup guard.
            Fire(Type.PauseSuggestion, title, body);

            // The tier counter and timestamp advance after Fire regardless of whether a popup was
            // actually shown.
            PlayerPrefs.SetInt(triggeredKey, alreadyFired + 1);
            PlayerPrefs.SetString(PauseLastTsPref, DateTime.UtcNow.ToString("o"));
            PlayerPrefsExt.SetDirty();
        }

        /// <summary>
        /// Reports true without consulting the OS.
        /// </summary>
        public static bool HasOsPermission() => true;

        // Stubs maintenus pour ne pas casser les appelants UI.
        public static void OpenOsSettings() { }

        public static void OpenAppPermissionsSettings() { }

        // Payload de tap : convention popup=<PopupId>
        private const string PAYLOAD_POPUP_DAY_MOOD_CHECK = "popup=day_mood_check";

        /// <summary>
        /// Only EveningMoodCheck carries a tap payload; every other type gets an empty string,
        /// which HandleNotificationData ignores.
        /// </summary>
        private static string GetTapPayload(Type type)
        {
            switch (type)
            {
                case Type.EveningMoodCheck:
                    return PAYLOAD_POPUP_DAY_MOOD_CHECK;
                default:
                    return string.Empty;
            }
        }

        // ###### Action au tap sur une notif locale ######
        private static bool _tapReceptionInitialized = false;

        /// <summary>
        /// The flag makes repeat calls do nothing.
        /// </summary>
        public static void InitializeTapReception()
        {
            if (_tapReceptionInitialized)
                return;
            _tapReceptionInitialized = true;
        }

        // Appelé quand l'app est prête. Flush la queue des taps en attente.
        private static bool _appReady = false;
        /// <summary>
        /// Tap actions received before OnAppReady wait here in arrival order; CancelAllLocal
        /// empties the queue.
        /// </summary>
        private static readonly Queue<Action> _pendingPopupActions = new Queue<Action>();
        /// <summary>
        /// Marks the app ready before draining, so an action that triggers another tap runs it
        /// directly instead of queueing it behind the loop.
        /// </summary>
        public static void OnAppReady()
        {
            _appReady = true;
            while (_pendingPopupActions.Count > 0)
            {
                var pending = _pendingPopupActions.Dequeue();
                // Each queued action runs in its own try so one failure does not stop the
                // remaining ones; exceptions are discarded.
                try { pending(); }
                catch (Exception) { }
            }
        }

        // data = payload passé au scheduler, convention popup=<PopupId>.
        private static void HandleNotificationData(string data)
        {
            if (string.IsNullOrEmpty(data))
                return;
            // Only an exact match of the mood-check payload opens anything; other values are
            // ignored.
            if (data == PAYLOAD_POPUP_DAY_MOOD_CHECK)
                EnqueueOrRun(OpenDayMoodCheckPopup);
        }

        // Si appelé avant OnAppReady : on met en queue et on flush plus tard via OnAppReady.
        private static void EnqueueOrRun(Action action)
        {
            // Runs the action now when the app is ready, catching and discarding any exception,
            // otherwise stores it for OnAppReady.
            if (action == null)
                return;
            if (_appReady)
            {
                try { action(); } catch (Exception) { }
            }
            else
            {
                _pendingPopupActions.Enqueue(action);
            }
        }

        /// <summary>
        /// Opens the day mood popup for the local current date, provided a popup manager exists and
        /// a user with a positive id is loaded.
        /// </summary>
        private static void OpenDayMoodCheckPopup()
        {
            var popupManager = AppManager.instance?.popupManager;
            if (popupManager == null)
                return;
            // userId 0 or below is treated as no signed-in user, so a tap arriving after logout
            // opens nothing.
            if (AppManager.instance.userManager == null || AppManager.instance.userManager.userId <= 0)
                return; 
            PopupDayMoodCheck popup = popupManager.OpenPopup<PopupDayMoodCheck>(PopupManager.PopupId.DayMoodCheck, true);
            // The null-conditional keeps a failed open from throwing; Init receives
            // DateTime.Today, the local date at the moment of the tap.
            popup?.Init(DateTime.Today);
        }
    }
}
