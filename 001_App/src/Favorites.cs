/*
 * Toggle for a favorite flag: each button click flips the flag, raises onFavoriteChanged with the
 * new value and shows or hides the "on" object.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class Favorites : MonoBehaviour
{
    [SerializeField] private Button _button;
    [SerializeField] private GameObject _favoriteOn;
    
    public event Action<bool> onFavoriteChanged;
    
    private bool _isFavoriteActivated;
    
    public bool isFavoriteActivated => _isFavoriteActivated;
    
    public void InitFavorite(bool isFavoriteActivated)
    {
        // Setting the initial state here updates the visual without raising onFavoriteChanged.
        _isFavoriteActivated = isFavoriteActivated;
        UpdateUI();
    }
   
    private void OnButtonClicked()
    {
        _isFavoriteActivated = !_isFavoriteActivated;
        // Listeners run before the visual updates, so they see the new flag while the old display
        // is still shown.
        onFavoriteChanged?.Invoke(_isFavoriteActivated);
        UpdateUI();
    }
    
    private void UpdateUI()
    {
        _favoriteOn.SetActive(_isFavoriteActivated);
    }

    private void Awake()
    {
        _button.onClick.AddListener(OnButtonClicked);
    }

    private void OnDestroy()
    {
        _button.onClick.RemoveListener(OnButtonClicked);

    }
}
