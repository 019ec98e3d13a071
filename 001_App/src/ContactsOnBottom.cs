/*
 * Opens the alert popup when its button is clicked. The listener is added in Awake and removed in
 * OnDestroy.
 */
using App.Managers;
using App.Popups;
using UnityEngine;
using UnityEngine.UI;

public class ContactsOnBottom : MonoBehaviour
{
    [SerializeField] private Button _alertButton;

    protected void Awake()
    {
        _alertButton.onClick.AddListener(OnAlertClicked);
    }

    protected void OnDestroy()
    {
        _alertButton.onClick.RemoveListener(OnAlertClicked);
    }

    private void OnAlertClicked()
    {
        AppManager.instance.popupManager.OpenPopup<PopupAlert>(PopupManager.PopupId.Alert, true);
    }
}
