/*
 * Declares the names that skinned elements use to pick a colour or sprite; the values themselves
 * come from UISkinModel for whichever skin is current.
 */
namespace ExternalTools.Common.UI
{
    /// <summary>
    /// Names of the skin's colours and sprites; UISkinModel gives their values for the current
    /// skin.
    /// </summary>
    public static class UISkinDefinition
    {
        /// <summary>
        /// None (0) leaves a skinned element's colour alone. Names without a field in UISkinModel
        /// read as white.
        /// </summary>
        public enum SkinColorDefinitions
        {
            /// <summary>
            /// None is 0, so a default-initialised skin field means no skin colour, and the shown
            /// skinned components then leave their colour alone.
            /// </summary>
            None,
            /// <summary>
            /// Members are numbered implicitly in order, and Unity serialises enum fields by
            /// number, so inserting, removing or reordering a name shifts every later value and
            /// makes saved components point at different colours; new names belong at the end.
            /// </summary>
            Palette1_050, Palette1_100, Palette1_200, Palette1_300, Palette1_400, Palette1_500, Palette1_600, Palette1_700,
            Palette2_050, Palette2_100, Palette2_200, Palette2_300, Palette2_400, Palette2_500, Palette2_600, Palette2_700,
            Palette3_050, Palette3_100, Palette3_200, Palette3_300, Palette3_400, Palette3_500, Palette3_600, Palette3_700,
            Palette4_050, Palette4_100, Palette4_200, Palette4_300, Palette4_400, Palette4_500, Palette4_600, Palette4_700,
            Palette5_050, Palette5_100, Palette5_200, Palette5_300, Palette5_400, Palette5_500, Palette5_600, Palette5_700,
            Neutral_050, Neutral_100, Neutral_200, Neutral_300, Neutral_400, Neutral_500, Neutral_600, Neutral_700,
            White_010, White_020, White_030, White_040, White_050, White_060, White_070, White_080, White_090, White_100,
            Black_010, Black_020, Black_030, Black_040, Black_050, Black_060, Black_070, Black_080, Black_090, Black_100,
            Alert, Warning, Success, Star, Bkg, Link, PopupBkg, WidgetBkg, AgendaBkg, SelectionBkg, CameraBkg,
            Accent, agenda_energy_empty, agenda_energy_low, agenda_energy_normal, agenda_text,
            banking_loans_money_text, Black, BOLD, border_tag_dark, border_tag_light, button_light_border,
            button_primary_text, ButtonDefaultHighlighted, ButtonDefaultNormal, buttons_1_4, COLOR,
            COLOR_44, COLOR_57, COLOR_67, Common_Dark, Common_Light, DANGEROUS_COLOR, DARK, DarkGreen,
            DarkRed, date_picker_fields_text, dialog_message_background_color, ENERGY_EMPTY, ENERGY_LOW,
            ENERGY_OK, GREEN, GREY_25, input_text_color, INTERACTABLE_BG_COLOR, INVERT_COLOR, LightBlue,
            MessageBubbleSomeoneElseButton, MONSTROUS, NavbarIconNotSelected, NavbarIconSelected,
            ON_SECONDARY, ON_SECONDARY_45, ORANGE, PICKER_BUTTON_ACTIVE, RED, Red3, Red5, RedBabyPale,
            RedPale, REMAINING_COLOR, Secondary, SECONDARY_45, SURFACE_INSIDE_2, Sys_MainThemeM,
            Sys_SurfaceOnPrimaryM, TEXT_PRIMARY_LIGHT, TEXT_WHITE, TextDefaultHighlightedButton,
            TextDefaultNormalButton, texts_1_1, White, WHITE,
        }

        public enum SkinSpriteDefinitions
        {
            /// <summary>
            /// The same numbering rule holds: LogoTitle is 0 and SplashScreen 1, so a default value
            /// picks LogoTitle.
            /// </summary>
            LogoTitle,
            SplashScreen,
        }
    }
}
