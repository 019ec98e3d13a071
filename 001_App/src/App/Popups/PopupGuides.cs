/*
 * Builds its toggle rows only after a coroutine waits for AppGuideService.RefreshEnum. The title
 * and body use localized text with built-in fallbacks. If no guides load, the body shows an
 * unavailable message and no rows appear. Otherwise each served group clones the hidden template
 * row, which starts on when any member guide is still unseen. Closing detaches the row listeners
 * before the current menu's guides are offered.
 */
using App.Guides;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    // Lists each served guide group as a toggle. "On" marks the group's guides as not seen;
    // if any group was switched on, closing the popup offers the current menu's guides again.
    public class PopupGuides : Popup
    {
        [Header("PopupGuides")]
        [SerializeField] private TextMeshProUGUI _titleLabel;
        [SerializeField] private TextMeshProUGUI _bodyLabel;
        [SerializeField] private SkinnedToggleIcon _rowTemplate;
        [SerializeField] private Button _okButton;

        /// <summary>
        /// Kept so OnDestroy can detach each row's toggle listeners.
        /// </summary>
        private readonly List<SkinnedToggleIcon> _rows = new List<SkinnedToggleIcon>();
        /// <summary>
        /// Becomes true once any row is switched on and is never reset, even if that row is
        /// switched off again.
        /// </summary>
        private bool _switchedOn;

        protected override void Awake()
        {
            base.Awake();

            if (_titleLabel != null)
            {
                _titleLabel.text = LocText.GetOr("PopupGuides_Title", "Revoir les guides");
            }
            SetBody(LocText.GetOr("PopupGuides_Body", "Active un groupe pour revoir ses guides : chacun se lance quand tu ouvres son écran."));

            // The template stays hidden; clones are made under its parent and activated one by
            // one.
            _rowTemplate.gameObject.SetActive(false);
            if (_okButton != null)
            {
                _okButton.onClick.AddListener(ClosePopup);
            }

            StartCoroutine(BuildEnum());
        }

        protected override void OnDestroy()
        {
            if (_okButton != null)
            {
                _okButton.onClick.RemoveListener(ClosePopup);
            }
            foreach (SkinnedToggleIcon row in _rows)
            {
                if (row != null)
                {
                    row.toggle.onValueChanged.RemoveAllListeners();
                }
            }
            // The offer is skipped when AppManager is gone, and also when guideRunner is null.
            if (_switchedOn && Managers.AppManager.instance != null)
            {
                Managers.AppManager.instance.guideRunner?.OfferCurrentMenu();
            }
            base.OnDestroy();
        }

        private IEnumerator BuildEnum()
        {
            yield return AppGuideService.RefreshEnum();

            IReadOnlyList<AppGuide> loaded = AppGuideService.guides;
            if (loaded == null || loaded.Count == 0)
            {
                SetBody(LocText.GetOr("PopupGuides_Unavailable", "Les guides n'ont pas pu être chargés. Vérifie ta connexion et réessaie."));
                yield break;
            }

            foreach (var entry in GuideGroups.Served(loaded))
            {
                List<AppGuide> members = entry.Value;
                SkinnedToggleIcon row = Instantiate(_rowTemplate, _rowTemplate.transform.parent);
                row.gameObject.SetActive(true);
                row.id = entry.Key.key;
                if (row.label != null)
                {
                    row.label.text = entry.Key.label;
                }
                // Sets the starting state without notifying, so building the rows does not call
                // OnToggleChanged and change seen flags.
                row.toggle.SetIsOnWithoutNotify(AnyToSee(members));
                // Each lambda captures its own group's member list, so a toggle only affects that
                // group.
                row.toggle.onValueChanged.AddListener((bool on) => OnToggleChanged(members, on));
                _rows.Add(row);
            }
        }

        private void OnToggleChanged(List<AppGuide> members, bool on)
        {
            foreach (AppGuide guide in members)
            {
                // Switching on marks every member unseen; switching off marks every member seen
                // again.
                AppGuideService.SetSeen(guide.id, !on);
            }
            if (on)
            {
                _switchedOn = true;
            }
        }

        private void SetBody(string text)
        {
            if (_bodyLabel == null) return;
            _bodyLabel.text = text;
            // An empty text also hides the label.
            _bodyLabel.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Returns true at the first unseen guide; an empty group gives false, so its row starts
        /// off.
        /// </summary>
        private static bool AnyToSee(List<AppGuide> members)
        {
            foreach (AppGuide guide in members)
            {
                if (!AppGuideService.IsSeen(guide.id))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
