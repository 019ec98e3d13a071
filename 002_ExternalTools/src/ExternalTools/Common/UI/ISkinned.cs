namespace ExternalTools.Common.UI
{
    /// <summary>
    /// An element that takes its look from UISkinManager.currentModel.
    /// </summary>
    public interface ISkinned
    {
        /// <summary>
        /// Applies the current skin again.
        /// </summary>
        void UpdateSkin();
    }
}
