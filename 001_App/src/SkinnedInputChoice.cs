/*
 * Shows a title and the current choice from a list of labels. A click opens a PopupChoice with the
 * same labels so the user can pick another. The picked index and label are stored, shown, and
 * passed to the callback given to Init. Until Init supplies labels, clicks open nothing.
 */
using System.Collections.Generic;
using App.Managers;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SkinnedInputChoice : MonoBehaviour
{
    [SerializeField]
    Button _button;
    [SerializeField]
    TextMeshProUGUI _titleLabel;
    [SerializeField]
    TextMeshProUGUI _choiceLabel;

    string _title;
    string _popupTitle;
    string _popupBody;
    List<string> _labels;
    int _numSelected;
    System.Action<int, string> _onChoice;

    public int numChoice{ get { return 0;} }

    public void Init(string title, List<string> labels, int numSelected, System.Action<int, string> onChoice = null,
        string popupTitle = null, string popupBody = null)
    {
        _title = title;
        // When the popup title is null or empty, the popup uses the field title instead.
        if (!string.IsNullOrEmpty(popupTitle))
        {
            _popupTitle = popupTitle;
        }
        else
        {
            _popupTitle = title;
        }

        _popupBody = popupBody;

        _labels = labels;
        _numSelected = numSelected;
        _onChoice = onChoice;

        _titleLabel.text = title;
        // numSelected has to be a valid index into labels, because unlike SetSelection, Init does
        // not check the range.
        _choiceLabel.text = _labels[numSelected];
    }

    public void SetSelection(int numSelected)
    {
        // With no labels or an index out of range, the selection is left unchanged; the callback
        // is never called from here.
        if(_labels != null && numSelected >= 0 && numSelected < _labels.Count)
        {
            _numSelected = numSelected;
            _choiceLabel.text = _labels[numSelected];
        }
    }

    public void SetTitle(string title)
    {
        _title = title;
        _titleLabel.text = title;
    }

    private void OnClicked()
    {
        if(_labels != null)
        {
            PopupChoice popupChoice = AppManager.instance.popupManager.OpenPopup<PopupChoice>(PopupManager.PopupId.Choice, true);
            popupChoice.Init(_popupTitle, _popupBody, _labels, _numSelected, OnPopupChoiceResult, true);
        }
    }

    private void OnPopupChoiceResult(int numChoice, string label)
    {
        // The shown text is the label the popup returns, not one looked up in _labels.
        _numSelected = numChoice;
        _choiceLabel.text = label;

        _onChoice?.Invoke(numChoice, label);
    }

    private void Awake()
    {
        _button.onClick.AddListener(OnClicked);
    }

    private void OnDestroy()
    {
        _button.onClick.RemoveListener(OnClicked);
        // The callback is dropped so a popup result arriving after destruction does not reach it.
        _onChoice = null;
    }
}
