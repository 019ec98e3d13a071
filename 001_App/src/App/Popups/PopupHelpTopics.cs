using System.Collections;
using System.Collections.Generic;
using App.Guides;
using App.Help;
using App.Managers;
using App.Menus;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App.Popups
{
    /// <summary>
    ///     "Comment faire ?" popup: the topics documented for the current menu. Uses the
    ///     cached list when there is one, otherwise fetches it. An empty or missing list
    ///     ends in the same empty state with an escape hatch to the site's global help page.
    /// </summary>
    public class PopupHelpTopics : Popup
    {
        private const string SITE_HELP_PATH = "/aide/";

        [Header("PopupHelpTopics")]
        [SerializeField] private TextMeshProUGUI _title;
        [SerializeField] private TextMeshProUGUI _status;
        [SerializeField] private Transform _rowsParent;
        [SerializeField] private Button _rowTemplate;
        [SerializeField] private Button _siteButton;
        [SerializeField] private TextMeshProUGUI _siteLabel;
        [SerializeField] private Button _okButton;
        [SerializeField] private MaxLayoutElement _listLimit;

        // Native maximum of the list, read once in FitListEnum (negative = not read yet).
        private float _listCap = -1f;

        private readonly List<Button> _rows = new List<Button>();
        private AppGuide _guide;
        private Button _guideRow;
        private string _sitePath = SITE_HELP_PATH;
        private Coroutine _fetchRoutine;

        /// <summary>Fills the popup with the topics of <paramref name="topic" />'s section.</summary>
        public void Init(string topic)
        {
            // Clearing first also resets _guideRow, so a reopened popup can receive a fresh replay
            // row for the new menu.
            ClearRows();
            _guide = null;
            // Independent of the topics fetch: the guide endpoint has its own cache.
            StartCoroutine(FindGuideEnum());
            _sitePath = SITE_HELP_PATH;

            // A fetch still running for a previous topic would otherwise call Fill later and
            // overwrite these rows.
            if (_fetchRoutine != null)
                StopCoroutine(_fetchRoutine);
            _fetchRoutine = null;

            List<HelpTopic> cached;
            if (HelpTopicService.TryGetCachedList(topic, out cached))
            {
                Fill(cached);
                return;
            }

            SetStatus(LocText.GetOr("PopupHelpTopics_Loading", "Chargement…"));
            _fetchRoutine = StartCoroutine(FetchEnum(topic));
        }

        protected override void Awake()
        {
            base.Awake();
            if (_rowTemplate != null)
                _rowTemplate.gameObject.SetActive(false);
            if (_title != null)
                _title.text = LocText.GetOr("PopupHelpTopics_Title", "Comment faire ?");
            if (_siteLabel != null)
                _siteLabel.text = LocText.GetOr("PopupHelpTopics_Site", "Toute l'aide sur le site");
            if (_siteButton != null)
                _siteButton.onClick.AddListener(OnSiteClicked);
            if (_okButton != null)
                _okButton.onClick.AddListener(ClosePopup);
        }

        protected override void OnDestroy()
        {
            if (_siteButton != null)
                _siteButton.onClick.RemoveListener(OnSiteClicked);
            if (_okButton != null)
                _okButton.onClick.RemoveListener(ClosePopup);
            ClearRows();
            base.OnDestroy();
        }

        private IEnumerator FetchEnum(string topic)
        {
            List<HelpTopic> result = null;
            // The callback may hand back null; Fill treats that exactly like an empty list.
            yield return HelpTopicService.FetchListEnum(topic, list => result = list);
            // Cleared before Fill so a later Init does not stop a routine that has already
            // finished.
            _fetchRoutine = null;
            Fill(result);
        }

        /// <param name="topics">Null or empty means the empty/offline state.</param>
        private void Fill(List<HelpTopic> topics)
        {
            ClearRows();
            // The guide lookup may have finished before the rows existed; this is the second
            // chance to add its row, and the null check on _guideRow keeps it to one.
            AddGuideRow();
            if (topics == null || topics.Count == 0)
            {
                SetStatus(LocText.GetOr("PopupHelpTopics_Empty", "L'aide n'est pas disponible pour le moment."));
                return;
            }

            SetStatus(null);
            // The first topic's section slug narrows the site link. With an empty slug it stays on
            // the global help path.
            if (!string.IsNullOrEmpty(topics[0].sectionSlug))
                _sitePath = SITE_HELP_PATH + topics[0].sectionSlug;

            foreach (HelpTopic row in topics)
                AddRow(row);

            // Content height only exists on the next frame (fonts, text wrapping).
            StartCoroutine(FitListEnum());
        }

        /// <summary>
        ///     Hugs the list to its rows up to the native maximum. The first row that
        ///     overflows is cropped halfway so its partial appearance hints at scrolling.
        /// </summary>
        private IEnumerator FitListEnum()
        {
            if (_listLimit == null)
                yield break;
            // The cap is read only once. Later fits restore it first, because this routine lowers
            // MaxHeight on every crop.
            if (_listCap < 0f)
                _listCap = _listLimit.MaxHeight;
            _listLimit.MaxHeight = _listCap;
            yield return null;
            if (_rowsParent == null)
                yield break;
            // Forces preferred heights to be current before they are summed.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_rowsParent);
            VerticalLayoutGroup group = _rowsParent.GetComponent<VerticalLayoutGroup>();
            float spacing = group != null ? group.spacing : 0f;
            float total = 0f;
            foreach (Button row in _rows)
            {
                float height = LayoutUtility.GetPreferredHeight((RectTransform)row.transform);
                // Example: with a 400 cap, two 150 rows and 10 spacing give a total of 320. A
                // third 150 row overflows, so the maximum becomes 320 + 75 = 395.
                if (total + height > _listCap)
                {
                    _listLimit.MaxHeight = total + height * 0.5f;
                    yield break;
                }
                // Spacing is added after each row, so the overflow test includes the gap before
                // the next row.
                total += height + spacing;
            }
        }

        private void AddRow(HelpTopic topic)
        {
            if (_rowTemplate == null || _rowsParent == null)
                return;

            Button row = Instantiate(_rowTemplate, _rowsParent);
            row.gameObject.SetActive(true);
            TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
                label.text = RowText(topic);
            // Each row captures its own topic; ClearRows removes these listeners before destroying
            // the row.
            row.onClick.AddListener(() => OnRowClicked(topic));
            _rows.Add(row);
        }

        private IEnumerator FindGuideEnum()
        {
            Menu menu = AppManager.instance?.menuManager?.CurrentMenu;
            if (menu == null || !AppGuideService.languageSupported)
                yield break;

            // The menu is read before this wait. The row therefore belongs to the screen that was
            // current when the popup opened.
            yield return AppGuideService.RefreshEnum();
            _guide = AppGuideService.Find(menu.MenuId.ToString());
            // Adds nothing while the rows are not built yet; Fill adds the row later.
            AddGuideRow();
        }

        /// <summary>Appends the replay row once both the guide (async) and the rows (sync) are in place.</summary>
        private void AddGuideRow()
        {
            if (_guide == null || _guideRow != null || _rowTemplate == null || _rowsParent == null)
                return;

            _guideRow = Instantiate(_rowTemplate, _rowsParent);
            _guideRow.gameObject.SetActive(true);
            // The template's next sibling is the first visible slot, so the replay row sits on
            // top. Its position in _rows also mirrors that order for the height fit.
            _guideRow.transform.SetSiblingIndex(_rowTemplate.transform.GetSiblingIndex() + 1);
            TextMeshProUGUI label = _guideRow.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
                label.text = LocText.GetOr("PopupHelpTopics_Guide", "Revoir le guide de cet écran")
                             + "\n<size=75%>" + LocText.GetOr("PopupHelpTopics_GuideKind", "Visite guidée") + "</size>";

            // A local copy so the listener keeps this guide even if _guide is replaced by a later
            // Init.
            AppGuide guide = _guide;
            _guideRow.onClick.AddListener(() => OnGuideClicked(guide));
            _rows.Insert(0, _guideRow);
        }

        /// <summary>Title plus a small kind line ("Vidéo · 3 min" / "Sur le site") so the reader knows the commitment before tapping.</summary>
        private static string RowText(HelpTopic topic)
        {
            string kind = topic.hasVideo
                ? LocText.GetOr("PopupHelpTopics_Video", "Vidéo")
                : LocText.GetOr("PopupHelpTopics_Page", "Sur le site");
            string meta = topic.shortMeta;
            if (topic.hasVideo && !string.IsNullOrEmpty(meta))
                kind = kind + " · " + meta;
            return topic.title + "\n<size=75%>" + kind + "</size>";
        }

        private void ClearRows()
        {
            foreach (Button row in _rows)
            {
                // Rows destroyed with the hierarchy show up as null here.
                if (row == null)
                    continue;
                row.onClick.RemoveAllListeners();
                Destroy(row.gameObject);
            }
            _rows.Clear();
            _guideRow = null;
        }

        private void SetStatus(string text)
        {
            if (_status == null)
                return;
            _status.text = text ?? string.Empty;
            _status.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        private void OnRowClicked(HelpTopic topic)
        {
            if (!topic.hasVideo)
            {
                // No video on that page: don't half-open a player, just go read it.
                string url = HelpTopicService.AbsoluteUrl(topic.pageUrl);
                if (!string.IsNullOrEmpty(url))
                    Application.OpenURL(url);
                return;
            }

            PopupHelpVideo popup = AppManager.instance?.popupManager?.OpenPopup<PopupHelpVideo>(PopupManager.PopupId.HelpVideo, true);
            if (popup != null)
                popup.Init(topic);
        }

        private void OnGuideClicked(AppGuide guide)
        {
            GuideRunner runner = AppManager.instance != null ? AppManager.instance.guideRunner : null;
            if (runner == null)
                return;

            // Leave this popup first so the runner finds the menu's anchors on screen.
            ClosePopup();
            runner.Replay(guide);
        }

        private void OnSiteClicked()
        {
            // The site button does not check for an empty URL, unlike the row and browser paths.
            Application.OpenURL(HelpTopicService.AbsoluteUrl(_sitePath));
        }
    }
}
