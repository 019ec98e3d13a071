using App.Managers;
using App.Popups;
using App.Views;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public class TodoTemplateView : MonoBehaviour
{
    public enum TodoTemplateEvent
    {
        DELETE_VIEW
    }

    [SerializeField] TextMeshProUGUI _label;
    [SerializeField] RectTransform _viewsRT;
    [SerializeField] TodoTemplateItemView _viewPrefab;
    [SerializeField] RetractableCategory _rectractableCat;
    [SerializeField] Button _addItemButton;
    [SerializeField] Button _editButton;
    [SerializeField] Transform _addItemTr;
    [SerializeField] GameObject _importantIcon;

    public UnityEvent<TodoTemplateEvent, TodoTemplateView> onTemplateEvent;

    public string id { get; private set; }

    bool _canEdit;
    List<TodoTemplateItemView> _views;
    UserTodoTemplates.TodoTemplate _template;
    bool _expand;

    public void Init(UserTodoTemplates.TodoTemplate template, bool canEdit = false, bool expand = true)
    {
        _canEdit = canEdit;
        _expand = expand;
        // This must run before the rows are built, because AddView reads _template.id for each
        // row.
        UpdateTemplate(template);
        if (template.items != null)
        {
            foreach (UserTodoLists.TodoItem item in template.items)
                AddView(item);
        }
        // Moves the add-item row after the new rows so it stays at the bottom; the add handler
        // repeats this after each added row.
        _addItemTr.SetAsLastSibling();
        _editButton.gameObject.SetActive(canEdit);
        _addItemButton.gameObject.SetActive(canEdit);
    }

    /// <summary>
    /// Hides every child of the header and sets its preferred height to 0 (120 when shown). The add
    /// row shows only when the header is visible and editing is allowed. The rows' top and bottom
    /// padding becomes 0 or 24, and left and right padding are kept.
    /// </summary>
    public void SetHeaderHidden(bool hidden)
    {
        if (_rectractableCat == null)
            return;
        Transform header = _rectractableCat.transform;
        for (int i = 0; i < header.childCount; i++)
            header.GetChild(i).gameObject.SetActive(!hidden);
        var tl = _rectractableCat.GetComponent<LayoutElement>();
        if (tl != null)
            tl.preferredHeight = hidden ? 0f : 120f;
        if (_addItemTr != null)
            _addItemTr.gameObject.SetActive(!hidden && _canEdit);
        if (_viewsRT != null)
        {
            var viewsVl = _viewsRT.GetComponent<VerticalLayoutGroup>();
            if (viewsVl != null)
                viewsVl.padding = new RectOffset(viewsVl.padding.left, viewsVl.padding.right, hidden ? 0 : 24, hidden ? 0 : 24);
        }
    }

    void OnEnable()
    {
        StartCoroutine(InitExpandEnum());
    }

    IEnumerator InitExpandEnum()
    {
        // Waiting one frame lets the newly enabled rows lay out, and the forced rebuild then gives
        // the category correct sizes before it expands or retracts.
        yield return null;
        LayoutRebuilder.ForceRebuildLayoutImmediate(_viewsRT);
        if (_expand)
            _rectractableCat.Expand();
        else
            _rectractableCat.Retract();
    }

    #region Item views

    void AddView(UserTodoLists.TodoItem item)
    {
        if (_views == null)
            _views = new List<TodoTemplateItemView>();

        TodoTemplateItemView view = Instantiate(_viewPrefab, _viewsRT);
        // Each row gets this template's id, which it hands to its own edit popup.
        view.Init(item, _template.id, _canEdit);
        view.onTodoTemplateItemEvent.AddListener(OnTodoTemplateItemViewEvent);
        _views.Add(view);
    }

    void OnTodoTemplateItemViewEvent(TodoTemplateItemView view, TodoTemplateItemView.TodoTemplateItemEvent evt)
    {
        switch (evt)
        {
            case TodoTemplateItemView.TodoTemplateItemEvent.DELETE_VIEW:
                // The row is removed from tracking before it is destroyed, so _views holds only
                // live rows.
                _views.Remove(view);
                Destroy(view.gameObject);
                break;
        }
    }
    #endregion

    public void UpdateTemplate(UserTodoTemplates.TodoTemplate template)
    {
        _template = template;
        id = template.id;
        if (_importantIcon != null)
            _importantIcon.SetActive(template.isImportant);
        // Uses the same label rule as the rows: a description is added in parentheses, otherwise
        // the title shows alone, with null shown as empty text.
        if (!string.IsNullOrEmpty(template.description))
            _label.text = template.title + " (" + template.description + ")";
        else
            _label.text = template.title ?? "";
    }

    void OnAddItemClicked()
    {
        PopupEditTodoTemplateItem popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoTemplateItem>(PopupManager.PopupId.EditTodoTemplateItem, true);
        popup.InitNewTodoTemplateItem(_template.id);
        popup.onTodoTemplateItemChanged.AddListener(OnTodoTemplateItemEvent);
    }

    void OnTodoTemplateItemEvent(PopupEditTodoTemplateItem.TodoTemplateItemEvent evt, UserTodoLists.TodoItem item)
    {
        switch (evt)
        {
            case PopupEditTodoTemplateItem.TodoTemplateItemEvent.ADDED:
                // The popup's new item becomes a row here, but it is not added to _template.items
                // by this view.
                AddView(item);
                _addItemTr.SetAsLastSibling();
                break;
        }
    }

    void OnEditClicked()
    {
        PopupEditTodoTemplate popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoTemplate>(PopupManager.PopupId.EditTodoTemplate, true);
        popup.EditTodoTemplate(_template);
        popup.onTodoTemplateChanged.AddListener(OnTodoTemplateEvent);
    }

    void OnTodoTemplateEvent(PopupEditTodoTemplate.TodoTemplateEvent evt, UserTodoTemplates.TodoTemplate template)
    {
        switch (evt)
        {
            case PopupEditTodoTemplate.TodoTemplateEvent.UPDATED:
                UpdateTemplate(template);
                break;
            case PopupEditTodoTemplate.TodoTemplateEvent.DELETED:
                // Only the parent is told here; this view does not hide or destroy itself.
                onTemplateEvent?.Invoke(TodoTemplateEvent.DELETE_VIEW, this);
                break;
        }
    }

    void Awake()
    {
        _addItemButton.onClick.AddListener(OnAddItemClicked);
        _editButton.onClick.AddListener(OnEditClicked);
    }

    void OnDestroy()
    {
        _addItemButton.onClick.RemoveListener(OnAddItemClicked);
        _editButton.onClick.RemoveListener(OnEditClicked);
        // Dropping the list after unhooking the buttons means no later handler touches rows that
        // are being destroyed with this object.
        _views = null;
    }
}
