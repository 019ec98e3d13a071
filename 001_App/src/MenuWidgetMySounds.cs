/*
 * Builds one sound view for each predefined clip when the menu is ready and makes sure only one of
 * them plays at a time. Every view reports its events back to this widget, and a PLAY event stops
 * all the other views. The listeners are removed again on destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MenuWidgetMySounds : MenuWidgetBase
{
    [SerializeField]
    private List<AudioClip> _predefinedSounds;

    [SerializeField]
    private SoundView _viewPrefab;

    [SerializeField]
    private Transform _viewsParent;

    [SerializeField]
    private Button _addButton;

    /// <summary>
    /// Null until OnMenuReady runs, which is why OnDestroy checks for null before unsubscribing.
    /// </summary>
    private List<SoundView> _views;

    protected override void Awake()
    {
        base.Awake();
        _addButton.onClick.AddListener(OnAddClicked);
    }

    protected override void OnDestroy()
    {
        _addButton.onClick.RemoveListener(OnAddClicked);
        if (_views != null)
        {
            foreach (SoundView view in _views)
            {
                view.onSoundViewEvents.RemoveListener(OnSoundViewEvents);
            }
        }

        _views = null;
        base.OnDestroy();
    }

    private void OnAddClicked()
    {
    }

    public override void OnMenuReady()
    {
        base.OnMenuReady();

        _views = new List<SoundView>();

        // Each view gets a phase 0.5 above the one before, starting at 0.2: 0.2, 0.7, 1.2 and so
        // on.
        float phase = 0.2f;
        foreach (AudioClip clip in _predefinedSounds)
        {
            SoundView view = Instantiate(_viewPrefab, _viewsParent);
            view.onSoundViewEvents.AddListener(OnSoundViewEvents);
            view.SetAudioClip(clip.name, clip.name, clip, phase);
            _views.Add(view);
            phase += 0.5f;
        }

        // Keeps the add button after the views that were just instantiated.
        _addButton.transform.SetAsLastSibling();
    }

    private void OnSoundViewEvents(SoundView view, SoundView.SoundViewEvent soundViewEvent)
    {
        if (soundViewEvent == SoundView.SoundViewEvent.PLAY)
        {
            // Stopping every other view when one starts keeps a single clip playing.
            foreach (SoundView other in _views)
            {
                if (other != view)
                {
                    other.StopAudio();
                }
            }
        }
    }
}
