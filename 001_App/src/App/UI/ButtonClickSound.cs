using App.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace App.UI
{
    /// Gives a button its click sound, unless it is silent or not
    /// interactable.
    public class ButtonClickSound : MonoBehaviour, IPointerClickHandler
    {
        [Header("ButtonClickSound")]
        [Tooltip("Leave empty for the app default, Resources/Sounds/UiClick.")]
        [SerializeField] private AudioClip _clip;
        [Tooltip("This button's own level, on top of the Sfx channel volume.")]
        [Range(0f, 1f)]
        [SerializeField] private float _volume = 1f;
        [Tooltip("Keep this button silent — for the ones a click sound would turn into noise.")]
        [SerializeField] private bool _silent;

        private Selectable _selectable;

        public bool silent
        {
            get => _silent;
            set => _silent = value;
        }

        /// <summary>
        /// Fires only for pointer clicks, so activating the button in other ways plays no sound.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (_silent)
            {
                return;
            }
            // A component with no Selectable always plays unless silent.
            if (_selectable != null && !_selectable.IsInteractable())
            {
                return;
            }
            // A null clip falls to the service's default; no service means no sound.
            AppSfxService.instance?.PlayClick(_clip, _volume);
        }

        private void Awake()
        {
            _selectable = GetComponent<Selectable>();
        }
    }
}
