/*
 * Shows one task of a template as a single row: its title, with notes added in parentheses when
 * present, plus an important marker. When editing is allowed, the edit button opens a
 * template-item popup for this item and template id. An update from that popup redraws the row and
 * replaces the held item, and a delete is passed upward as DELETE_VIEW so the owner can remove and
 * destroy the row.
 */
using App.Managers;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public class TodoTemplateItemView : MonoBehaviour
{
    public enum TodoTemplateItemEvent
    {
        DELETE_VIEW
    }

    [SerializeField] TextMeshProUGUI _label;
    [SerializeField] Button _editButton;
    [SerializeField] GameObject _importantIcon;

    public UnityEvent<TodoTemplateItemView, TodoTemplateItemEvent> onTodoTemplateItemEvent;

    UserTodoLists.TodoItem _item;
    string _templateId;
    bool _canEdit;

    public UserTodoLists.TodoItem item => _item;

    /// <summary>
    /// The label and icon are set only here, so this must run before the row is shown: title "Milk"
    /// with notes "2 L" reads "Milk (2 L)", empty notes give just "Milk", and a null title shows
    /// empty text.
    /// </summary>
    public void Init(UserTodoLists.TodoItem item, string templateId, bool canEdit = true)
    {
        _item = item;
        _templateId = templateId;
        _canEdit = canEdit;
        if (!string.IsNullOrEmpty(item.notes))
            _label.text = item.title + " (" + item.notes + ")";
        else
            _label.text = item.title ?? "";
        if (_importantIcon != null)
            _importantIcon.SetActive(item.isImportant);
        _editButton.gameObject.SetActive(canEdit);
    }

    void OnEditClicked()
    {
        PopupEditTodoTemplateItem popup = AppManager.instance.popupManager.OpenPopup<PopupEditTodoTemplateItem>(PopupManager.PopupId.EditTodoTemplateItem, true);
        popup.EditTodoTemplateItem(_item, _templateId);
        popup.onTodoTemplateItemChanged.AddListener(OnTodoTemplateItemChanged);
    }

    void OnTodoTemplateItemChanged(PopupEditTodoTemplateItem.TodoTemplateItemEvent evt, UserTodoLists.TodoItem item)
    {
        switch (evt)
        {
            case PopupEditTodoTemplateItem.TodoTemplateItemEvent.UPDATED:
                if (!string.IsNullOrEmpty(item.notes))
                    _label.text = item.title + " (" + item.notes + ")";
                else
                    _label.text = item.title ?? "";
                if (_importantIcon != null)
                    _importantIcon.SetActive(item.isImportant);
                // Keeping the popup's item means the next edit starts from the updated data.
                _item = item;
                break;
            case PopupEditTodoTemplateItem.TodoTemplateItemEvent.DELETED:
                onTodoTemplateItemEvent?.Invoke(this, TodoTemplateItemEvent.DELETE_VIEW);
                break;
        }
    }

    void Awake()
    {
        _editButton.onClick.AddListener(OnEditClicked);
    }

    void OnDestroy()
    {
        _editButton.onClick.RemoveListener(OnEditClicked);
    }
}
