/*
 * Runs a paged questionnaire of six sliders and five toggles. On validation it turns the answers
 * into home-widget visibilities, saves them once, and sends the answers to the server. A recap
 * popup built from flags set along the way may then open, and the user is returned home.
 * Confirming a quit sends a request built from the token alone. A failed send stores the request
 * body in PlayerPrefs under a per-user key, and ResendPendingAnswersEnum retries it later. The
 * _revisit flag, set by OpenRevisit and cleared by OnMenuLeft, selects the title wording at
 * opening.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using App.Managers;
using App.Popups;
using App.WebServices;
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;
using LangManager = ExternalTools.LangManager;

namespace App.Menus
{
    /// <summary>
    /// The first-run onboarding questionnaire. One page per question, reached sequentialy.
    /// </summary>
    public class MenuQuestions : MenuWithPages
    {
        /// <summary>
        /// _inputs follows the order of QUESTION_KEYS and _toggles the order of WISH_KEYS.
        /// OnValidateClicked reads _inputs[0..5] and _toggles[0..4] directly, so both arrays need
        /// at least that many entries.
        /// </summary>
        [Header("MenuQuestions")]
        [SerializeField]
        InputQuestion[] _inputs;
        [SerializeField]
        Toggle[] _toggles;
        [SerializeField]
        Button _backButton;
        [SerializeField]
        Button _validateButton;

        /// <summary>
        /// Wire keys of the answers, in the order of the inputs and toggles.
        /// </summary>
        static readonly string[] QUESTION_KEYS = { "autonomous_tasks", "flexible", "sensory", "forgetful", "focus_trouble", "stressed" };
        /// <summary>
        /// Matched to _toggles by index, one key per toggle.
        /// </summary>
        static readonly string[] WISH_KEYS = { "organize_time", "campus_info", "manage_energy", "motivation", "communicate" };

        /// <summary>
        /// True when the menu is opened through OpenRevisit.
        /// </summary>
        bool _revisit;

        /// <summary>
        /// Pairs each value with the key at the same index and stops at the shorter list. [1, 3]
        /// gives {autonomous_tasks: 1, flexible: 3}, values past the sixth are dropped, and null
        /// gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> BuildScales(IList<int> values)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            for (int i = 0; values != null && i < values.Count && i < QUESTION_KEYS.Length; i++)
                dic[QUESTION_KEYS[i]] = values[i];
            return dic;
        }

        /// <summary>
        /// The user id is appended to this prefix, so user 42 stores its pending body under
        /// "PendingOnboarding_u42".
        /// </summary>
        const string PENDING_ANSWERS_KEY = "PendingOnboarding_u";

        /// <summary>
        /// Retries a failed onboarding save for the current user.
        /// </summary>
        public static IEnumerator ResendPendingAnswersEnum()
        {
            // Nothing is retried without a logged-in user (id at or below 0) or a stored body.
            int userId = AppManager.instance.userManager.userId;
            string body = PlayerPrefs.GetString(PENDING_ANSWERS_KEY + userId, "");
            if (userId <= 0 || string.IsNullOrEmpty(body))
                yield break;
            WebServiceApiUserPutOnboarding ws = new WebServiceApiUserPutOnboarding(
                AppManager.instance.userManager.token, body);
            yield return ws.Run();
            if (ws.hasFailed)
                yield break;
            // The entry is deleted only if it still holds the body just sent. If a newer failed
            // send overwrote it during the request, that newer body stays for the next retry.
            if (PlayerPrefs.GetString(PENDING_ANSWERS_KEY + userId, "") != body)
                yield break;
            PlayerPrefs.DeleteKey(PENDING_ANSWERS_KEY + userId);
            PlayerPrefsExt.SetDirty();
        }

        /// <summary>
        /// Keeps the keys of the toggles that are on, in order: [true, false, true] gives
        /// organize_time and manage_energy.
        /// </summary>
        public static List<string> BuildWishes(IList<bool> isOn)
        {
            List<string> list = new List<string>();
            for (int i = 0; isOn != null && i < isOn.Count && i < WISH_KEYS.Length; i++)
            {
                if (isOn[i])
                    list.Add(WISH_KEYS[i]);
            }
            return list;
        }

        public void OpenRevisit()
        {
            // The flag is set before Open so that OnMenuStartOpening already sees it when choosing
            // the title.
            _revisit = true;
            Open();
        }

        public override void OnMenuLeft()
        {
            base.OnMenuLeft();
            // Clearing the flag on leaving makes a later plain Open show the first-visit title
            // again.
            _revisit = false;
        }

        protected override void Awake()
        {
            base.Awake();
            // Every slider starts at 0 and every toggle off each time the menu object wakes.
            foreach (InputQuestion input in _inputs)
                input.SetValue(0);
            foreach (Toggle toggle in _toggles)
                toggle.SetValue(false);
            _backButton.onClick.AddListener(OnBackClicked);
            _validateButton.onClick.AddListener(OnValidateClicked);
        }

        protected override void OnDestroy()
        {
            _backButton.onClick.RemoveListener(OnBackClicked);
            _validateButton.onClick.RemoveListener(OnValidateClicked);
            _inputs = null;
            base.OnDestroy();
        }

        const string TITLE_FIRST = "MenuQuestions_Title";
        const string TITLE_REVISIT = "MenuQuestions_Title_Revisit";

        /// <summary>
        /// The title is a localised entity living in the prefab. Switches it between the
        /// first-visit and the revisit wording through SetId so the text refreshes at once.
        /// </summary>
        protected override void OnMenuStartOpening()
        {
            base.OnMenuStartOpening();
            // The search includes inactive children. Only labels currently holding one of the two
            // title ids are touched, and matching both ids lets the title switch back and forth
            // across openings.
            foreach (TextLocalisation tl in GetComponentsInChildren<TextLocalisation>(true))
            {
                if (tl.Id == TITLE_FIRST || tl.Id == TITLE_REVISIT)
                    tl.SetId(_revisit ? TITLE_REVISIT : TITLE_FIRST);
            }
        }

        void OnBackClicked()
        {
            // Quitting happens only if the popup is validated. A new handler is subscribed on each
            // click, on the popup returned by this call.
            PopupConfirm popupConfirm = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            popupConfirm.SetTitle(LangManager.L.Get("PopupConfirm_QuitQuestions_Title"));
            popupConfirm.SetBody(LangManager.L.Get("PopupConfirm_QuitQuestions_Body"));
            popupConfirm.SetButtonLabels(LangManager.L.Get("MenuQuestions_Quit"), null);
            popupConfirm.onValidPopup += OnQuitConfirmed;
        }

        void OnQuitConfirmed()
        {
            // A quit sends a request built from the token only, not from BuildAnswers, and then
            // leaves.
            SendAnswers(new WebServiceApiUserPutOnboarding(AppManager.instance.userManager.token));
            ReturnToHome();
        }

        /// <summary>
        /// Sent fire and forget : on failure the request body is kept in the prefs and
        /// sent again later. The request is built by the caller.
        /// </summary>
        void SendAnswers(WebServiceApiUserPutOnboarding ws)
        {
            // The coroutine runs on AppManager rather than on this menu, so closing the menu does
            // not stop it. The user id is captured when the send starts.
            AppManager.instance.StartCoroutine(SendAnswersEnum(ws, AppManager.instance.userManager.userId));
        }

        static IEnumerator SendAnswersEnum(WebServiceApiUserPutOnboarding ws, int userId)
        {
            // With no user id nothing is persisted. Success removes the pending entry, and failure
            // stores ws.body so ResendPendingAnswersEnum can retry it.
            yield return ws.Run();
            if (userId <= 0)
                yield break;
            if (!ws.hasFailed)
                PlayerPrefs.DeleteKey(PENDING_ANSWERS_KEY + userId);
            else
            {
                Debug.LogWarning($"MenuQuestions: answers not saved, kept for the next login: {ws.error}");
                PlayerPrefs.SetString(PENDING_ANSWERS_KEY + userId, ws.body);
            }
            PlayerPrefsExt.SetDirty();
        }

        /// <summary>
        /// Slider values and toggle states are read in array order. The request carries a single
        /// range taken from the first slider's minimum and maximum.
        /// </summary>
        WebServiceApiUserPutOnboarding BuildAnswers()
        {
            List<int> values = new List<int>();
            foreach (InputQuestion input in _inputs)
                values.Add(input.value);
            List<bool> wishes = new List<bool>();
            foreach (Toggle toggle in _toggles)
                wishes.Add(toggle.isOn);
            return new WebServiceApiUserPutOnboarding(AppManager.instance.userManager.token,
                _inputs[0].minValue,
                _inputs[0].maxValue,
                BuildScales(values),
                BuildWishes(wishes));
        }

        void UpdateButtons(int numPage)
        {
            // The back button shows on every page but the last, and the validate button only on
            // the last. With pageCount 6, pages 0 to 4 show back and page 5 shows validate.
            _backButton.gameObject.SetActive(numPage < pageCount - 1);
            _validateButton.gameObject.SetActive(numPage == pageCount - 1);
        }

        void OnValidateClicked()
        {
            // The menu is locked while visibilities are rebuilt and the send starts, then unlocked
            // before the popup opens.
            AppManager.instance.Lock(this, false);
            // Start from cleared visibilities, saved once at the end.
            AppManager.instance.favoritesManager.ClearVisibilities(saveToPrefs: false);
            // The first slider's center serves as the threshold for all six sliders.
            float t = _inputs[0].centerValue;
            bool any = false;
            bool forAgenda = false;
            bool forSocial = false;
            bool forLevel = false;
            bool forAlert = false;
            bool toRecap = false;
            // Any slider answer off center sets toRecap, while a centered answer leaves it
            // unchanged. Sliders 0 and 1 show widgets when below center, and sliders 2 to 5 when
            // above. A widget set by several answers is simply set visible again.
            if (_inputs[0].value < t)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.TimeTimer, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.ReflexiveTime, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.UsefullAppsOrga, true, saveToPrefs: false);
                forAgenda = true;
                any = true;
                toRecap = true;
            }
            // An answer above center on this slider shows no widget but still asks for the recap
            // popup.
            if (_inputs[0].value > t)
                toRecap = true;
            if (_inputs[1].value < t)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.CampusInfos, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.CalmMeDown, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.PreRecordedMessages, true, saveToPrefs: false);
                forSocial = true;
                any = true;
                toRecap = true;
            }
            if (_inputs[1].value > t)
                toRecap = true;
            // Unlike the first two sliders, this one and the ones after show widgets for answers
            // above center, and answers below center only set toRecap.
            if (_inputs[2].value > t)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.CampusInfos, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.CalmMeDown, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.PreRecordedMessages, true, saveToPrefs: false);
                forLevel = true;
                any = true;
                toRecap = true;
            }
            if (_inputs[2].value < t)
                toRecap = true;
            if (_inputs[3].value > t)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.MyInfos, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.ToDoLists, true, saveToPrefs: false);
                forAgenda = true;
                any = true;
                toRecap = true;
            }
            if (_inputs[3].value < t)
                toRecap = true;
            if (_inputs[4].value > t)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.TimeTimer, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.MyGarden, true, saveToPrefs: false);
                any = true;
                toRecap = true;
            }
            if (_inputs[4].value < t)
                toRecap = true;
            if (_inputs[5].value > t)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.TimeTimer, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.MyGarden, true, saveToPrefs: false);
                forAlert = true;
                any = true;
                toRecap = true;
            }
            if (_inputs[5].value < t)
                toRecap = true;
            // Each toggle that is on shows its widgets and sets both any and toRecap, so the popup
            // always opens when any toggle is on.
            if (_toggles[0].isOn)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.TimeTimer, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.ToDoLists, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.ActivityReport, true, saveToPrefs: false);
                forAgenda = true;
                any = true;
                toRecap = true;
            }
            if (_toggles[1].isOn)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.CampusInfos, true, saveToPrefs: false);
                forSocial = true;
                any = true;
                toRecap = true;
            }
            if (_toggles[2].isOn)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.ReflexiveTime, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.MyEnergy, true, saveToPrefs: false);
                any = true;
                toRecap = true;
            }
            if (_toggles[3].isOn)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.TimeTimer, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.ReflexiveTime, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.MyGarden, true, saveToPrefs: false);
                forSocial = true;
                any = true;
                toRecap = true;
            }
            if (_toggles[4].isOn)
            {
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.PreRecordedMessages, true, saveToPrefs: false);
                AppManager.instance.favoritesManager.SetVisibility(MenuHomeViewAssets.EViewType.UsefullAppsUnderstand, true, saveToPrefs: false);
                forSocial = true;
                any = true;
                toRecap = true;
            }
            // Every SetVisibility above passed saveToPrefs false, so the whole result is written
            // here in one save.
            AppManager.instance.favoritesManager.SaveVisibilities();
            // The answers are sent before the popup opens and are not awaited.
            SendAnswers(BuildAnswers());
            AppManager.instance.Unlock(this);
            // If every slider sits at center and no toggle is on, no popup opens and the user goes
            // straight home. toRecap can be true with any false, for example slider 0 above
            // center, which gives only the thanks line.
            if (toRecap)
            {
                PopupInfo popupInfo = AppManager.instance.popupManager.OpenPopup<PopupInfo>(PopupManager.PopupId.Info, true);
                popupInfo.SetTitle(LangManager.L.Get("PopupQuestionsDone_Title"));
                StringBuilder builder = new StringBuilder();
                builder.AppendLine(LangManager.L.Get("PopupQuestionsDone_Body_Thanks"));
                // Each optional block is preceded by a blank line. forAgenda plus forLevel gives
                // thanks, blank, SomeWidgets, blank, Agenda, blank, Level.
                if (any)
                {
                    builder.AppendLine();
                    builder.AppendLine(LangManager.L.Get("PopupQuestionsDone_Body_SomeWidgets"));
                }
                if (forAgenda || forSocial)
                {
                    builder.AppendLine();
                    if (forAgenda && forSocial)
                        builder.AppendLine(LangManager.L.Get("PopupQuestionsDone_Body_AgendaAndSocial"));
                    else if (forAgenda)
                        builder.AppendLine(LangManager.L.Get("PopupQuestionsDone_Body_Agenda"));
                    else
                        builder.AppendLine(LangManager.L.Get("PopupQuestionsDone_Body_Social"));
                }
                if (forLevel || forAlert)
                {
                    builder.AppendLine();
                    if (forLevel && forAlert)
                        builder.AppendLine(LangManager.L.Get("PopupQuestionsDone_Body_LevelAndAlert"));
                    else if (forLevel)
                        builder.AppendLine(LangManager.L.Get("PopupQuestionsDone_Body_Level"));
                    else
                        builder.AppendLine(LangManager.L.Get("PopupQuestionsDone_Body_Alert"));
                }
                popupInfo.SetBody(builder.ToString());
            }
            // Runs whether or not a popup was opened, so the popup appears over the home menu.
            ReturnToHome();
        }

        /// <summary>
        /// Goes back when the home menu is already in the current stack,
        /// otherwise opens the home menu straight away.
        /// </summary>
        void ReturnToHome()
        {
            // If the home menu is found in the current stack, Back is used instead of opening it
            // again.
            if (AppManager.instance.menuManager.GetInCurrent<MenuHome>(MenuId.MenuHome) != null)
                Back();
            else
                AppManager.instance.menuManager.GetMenu<MenuHome>(MenuId.MenuHome).Open();
        }

        /// <summary>
        /// The base switches the page first, then the buttons are matched to the new page number.
        /// </summary>
        protected override void ActivatePage(int numPage)
        {
            base.ActivatePage(numPage);
            UpdateButtons(numPage);
        }
    }
}
