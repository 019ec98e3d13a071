/*
 * Shows one calendar item as a selectable row and reports selection changes. SetInfo stores the
 * item, creates its annotation if it has none, colours the background from the annotation, and
 * fills the labels from the item's override fields. Clicking the button flips the toggle. The
 * toggle's change handler then raises onSelectionUpdate with the stored item. SelectEvent sets the
 * toggle from outside the row, so it goes through the same callback whenever the value actually
 * changes.
 */
using DG.Tweening;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AgendaEventSelectable : MonoBehaviour
{
    [SerializeField]
    private Image _bkg;
    [SerializeField]
    private TextMeshProUGUI _labelDate;
    [SerializeField]
    private TextMeshProUGUI _labelHours;
    [SerializeField]
    private TextMeshProUGUI _labelLocation;
    [SerializeField]
    private TextMeshProUGUI _labelSummary;
    [SerializeField]
    private Button _selectButton;
    [SerializeField]
    private Toggle _selectToggle;
    [SerializeField]
    private TagBulletListView _tagList;

    private CalendarItem _calendarItem;

    public CalendarItem calendarItem { get { return _calendarItem; } }

    public System.Action<CalendarItem, bool> onSelectionUpdate;

    private void Awake()
    {
        _selectButton.onClick.AddListener(OnEventClicked);
        _selectToggle.onValueChanged.AddListener(OnSelected);
        // This runs after the listener is added, so if the toggle starts on, OnSelected fires
        // while _calendarItem is still null.
        _selectToggle.isOn = false;
    }

    private void OnDestroy()
    {
        _selectButton.onClick.RemoveListener(OnEventClicked);
        _selectToggle.onValueChanged.RemoveListener(OnSelected);
        _calendarItem = null;
        onSelectionUpdate = null;
    }

    public void SetInfo(CalendarItem item)
    {
        _calendarItem = item;
        if (item.annotation == null)
        {
            // The annotation is created on demand because the background colour below reads from
            // it.
            item.CreateAnnotation();
        }

        _bkg.color = item.annotation.color;
        // The date label uses the dd/MM/yy format, and the hours label is a 24-hour range such as
        // 09:00 - 10:30.
        _labelDate.text = item.startDateWithOverride.ToString("dd/MM/yy");
        _labelHours.text = item.startDateWithOverride.ToString("HH:mm") + " - " + item.endDateWithOverride.ToString("HH:mm");
        _labelLocation.text = item.locationWithOverride;
        _labelSummary.text = item.titleWithOverride;

        // Backgrounds that count as dark under the 0.4 threshold switch all four labels to the
        // white skin.
        if (_bkg.color.IsDark(0.4f))
        {
            ChangeSkinToWhite(_labelHours);
            ChangeSkinToWhite(_labelLocation);
            ChangeSkinToWhite(_labelSummary);
            ChangeSkinToWhite(_labelDate);
        }

        _tagList?.Init(item.tags);
    }

    public void SelectEvent(bool yes)
    {
        _selectToggle.isOn = yes;
    }

    private void ChangeSkinToWhite(TextMeshProUGUI label)
    {
        (label as SkinnedTMProUGUI).skin = ExternalTools.Common.UI.UISkinDefinition.SkinColorDefinitions.White;
    }

    private void OnEventClicked()
    {
        // Flipping isOn fires OnSelected through the toggle's listener, so a button click and a
        // direct toggle press report the same way.
        _selectToggle.isOn = !_selectToggle.isOn;
    }

    private void OnSelected(bool selected)
    {
        onSelectionUpdate?.Invoke(_calendarItem, selected);
    }
}
