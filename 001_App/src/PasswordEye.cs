/*
 * Pair of buttons that switch a TMP input field between masked and plain text, with only one
 * button visible at a time; the hide button is the one shown first.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PasswordEye : MonoBehaviour
{
    [SerializeField] private Button _showBtn, _hideBtn;
    [SerializeField] private TMP_InputField _inputRef;

    private void Awake()
    {
        _showBtn.onClick.AddListener(OnShowClicked);
        _hideBtn.onClick.AddListener(OnHideClicked);
        
        _showBtn.gameObject.SetActive(false);
        _hideBtn.gameObject.SetActive(true);
    }

    private void OnDestroy()
    {
        _showBtn.onClick.RemoveListener(OnShowClicked);
        _hideBtn.onClick.RemoveListener(OnHideClicked);
    }

    private void OnShowClicked()
    {
        _hideBtn.gameObject.SetActive(true);
        _showBtn.gameObject.SetActive(false);
        // Clicking the show button masks the text and brings the hide button back.
        _inputRef.contentType = TMP_InputField.ContentType.Password;
        _inputRef.ForceLabelUpdate();
    }
      
    private void OnHideClicked()
    {
        _showBtn.gameObject.SetActive(true);
        _hideBtn.gameObject.SetActive(false);
        _inputRef.contentType = TMP_InputField.ContentType.Standard;
        // ForceLabelUpdate redraws the text so the new content type shows immediately.
        _inputRef.ForceLabelUpdate();
    }
}
