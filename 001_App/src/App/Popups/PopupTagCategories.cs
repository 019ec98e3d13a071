/*
 * Shows the user's tag categories, one TagCategoryView each, and lets the user add or delete them.
 * Awake builds the views from userManager.tags.categoryList. The add button opens
 * PopupEditTagCategory in new-category mode and appends a view when that popup reports ADDED. A
 * view's DELETE_VIEW event destroys that view, and the empty label is refreshed after each change.
 * Validate, close and background click all raise onValidEvent; PopupTags listens to it to rebuild
 * its tag list.
 */
using System.Collections.Generic;
using App.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.Popups
{
    public class PopupTagCategories : Popup
    {
        [Header("PopupTagCategories")]
        [SerializeField] Button _validButton;
        [SerializeField] Button _addCatButton;
        [SerializeField] Transform _viewsRoot;
        [SerializeField] TagCategoryView _viewPrefab;
        [SerializeField] TextMeshProUGUI _emptyLabel;

        public UnityEvent onValidEvent;
        private List<TagCategoryView> _views;

        protected override void Awake()
        {
            base.Awake();
            _validButton.onClick.AddListener(OnValidClicked);
            _addCatButton.onClick.AddListener(OnAddCategoryClicked);

            // Init runs in Awake, so the list reflects the categories as they stand when the popup
            // is instantiated.
            Init();
        }

        protected override void OnDestroy()
        {
            _views = null;

            _addCatButton.onClick.RemoveListener(OnAddCategoryClicked);
            _validButton.onClick.RemoveListener(OnValidClicked);
            onValidEvent = null;
            base.OnDestroy();
        }

        private void OnValidClicked()
        {
            onValidEvent?.Invoke();
            ClosePopup();
        }
        
        protected override void OnBackgroundClicked()
        {
            // Closing through the background or the close button still raises onValidEvent, so all
            // three exits here notify listeners.
            onValidEvent?.Invoke();
            base.OnBackgroundClicked();
        }

        protected override void OnCloseClicked()
        {
            onValidEvent?.Invoke();
            base.OnCloseClicked();
        }

        private void OnAddCategoryClicked()
        {
            PopupEditTagCategory popup = AppManager.instance.popupManager.OpenPopup<PopupEditTagCategory>(PopupManager.PopupId.EditTagCategory, true);
            popup.InitNewCategory();
            // OnCategoryEvent changes this list only for ADDED; other event kinds from the edit
            // popup are ignored.
            popup.onCategoryChanged.AddListener(OnCategoryEvent);
        }

        private void Init()
        {
            List<UserTags.Category> categories = AppManager.instance.userManager.tags.categoryList;

            _views = new List<TagCategoryView>();

            foreach (var cat in categories)
            {
                AddView(cat);
            }
            RefreshEmptyState();
        }

        private void AddView(UserTags.Category cat)
        {
            var view = Instantiate(_viewPrefab, _viewsRoot);
            view.Init(cat);
            view.onTagCategoryEvent.AddListener(OnTagCategoryEvent);
            _views.Add(view);
        }

        private void DeleteView(TagCategoryView viewToRemove)
        {
            if (viewToRemove != null)
            {
                Destroy(viewToRemove.gameObject);
                // The view is destroyed and dropped from _views. This method does not touch the
                // category list in userManager.
                _views.Remove(viewToRemove);
                RefreshEmptyState();
            }
        }

        private void RefreshEmptyState()
        {
            if (_emptyLabel == null) return;

            // A null _views counts as empty, as after OnDestroy.
            bool isEmpty = _views == null || _views.Count == 0;

            // The text is set only when the list is empty, because the label is hidden otherwise.
            if (isEmpty)
                _emptyLabel.text = LocText.GetOr("PopupTagCategories_Empty",
                    "Aucune catégorie de tags pour l'instant. Crée ta première catégorie avec le bouton ci-dessous.");

            _emptyLabel.gameObject.SetActive(isEmpty);
        }

        private void OnCategoryEvent(PopupEditTagCategory.CategoryEvent catEvent, UserTags.Category cat)
        {
            if (catEvent == PopupEditTagCategory.CategoryEvent.ADDED)
            {
                AddView(cat);
                RefreshEmptyState();
            }
        }

        private void OnTagCategoryEvent(TagCategoryView.TagCategoryEvent tagCatEvent, TagCategoryView view)
        {
            if (tagCatEvent == TagCategoryView.TagCategoryEvent.DELETE_VIEW)
            {
                DeleteView(view);
            }
        }
    }
}
