using System;

namespace ExternalTools.Common.UI
{
    /// <summary>
    /// The skin in use. Skinned elements read their colours from currentModel and listen to
    /// onSkinChanged; it stays null until the app picks a skin.
    /// </summary>
    public static class UISkinManager
    {
        private static UISkinModel _currentModel;

        /// <summary>
        /// Every assignment raises onSkinChanged, even with the same model.
        /// </summary>
        public static UISkinModel currentModel
        {
            get { return _currentModel; }
            set
            {
                _currentModel = value;
                onSkinChanged?.Invoke();
            }
        }

        public static event Action onSkinChanged;
    }
}
