/*
 * Lets the user pick tags. Init spawns a toggle view for each tag whose category exists,
 * preselects the ids passed in, and keeps _selectedTagIdList in step with the views. Validate
 * passes that list to onValidPopup and closes. The new-tag button opens PopupTagCategories; when
 * it reports back, the views are cleared and Init runs again with a copy of the current selection,
 * so earlier choices survive the edit. Awake must run before Init because it creates the selection
 * list.
 */
using System.Collections.Generic;
using App.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupTags : Popup
    {
        [Header("PopupTags")]
        [SerializeField] Button _validButton;
        [SerializeField] Button _newTagButton;
        [SerializeField] Transform _tagsRoot;
        [SerializeField] TagViewToggle _tagViewPrefab;
        [SerializeField] GameObject _noTagInfo;

        public UnityEvent<List<string>> onValidPopup;
        private List<TagViewToggle> _views;
        private List<string> _selectedTagIdList;

        public void Init(List<string> tagIdList)
        {
            List<UserTags.Tag> tags = AppManager.instance.userManager.tags.tagList;

            // Existing views are not destroyed here, so a caller rebuilding the list calls
            // ClearTags first, as OnTagsUpdated does.
            _selectedTagIdList.Clear();

            _views = new List<TagViewToggle>();
            foreach (UserTags.Tag tag in tags)
            {
                UserTags.Category cat = AppManager.instance.userManager.tags.GetCategoryFromId(tag.categoryId);
                // A tag whose category is missing, or that is no longer found by id, gets no view
                // and cannot end up in the selection.
                if (cat != null && AppManager.instance.userManager.tags.GetTagFromId(tag.id) != null)
                {
                    var view = Instantiate(_tagViewPrefab, _tagsRoot);
                    // Ids in tagIdList that match no shown tag are dropped from the selection.
                    bool isSelected = tagIdList != null && tagIdList.Contains(tag.id);

                    if (isSelected)
                        _selectedTagIdList.Add(tag.id);

                    view.Init(tag, cat, isSelected);
                    view.onTagSelectionChanged.AddListener(OnTagSelectionChanged);

                    _views.Add(view);
                }
            }

            _noTagInfo.SetActive(_views.Count == 0);
        }

        private void ClearTags()
        {
            if (_views != null)
            {
                foreach (TagViewToggle tagView in _views)
                {
                    Destroy(tagView.gameObject);
                }

                _views.Clear();
            }
        }

        protected override void Awake()
        {
            base.Awake();
            _validButton.onClick.AddListener(OnValidClicked);
            _newTagButton.onClick.AddListener(OnUpdateTagClicked);

            _selectedTagIdList = new List<string>();
        }

        protected override void OnDestroy()
        {
            if (_views != null)
            {
                foreach (TagViewToggle v in _views)
                    v.onTagSelectionChanged.RemoveListener(OnTagSelectionChanged);

                _views = null;
            }

            onValidPopup = null;
            _views = null;

            _validButton.onClick.RemoveListener(OnValidClicked);
            _newTagButton.onClick.RemoveListener(OnUpdateTagClicked);
            _selectedTagIdList = null;

            base.OnDestroy();
        }

        private void OnTagSelectionChanged(TagViewToggle v, bool selected)
        {
            // The whole selection is rebuilt from each view's isSelected rather than by applying
            // the single change, so its order follows the view order. Example: with views A, B and
            // C, selecting B and then A gives [A, B].
            _selectedTagIdList.Clear();

            foreach (TagViewToggle tagViewToggle in _views)
            {
                if (tagViewToggle.isSelected)
                    _selectedTagIdList.Add(tagViewToggle.id);
            }
        }

        private void OnValidClicked()
        {
            // Listeners receive the list instance this popup keeps, which later selection changes
            // clear and refill, and which OnDestroy sets to null.
            onValidPopup?.Invoke(_selectedTagIdList);
            ClosePopup();
        }

        private void OnUpdateTagClicked()
        {
            PopupTagCategories pop = AppManager.instance.popupManager.OpenPopup<PopupTagCategories>(PopupManager.PopupId.TagCategories, true);
            // onValidEvent fires on validate, close or background click of the categories popup,
            // so the tag views are rebuilt after any of them.
            pop.onValidEvent.AddListener(OnTagsUpdated);
        }

        private void OnTagsUpdated()
        {
            ClearTags();
            // A copy is passed because Init clears _selectedTagIdList before reading tagIdList.
            // Passing the field itself would empty the selection, and no tag would be preselected.
            Init(new List<string>(_selectedTagIdList));
        }
    }
}
