/*
 * Shows the user's private calendar feed URL, fetched on Start, and lets them copy it, open its
 * webcal form, or regenerate it after a confirmation. Fetching and regenerating share one flow.
 * SetBusy disables the buttons during the request, a failure shows the error object and clears
 * both stored URLs, and a success stores both URLs through ApplyFeed. Copy and webcal do nothing
 * while no URL is stored. The webcal button is shown only on iPhone or in the editor, and the
 * Android notice only on Android.
 */
using App.Managers;
using App.WebServices;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    /// Partage d'agenda via le token de flux privé : l'utilisateur copie l'URL du flux,
    /// peut l'ouvrir en webcal, et peut le régénérer s'il a fuité.
    /// </summary>
    public class PopupAgendaSubscription : Popup
    {
        [Header("PopupAgendaSubscription")]
        [SerializeField] private TextMeshProUGUI _urlLabel = null;
        [SerializeField] private Button _copyButton = null;
        [SerializeField] private Button _webcalButton = null;
        [SerializeField] private Button _regenerateButton = null;
        [SerializeField] private GameObject _androidNoticeGO = null;
        [SerializeField] private GameObject _loadingGO = null;
        [SerializeField] private GameObject _copiedFeedbackGO = null;
        [SerializeField] private GameObject _errorGO = null;

        /// <summary>
        /// Null before the first successful request and after any failed one, which makes the copy
        /// and webcal buttons no-ops.
        /// </summary>
        private string _url = null;
        private string _webcalUrl = null;
        /// <summary>
        /// Tracks the running "copied" feedback, so a second copy restarts the 1.5 second timer
        /// instead of letting the first coroutine hide the feedback early.
        /// </summary>
        private Coroutine _feedbackRoutine = null;

        protected override void Awake()
        {
            base.Awake();
            if (_copyButton != null) _copyButton.onClick.AddListener(OnCopyClicked);
            if (_webcalButton != null) _webcalButton.onClick.AddListener(OnWebcalClicked);
            if (_regenerateButton != null) _regenerateButton.onClick.AddListener(OnRegenerateClicked);
            // The webcal action is offered only on iPhone and in the editor.
            if (_webcalButton != null) _webcalButton.gameObject.SetActive(Application.platform == RuntimePlatform.IPhonePlayer || Application.isEditor);
            if (_androidNoticeGO != null) _androidNoticeGO.SetActive(Application.platform == RuntimePlatform.Android);
            if (_copiedFeedbackGO != null) _copiedFeedbackGO.SetActive(false);
            if (_errorGO != null) _errorGO.SetActive(false);
        }

        protected override void OnDestroy()
        {
            if (_copyButton != null) _copyButton.onClick.RemoveListener(OnCopyClicked);
            if (_webcalButton != null) _webcalButton.onClick.RemoveListener(OnWebcalClicked);
            if (_regenerateButton != null) _regenerateButton.onClick.RemoveListener(OnRegenerateClicked);
            base.OnDestroy();
        }

        private void Start()
        {
            StartCoroutine(FetchFeedEnum());
        }

        /// <summary>
        /// Token() can return null; it is passed to the request as is.
        /// </summary>
        private IEnumerator FetchFeedEnum()
        {
            SetBusy(true);

            var ws = new WebServiceApiCalendarGetFeed(Token());
            yield return ws.Run();

            // The busy state is lifted before the outcome is checked, so the buttons are usable
            // again after a failure too.
            SetBusy(false);
            if (ws.hasFailed)
            {
                ShowError(true);
                yield break;
            }

            ApplyFeed(ws.GetUrl(), ws.GetWebcalUrl());
        }

        /// <summary>
        /// Same as FetchFeedEnum but asks the server for a new feed. On failure the previously
        /// shown URL is also cleared by ShowError.
        /// </summary>
        private IEnumerator RotateFeedEnum()
        {
            SetBusy(true);

            var ws = new WebServiceApiCalendarRotateFeed(Token());
            yield return ws.Run();

            SetBusy(false);
            if (ws.hasFailed)
            {
                ShowError(true);
                yield break;
            }

            ApplyFeed(ws.GetUrl(), ws.GetWebcalUrl());
        }

        /// <summary>
        /// Null-safe lookup: it returns null when AppManager or its userManager is missing.
        /// </summary>
        private static string Token()
        {
            return AppManager.instance != null && AppManager.instance.userManager != null
                ? AppManager.instance.userManager.token
                : null;
        }

        private void ApplyFeed(string url, string webcalUrl)
        {
            _url = url;
            _webcalUrl = webcalUrl;
            // Hides any error left by an earlier failed request.
            ShowError(false);
            if (_urlLabel != null) _urlLabel.text = _url;
        }

        private void SetBusy(bool busy)
        {
            if (_loadingGO != null) _loadingGO.SetActive(busy);
            if (_copyButton != null) _copyButton.interactable = !busy;
            if (_regenerateButton != null) _regenerateButton.interactable = !busy;
            if (_webcalButton != null) _webcalButton.interactable = !busy;
        }

        /// <summary>
        /// Passing false only hides the error object. Passing true also empties the label and both
        /// stored URLs.
        /// </summary>
        private void ShowError(bool show)
        {
            if (_errorGO != null) _errorGO.SetActive(show);
            if (show)
            {
                if (_urlLabel != null) _urlLabel.text = string.Empty;
                _url = null;
                _webcalUrl = null;
            }
        }

        private void OnCopyClicked()
        {
            if (string.IsNullOrEmpty(_url)) return;
            GUIUtility.systemCopyBuffer = _url;

            if (_copiedFeedbackGO == null) return;
            // Stops an earlier feedback run before starting a new one.
            if (_feedbackRoutine != null) StopCoroutine(_feedbackRoutine);
            _feedbackRoutine = StartCoroutine(ShowCopiedFeedbackEnum());
        }

        private IEnumerator ShowCopiedFeedbackEnum()
        {
            _copiedFeedbackGO.SetActive(true);
            yield return new WaitForSeconds(1.5f);
            // Unity's null check covers the feedback object being destroyed during the wait.
            if (_copiedFeedbackGO != null) _copiedFeedbackGO.SetActive(false);
            _feedbackRoutine = null;
        }

        private void OnWebcalClicked()
        {
            if (string.IsNullOrEmpty(_webcalUrl)) return;
            Application.OpenURL(_webcalUrl);
        }

        private void OnRegenerateClicked()
        {
            // Le secret devient invalide : l'ancien flux ne répondra plus. Confirmation préalable.
            var confirm = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
            // If no confirmation popup can be opened, the feed is regenerated at once without
            // asking.
            if (confirm == null)
            {
                StartCoroutine(RotateFeedEnum());
                return;
            }

            confirm.SetTitle(ExternalTools.LangManager.L.Get("PopupAgendaSubscription_RegenerateConfirm_Title"));
            confirm.SetBody(ExternalTools.LangManager.L.Get("PopupAgendaSubscription_RegenerateConfirm_Body"));
            // Regenerates only when the user confirms. Dismissing the confirmation leaves the
            // current feed in place.
            confirm.onValidPopup += () => StartCoroutine(RotateFeedEnum());
        }
    }
}
