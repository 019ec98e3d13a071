/*
 * Header of a menu widget. SetViewType styles its icon and background images from the view's
 * category skin and localizes its title, and the back button's clicks are forwarded as
 * onBackClicked.
 */
using ExternalTools.Common.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ExternalTools.LangManager;

public class MenuWidget_Top : MonoBehaviour
{
    [SerializeField] private Button _backButton = null;
    [SerializeField] private SkinnedImage _bkgIcon = null;
    [SerializeField] private SkinnedImage _bkgTitle = null;
    [SerializeField] private SkinnedImage _icon = null;
    [SerializeField] private TextMeshProUGUI _title = null;
	[SerializeField] private MenuHomeViewAssets _viewAssets = null;

    public event System.Action onBackClicked;

    public MenuHomeViewAssets.EViewCategory SetViewType(MenuHomeViewAssets.EViewType viewType)
    {
        MenuHomeViewAssets.EViewCategory category = _viewAssets.GetCategory(viewType);
        var skin = _viewAssets.GetCategorySkin(category);
        _bkgIcon.skin = skin - 2;
        _bkgTitle.skin = skin - 2;
        _icon.skin = skin;
        _icon.sprite = _viewAssets.GetViewSprite(viewType);
        // The localization key comes from the enum name, e.g. NoiseLevel reads
        // "Widget_NoiseLevel".
        _title.text = L.Get("Widget_" + viewType.ToString());

        return category;
    }

    public void SetTitle(string text)
    {
        if (_title != null) _title.text = text;
    }

    /// <summary>
    /// Presses the back button through its own click event only when it is active and interactable;
    /// otherwise returns false so the caller can handle back itself.
    /// </summary>
    public bool TryBack()
    {
        if (_backButton == null || !_backButton.isActiveAndEnabled || !_backButton.IsInteractable()) return false;
        _backButton.onClick.Invoke();
        return true;
    }

    private void Awake()
    {
        _backButton.onClick.AddListener(OnBackClicked);
    }

    private void OnDestroy()
    {
        _backButton.onClick.RemoveListener(OnBackClicked);
    }

    protected virtual void OnBackClicked()
    {
        onBackClicked?.Invoke();
    }
}
