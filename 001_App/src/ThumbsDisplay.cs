/*
 * Lets the user rate with thumbs up or down, stored as "up", "down" or null. Init sets the value
 * and the callback without invoking the callback. Each click toggles its own thumb, so pressing
 * the active thumb clears the rating. The click then recolours both images and passes the new
 * value to the callback.
 */
using UnityEngine;
using UnityEngine.UI;
using ExternalTools.Common.UI;

public class ThumbsDisplay : MonoBehaviour
{
    [SerializeField]
    private Button _thumbUpButton;
    [SerializeField]
    private Button _thumbDownButton;
    [SerializeField]
    private SkinnedImage _thumbUpImg;
    [SerializeField]
    private SkinnedImage _thumbDownImg;
    [SerializeField]
    private GameObject _lockedGO;

    private string _thumb;
    private System.Action<string> _onValueChanged;
    public string thumb { get { return _thumb; } }

    public void Init(string thumb, System.Action<string> onValueChanged, bool locked = false)
    {
        _thumb = thumb;
        _onValueChanged = onValueChanged;

        UpdateThumbs();
        SetLocked(locked);
    }

    public void SetLocked(bool locked)
    {
        // Locking only shows _lockedGO; the click handlers themselves do not check the lock.
        _lockedGO.SetActive(locked);
    }

    protected void Awake()
    {
        _thumbUpButton.onClick.AddListener(OnThumbUpClicked);
        _thumbDownButton.onClick.AddListener(OnThumbDownClicked);
    }

    protected void OnDestroy()
    {
        _thumbUpButton.onClick.RemoveListener(OnThumbUpClicked);
        _thumbDownButton.onClick.RemoveListener(OnThumbDownClicked);
        _onValueChanged = null;
    }

    private void UpdateThumbs()
    {
        // Any value other than "up" or "down", including null, leaves both thumbs light blue.
        if (_thumb == "up")
        {
            _thumbUpImg.skin = UISkinDefinition.SkinColorDefinitions.DarkGreen;
        }
        else
        {
            _thumbUpImg.skin = UISkinDefinition.SkinColorDefinitions.LightBlue;
        }

        if (_thumb == "down")
        {
            _thumbDownImg.skin = UISkinDefinition.SkinColorDefinitions.DarkRed;
        }
        else
        {
            _thumbDownImg.skin = UISkinDefinition.SkinColorDefinitions.LightBlue;
        }

    }

    private void OnThumbUpClicked()
    {
        // Pressing up while already up clears the rating to null; from "down" or null it becomes
        // "up".
        _thumb = _thumb != "up" ? "up" : null;
        UpdateThumbs();

        _onValueChanged?.Invoke(_thumb);
    }

    private void OnThumbDownClicked()
    {
        _thumb = _thumb != "down" ? "down" : null;
        UpdateThumbs();

        _onValueChanged?.Invoke(_thumb);
    }
}
