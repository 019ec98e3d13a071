/*
 * Fills one picker entry with either a whole template (title, description and one row per item) or
 * a single task (title and notes, with no rows), then wires the button to the given callback.
 * Content and binding can be applied again, because earlier item rows are destroyed and the
 * button's listeners are replaced each time. Dispose detaches both the listeners and the callback.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TodoTemplatePickerItemView : MonoBehaviour
{
    /// <summary>
    /// Cap, in layout units, on an item row's preferred width; shorter titles keep their measured
    /// width.
    /// </summary>
    const float k_ItemLabelMaxWidth = 420f;

    [SerializeField] Button _button;
    [SerializeField] TextMeshProUGUI _titleLabel;
    [SerializeField] TextMeshProUGUI _descLabel;
    [SerializeField] Transform _itemsParent;
    [SerializeField] GameObject _itemRowPrefab;

    Action _onClick;
    List<GameObject> _itemRows;

    public void Init(UserTodoTemplates.TodoTemplate template, Action onClick)
    {
        SetContent(template.title, template.description, template.items);
        Bind(onClick);
    }

    public void InitAsTask(UserTodoLists.TodoItem taskTemplate, Action onClick)
    {
        SetContent(taskTemplate.title, taskTemplate.notes, null);
        Bind(onClick);
    }

    public void Dispose()
    {
        if (_button != null)
            _button.onClick.RemoveAllListeners();
        _onClick = null;
    }

    /// <summary>
    /// Sizes the label to its text. A title measuring 130.2 wide gets 131 after rounding up, while
    /// one measuring 600 is held to 420.
    /// </summary>
    static void SetItemLabel(TextMeshProUGUI label, string title)
    {
        label.text = title;
        var le = label.GetComponent<LayoutElement>();
        if (le != null)
            le.preferredWidth = Mathf.Min(Mathf.Ceil(label.GetPreferredValues(title).x), k_ItemLabelMaxWidth);
    }

    void SetContent(string title, string desc, List<UserTodoLists.TodoItem> items)
    {
        if (_titleLabel != null)
            _titleLabel.text = title;

        if (_descLabel != null)
        {
            // A null or empty description hides its label instead of showing blank text.
            bool hasDesc = !string.IsNullOrEmpty(desc);
            _descLabel.gameObject.SetActive(hasDesc);
            if (hasDesc)
                _descLabel.text = desc;
        }

        // Rows created by an earlier SetContent are destroyed before new rows are built.
        if (_itemRows != null)
        {
            foreach (var oldRow in _itemRows)
                if (oldRow != null)
                    Destroy(oldRow);
        }
        // A fresh list is made even when no rows are built, so the next call never destroys rows
        // twice.
        _itemRows = new List<GameObject>();
        if (_itemsParent != null && _itemRowPrefab != null && items != null)
        {
            foreach (var item in items)
            {
                var row = UnityEngine.Object.Instantiate(_itemRowPrefab, _itemsParent);
                var label = row.GetComponentInChildren<TextMeshProUGUI>();
                if (label != null)
                    SetItemLabel(label, item.title);
                row.SetActive(true);
                _itemRows.Add(row);
            }
        }
    }

    void Bind(Action onClick)
    {
        _onClick = onClick;
        if (_button != null)
        {
            // Clearing first stops repeated Init calls from stacking listeners, so one click
            // invokes the callback once.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(OnClicked);
        }
    }

    void OnClicked() => _onClick?.Invoke();
}
