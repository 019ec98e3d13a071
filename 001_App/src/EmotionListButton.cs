/*
 * Shows a row of emotion chips for a list of emotion names and passes button clicks on to an
 * optional action. Init rebuilds the chips from scratch, looking up each name in the sprite-label
 * assets. OnLanguageChanged reruns Init with the stored names and callback, so every label is
 * translated again. Awake registers the click and language listeners and OnDestroy removes them.
 */
using System.Collections.Generic;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;

using App.Managers;
using LangManager = ExternalTools.LangManager;

public class EmotionListButton : MonoBehaviour, ITextLocalizer
{
    [SerializeField] private Button _button;
    [SerializeField] private EmotionElem _elemPrefab;
    [SerializeField] private Transform _elemsRoot;
    [SerializeField] private SpriteLabelAssets _emotionAssets;

    private System.Action _onButtonClicked;

    private List<EmotionElem> _elems;
    private string[] _emotions;

    public void Init(string[] emotions, System.Action onButtonClicked = null)
    {
        _emotions = emotions;
        _onButtonClicked = onButtonClicked;

        // Existing chips are destroyed before the rebuild, so repeated calls, including language
        // changes, don't pile up duplicates.
        if (_elems != null)
        {
            foreach (var elem in _elems)
            {
                Destroy(elem.gameObject);
            }

            _elems.Clear();
        }
        else
        {
            _elems = new List<EmotionElem>();
        }
        
        for (var i = 0; i < emotions.Length; i++)
        {
            // A name with no matching asset produces no chip.
            var spriteLabel = _emotionAssets.GetSpriteLabelFromName(emotions[i]);
            if (spriteLabel != null)
            {
                // The "None" asset gets an empty label instead of a translated one.
                var name = spriteLabel.name == "None" ? string.Empty : LangManager.L.Get(spriteLabel.label);
                var elem = Instantiate(_elemPrefab, _elemsRoot);
                elem.Init(spriteLabel.sprite, spriteLabel.color, name);
                _elems.Add(elem);
            }
        }

        // If no name matched, or the array was empty, one "None" chip is shown instead, provided
        // that asset exists.
        if (_elems.Count == 0)
        {
            var spriteLabel = _emotionAssets.GetSpriteLabelFromName("None");
            if (spriteLabel != null)
            {
                var elem = Instantiate(_elemPrefab, _elemsRoot);
                elem.Init(spriteLabel.sprite, spriteLabel.color, string.Empty);
                _elems.Add(elem);
            }
        }
    }

    public void OnLanguageChanged()
    {
        if (_emotions != null)
        {
            Init(_emotions, _onButtonClicked);
        }
    }

    private void OnButtonClicked()
    {
        _onButtonClicked?.Invoke();
    }

    private void Awake()
    {
        _button.onClick.AddListener(OnButtonClicked);
        LangManager.L.AddTextLocalizerListener(this);
    }

    private void OnDestroy()
    {
        LangManager.L.RemoveTextLocalizerListener(this);
        _button.onClick.RemoveListener(OnButtonClicked);
        _onButtonClicked = null;
    }
}
