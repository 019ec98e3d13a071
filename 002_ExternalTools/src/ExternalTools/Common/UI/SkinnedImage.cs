using UnityEngine;
using UnityEngine.UI;

namespace ExternalTools.Common.UI
{
    /// <summary>
    /// An Image coloured from the current skin, recoloured when the skin changes.
    /// </summary>
    [AddComponentMenu("UI/Skinned Image")]
    public class SkinnedImage : Image, ISkinned
    {
        /// <summary>
        /// Off, the image keeps the colour set by code.
        /// </summary>
        public bool bUseSkinColor = true;

        [SerializeField] private UISkinDefinition.SkinColorDefinitions _skin;

        /// <summary>
        /// Setting it recolours the image at once.
        /// </summary>
        public UISkinDefinition.SkinColorDefinitions skin
        {
            get { return _skin; }
            set
            {
                _skin = value;
                UpdateSkin();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Listens only while enabled; enabling again catches up with a skin changed meanwhile.
            UISkinManager.onSkinChanged += UpdateSkin;
            UpdateSkin();
        }

        protected override void OnDisable()
        {
            UISkinManager.onSkinChanged -= UpdateSkin;
            base.OnDisable();
        }

        public void UpdateSkin()
        {
            if (bUseSkinColor && _skin != UISkinDefinition.SkinColorDefinitions.None && UISkinManager.currentModel != null)
                color = UISkinManager.currentModel.GetColor(_skin);
        }
    }
}
