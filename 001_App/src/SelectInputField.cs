/*
 * When its TMP input field is selected, opens a popup input field so typing is not hidden behind
 * the on-screen keyboard. A coroutine waits until the field's lower screen edge is at or below the
 * keyboard height from MobileKeyboardWatcher, or waits a fixed short time when _forcePopup is set.
 * It then opens the popup, hands it the field, and listens for the popup closing to release focus.
 */
using System.Collections;
using App.Managers;
using App.Popups;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SelectInputField : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField _inputField;
    [SerializeField]
    private RectTransform _rootRT;
    [SerializeField]
    private bool _forcePopup = false;
    [SerializeField]
    private bool _showCopyPasteButtons = false;

    PopupInputField _popup;
    bool _isFocused = false;

    protected void OnEnable()
    {
        _inputField.onSelect.AddListener(OnSelectInput);
    }

    protected void OnDisable()
    {
        _inputField.onSelect.RemoveListener(OnSelectInput);
    }

    void OnSelectInput(string text)
    {
        // Selections while the popup is open are ignored, and StopAllCoroutines drops any wait
        // that is still running from an earlier selection.
        if (_isFocused)
            return;

        StopAllCoroutines();
        StartCoroutine(WaitingKeyboardEnum());
    }

    IEnumerator WaitingKeyboardEnum()
    {
        var rt = _inputField.GetRT();
        float elapsed = 0f;
        // The wait continues while the field's bottom edge is above the keyboard height. After
        // half a second of unscaled time it gives up if the field has lost focus, and no popup
        // opens.
        while (!_forcePopup && rt.GetRectTransformToScreenSpace().yMin > MobileKeyboardWatcher.Height)
        {
            elapsed += Time.unscaledDeltaTime;
            if (elapsed > 0.5f && !_inputField.isFocused)
                yield break;

            yield return null;
        }

        if (_forcePopup)
            yield return new WaitForSeconds(0.2f);

        _popup = AppManager.instance.popupManager.OpenPopup<PopupInputField>(PopupManager.PopupId.InputField, true);
        _popup.FocusInputField(_inputField, _rootRT);
        _popup.ShowCopyPasteButton(_showCopyPasteButtons);
        // On close, ResetFocus clears _isFocused so the next selection can open the popup again.
        _popup.onPopupClosed.AddListener(ResetFocus);
        _isFocused = true;
    }

    void ResetFocus()
    {
        _isFocused = false;
        // The selection is cleared and the field deactivated so it is not left focused once the
        // popup has closed.
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == _inputField.gameObject)
            EventSystem.current.SetSelectedGameObject(null);

        _inputField.DeactivateInputField(false);
    }
}
