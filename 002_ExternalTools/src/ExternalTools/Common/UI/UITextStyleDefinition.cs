namespace ExternalTools.Common.UI
{
    /// <summary>
    /// Names of the text styles; UITextStyleModel gives their size and line spacing.
    /// </summary>
    public static class UITextStyleDefinition
    {
        /// <summary>
        /// None leaves the font size to the text's own setting or to the code.
        /// </summary>
        public enum TextStyleDefinitions
        {
            None,
            Display,
            Title,
            PopupTitle,
            Subtitle,
            Section,
            BodyLarge,
            Body,
            Label,
            Caption,
            Button,
        }
    }
}
