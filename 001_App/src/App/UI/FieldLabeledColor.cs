using App.Managers;
using App.Popups;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App.UI
{
    /// <summary>
    /// A labeled color swatch: pressing it opens the color picker on the current color, and the
    /// color validated there is shown and reported through onColorChanged. SetColor and SetEmpty
    /// are silent.
    /// </summary>
    public class FieldLabeledColor : Field
    {
        [SerializeField] private Button _button;
        [SerializeField] private Image _swatch;

        public UnityEvent<FieldLabeledColor, Color> onColorChanged = new UnityEvent<FieldLabeledColor, Color>();

        /// <summary>White until a color is set or picked, and after SetEmpty.</summary>
        public Color color { get; private set; } = Color.white;

        public void SetColor(Color value)
        {
            color = value;
            _swatch.color = value;
        }

        /// <summary>Shows no color (a clear swatch) until one is set or picked.</summary>
        public void SetEmpty()
        {
            color = Color.white;
            _swatch.color = Color.clear;
        }

        private void Awake()
        {
            _button.onClick.AddListener(OnClicked);
        }

        protected override void OnDestroy()
        {
            _button.onClick.RemoveListener(OnClicked);
            base.OnDestroy();
        }

        private void OnClicked()
        {
            var picker = AppManager.instance.popupManager.OpenPopup<PopupColorPicker>(PopupManager.PopupId.ColorPicker, true);
            if (picker == null)
                return;
            picker.InitColor(color);
            picker.onColorChanged.AddListener(OnColorPicked);
        }

        private void OnColorPicked(Color value)
        {
            SetColor(value);
            onColorChanged?.Invoke(this, value);
        }
    }
}
