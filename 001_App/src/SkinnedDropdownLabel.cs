/*
 * Wraps a text label and a MultiSelectDropdown, either of which may be unassigned. Every setter
 * does nothing when its target is missing. Without a dropdown, the getters return -1 or a new
 * empty list.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Samples.Controls;
using UnityEngine;

public class SkinnedDropdownLabel : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _label;
    [SerializeField]
    private MultiSelectDropdown _dropdown;

    public TextMeshProUGUI label => _label;
    public MultiSelectDropdown dropdown => _dropdown;

    public void SetLabel(string text)
    {
        if (_label != null)
            _label.text = text;
    }

    public void SetOptions(List<string> options)
    {
        if (_dropdown == null)
            return;

        // Old options are always cleared first, so a null list leaves the dropdown empty.
        _dropdown.ClearOptions();
        if (options != null)
            _dropdown.AddOptions(options);
    }

    public void SetOptions(List<MultiSelectDropdown.OptionData> options)
    {
        if (_dropdown == null)
            return;

        _dropdown.ClearOptions();
        if (options != null)
            _dropdown.AddOptions(options);
    }

    public void SetSelected(int index)
    {
        // This sets the single value without raising the dropdown's change notification.
        if (_dropdown != null)
            _dropdown.SetValueWithoutNotify(index);
    }

    public void SetSelected(List<int> indexes)
    {
        // A null list is ignored, and the current selection is kept.
        if (_dropdown != null && indexes != null)
            _dropdown.values = indexes;
    }

    public void SetMultiSelect(bool on)
    {
        if (_dropdown != null)
            _dropdown.multiSelect = on;
    }

    public int value => _dropdown != null ? _dropdown.value : -1;
    /// <summary>
    /// Without a dropdown, each read returns a fresh list, so adding to it changes nothing.
    /// </summary>
    public List<int> values => _dropdown != null ? _dropdown.values : new List<int>();
}
