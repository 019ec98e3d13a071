/*
 * Shows one selectable skin as a toggle tile: four palette swatches, a localized name, and a
 * border and radio mark that follow the toggle state. Init puts the tile into a shared ToggleGroup
 * and syncs the visuals once, while SetSelected changes the state from code without firing the
 * toggle's listener.
 */
using Unity.Samples.ScreenReader;
using UnityEngine;
using UnityEngine.UI;

public class SkinTileView : MonoBehaviour
{
    [SerializeField] Toggle _toggle;
    [SerializeField] Image _selectionBorder;
    [SerializeField] GameObject _radioSelected;
    [SerializeField] Image _swatch1;
    [SerializeField] Image _swatch2;
    [SerializeField] Image _swatch3;
    [SerializeField] Image _swatch4;
    [SerializeField] TMPro.TMP_Text _nameLabel;

    SkinListAssets.SkinEntry _entry;

    public Toggle toggle => _toggle;

    public void Init(SkinListAssets.SkinEntry entry, ToggleGroup group)
    {
        _entry = entry;

        _toggle.group = group;

        var model = entry.model;
        if (model != null)
        {
            // Swatches keep their prefab colors when the entry has no model.
            _swatch1.color = model.palette1_300;
            _swatch2.color = model.palette2_300;
            _swatch3.color = model.palette3_300;
            _swatch4.color = model.palette4_300;
        }

        _toggle.onValueChanged.AddListener(OnToggleChanged);
        // Called once directly so the border matches the toggle's starting state, since the
        // listener only fires on later changes.
        OnToggleChanged(_toggle.isOn);

        // The label uses a localization key built from the entry id, with the raw id as the
        // fallback text.
        var displayName = App.LocText.GetOr("PopupSkins_Name_" + entry.id, entry.id);

        // Visible label text (needed for TalkBack to read names)
        if (_nameLabel != null)
            _nameLabel.text = displayName;

        // Accessibility: announce the name via ScreenReader's AccessibleToggle.
        // Ensure() adds the component if the prefab lacks it.
        var accessible = AccessibleElement.Ensure<AccessibleToggle>(_toggle);
        accessible.runtimeLabel = displayName;
    }

    public void SetSelected(bool selected)
    {
        // The listener does not run here, so the border and radio mark are set directly below.
        _toggle.SetIsOnWithoutNotify(selected);
        _selectionBorder.enabled = selected;
        if (_radioSelected != null) _radioSelected.SetActive(selected);
    }

    void OnToggleChanged(bool isOn)
    {
        _selectionBorder.enabled = isOn;
        if (_radioSelected != null) _radioSelected.SetActive(isOn);
    }

    void OnDestroy()
    {
        _toggle.onValueChanged.RemoveListener(OnToggleChanged);
    }
}
