/*
 * Shows one link card with a title, URL text, description and picture, and opens that URL text
 * when the button is clicked. The picture can be set directly in Init or loaded later by URL
 * through the app's sprite manager.
 */
using App.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExternalTools.Common.Utils;

public class UsefulAppView : MonoBehaviour
{
    [SerializeField] private Button _button;
    [SerializeField] private TextMeshProUGUI _title;
    [SerializeField] private TextMeshProUGUI _url;
    [SerializeField] private TextMeshProUGUI _description;
    [SerializeField] private Image _picture;
    
    public void Init(string title, string url, string description, Sprite picture)
    {
        _title.text = title;
        _url.text = url;
        _description.text = description;
        _picture.sprite = picture;
        // The image is hidden when no sprite is given, so no empty image is drawn.
        _picture.enabled = picture != null; 
    }

    public void LoadPicture(string url)
    {
        // An empty or null URL leaves the current picture unchanged.
        if(string.IsNullOrEmpty(url)) 
            return;
        AppManager.instance.spriteManager.LoadInto(_picture, url, UtilsDateFormat.UnixEpoch);
    }
    
    private void Awake()
    {
        _button.onClick.AddListener(OnClicked);
    }

    private void OnDestroy()
    {
        _button.onClick.RemoveListener(OnClicked);
    }

    private void OnClicked()
    {
        // Opens whatever text Init last placed in the URL label.
        Application.OpenURL(_url.text);
    }
}
