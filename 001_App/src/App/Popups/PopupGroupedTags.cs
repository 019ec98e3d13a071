/*
 * Lists the user's tags as toggle rows and edits a selection map in which each tag id maps to true
 * when the tag is only partly applied. Init copies the incoming map and builds one row for each
 * tag whose category and id resolve. Row toggles then add or remove ids in that copy. Validation
 * hands the map and a recurrence choice to onValidPopup, asking through a confirm popup first when
 * the events recur, and then closes. Editing tags through the categories popup clears and rebuilds
 * the rows from the current map.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using App.Managers;
using static UserTags;

namespace App.Popups
{
    public class PopupGroupedTags : Popup
    {
        [Header("PopupGroupedTags")]
        [SerializeField] private Button _validButton;
        [SerializeField] private Button _newTagButton;
        [SerializeField] private Transform _tagsRoot;
        [SerializeField] private TagViewTogglePartial _tagViewPrefab;
        [SerializeField] private GameObject _noTagInfo;

        /// <summary>
        /// Receives the selection map and whether the change applies to recurring occurrences.
        /// </summary>
        public UnityEvent<Dictionary<string, bool>, bool> onValidPopup;

        private List<TagViewTogglePartial> _views;
        /// <summary>
        /// Private copy owned by this popup; validation passes this instance itself to listeners.
        /// </summary>
        private Dictionary<string, bool> _mixedSelectionTagIdList;
        private bool _recurrentEvents;

        /// <summary>
        /// Rows are appended, not replaced, so a repeated call must follow ClearTags, as
        /// OnTagsUpdated does.
        /// </summary>
        public void Init(Dictionary<string, bool> tagIdListMix, bool recurrence)
        {
            List<Tag> tags = AppManager.instance.userManager.tags.tagList;
            _mixedSelectionTagIdList = new Dictionary<string, bool>(tagIdListMix);
            _recurrentEvents = recurrence;

            _views = new List<TagViewTogglePartial>();

            foreach (Tag tag in tags)
            {
                UserTags.Category category = AppManager.instance.userManager.tags.GetCategoryFromId(tag.categoryId);

                if (category != null)
                {
                    // A tag gets a row only when both its category and its own id resolve in the
                    // user's tags.
                    if (AppManager.instance.userManager.tags.GetTagFromId(tag.id) != null)
                    {
                        TagViewTogglePartial tagView = Instantiate(_tagViewPrefab, _tagsRoot);

                        // A tag in the incoming map starts selected, and partial when the map's
                        // value is true.
                        bool selected = tagIdListMix != null && tagIdListMix.ContainsKey(tag.id);
                        bool partial = selected && tagIdListMix[tag.id];
                        tagView.Init(tag, category, selected, partial);
                        tagView.onTagSelectionChanged.AddListener(OnTagSelectionChanged);

                        _views.Add(tagView);
                    }
                }
            }

            // The no-tag notice shows exactly when no row was built.
            _noTagInfo.SetActive(_views.Count == 0);
        }

        /// <summary>
        /// Destroys the row objects and empties the list, but keeps the list instance for the next
        /// Init.
        /// </summary>
        private void ClearTags()
        {
            if (_views != null)
            {
                foreach (TagViewTogglePartial view in _views)
                {
                    Destroy(view.gameObject);
                }
                _views.Clear();
            }
        }

        //----------------------------------------------------------------------------------------//

        protected override void Awake()
        {
            base.Awake();
            _validButton.onClick.AddListener(OnValidClicked);
            _newTagButton.onClick.AddListener(OnUpdateTagClicked);
            _mixedSelectionTagIdList = new Dictionary<string, bool>();
        }

        protected override void OnDestroy()
        {
            // Detaches this popup from each row before the references are dropped; onValidPopup is
            // also cleared so its subscribers are released.
            if (_views != null)
            {
                foreach (TagViewTogglePartial view in _views)
                {
                    view.onTagSelectionChanged.RemoveListener(OnTagSelectionChanged);
                }
                _views = null;
            }

            onValidPopup = null;
            _views = null;

            _validButton.onClick.RemoveListener(OnValidClicked);
            _newTagButton.onClick.RemoveListener(OnUpdateTagClicked);
            _mixedSelectionTagIdList = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Selecting stores false, meaning fully selected, and turns a partial tag into a full one:
        /// {a: true} becomes {a: false}. Deselecting removes the id entirely.
        /// </summary>
        private void OnTagSelectionChanged(TagViewToggle v, bool seleted)
        {
            if (seleted)
            {
                if (_mixedSelectionTagIdList.ContainsKey(v.id))
                {
                    _mixedSelectionTagIdList[v.id] = false;
                }
                else
                {
                    _mixedSelectionTagIdList.Add(v.id, false);
                }
            }
            else
            {
                _mixedSelectionTagIdList.Remove(v.id);
            }
        }

        private void OnValidClicked()
        {
            // For recurring events the result waits on the confirm popup: validating applies
            // recursively, cancelling does not. Both paths still emit and close.
            if (_recurrentEvents)
            {
                PopupConfirm popup = AppManager.instance.popupManager.OpenPopup<PopupConfirm>(PopupManager.PopupId.Confirm, true);
                popup.SetTitle(ExternalTools.LangManager.L.Get("PopupConfirm_ApplyRecurrentTag_Title"));
                popup.SetBody(ExternalTools.LangManager.L.Get("PopupConfirm_ApplyRecurrentTag_Body"));
                popup.onValidPopup += () => { OnApplyTagRecursive(true); };
                popup.onCancelPopup += () => { OnApplyTagRecursive(false); };
            }
            else
            {
                OnApplyTagRecursive(false);
            }
        }

        private void OnApplyTagRecursive(bool applyRecursive)
        {
            onValidPopup?.Invoke(_mixedSelectionTagIdList, applyRecursive);
            ClosePopup();
        }

        private void OnUpdateTagClicked()
        {
            // Rows are rebuilt only when the categories popup raises onValidEvent.
            PopupTagCategories popup = AppManager.instance.popupManager.OpenPopup<PopupTagCategories>(PopupManager.PopupId.TagCategories, true);
            popup.onValidEvent.AddListener(OnTagsUpdated);
        }

        /// <summary>
        /// Rebuilding from the current map keeps the user's edits; Init copies it into a fresh
        /// dictionary.
        /// </summary>
        private void OnTagsUpdated()
        {
            ClearTags();
            Init(_mixedSelectionTagIdList, _recurrentEvents);
        }

        /// <summary>
        /// Selected ids map to false, and partial ids then set or add true: selected [a, b] with
        /// partial [b, c] gives {a: false, b: true, c: true}. A duplicate id in selectedTags makes
        /// Add throw.
        /// </summary>
        private Dictionary<string, bool> GetMixedSelection(List<string> selectedTags, List<string> partialTags)
        {
            Dictionary<string, bool> res = new Dictionary<string, bool>();
            foreach (string id in selectedTags)
            {
                res.Add(id, false);
            }

            foreach (string id in partialTags)
            {
                if (res.ContainsKey(id))
                {
                    res[id] = true;
                }
                else
                {
                    res.Add(id, true);
                }
            }

            return res;
        }
    }
}
