/*
 * Defines a text style asset with a font size and line spacing for each named role, with default
 * sizes from 96 for Display down to 30 for Caption. GetStyle packs one role's pair into the Style
 * struct and falls back to Body's values for any role without a case.
 */
using UnityEngine;

namespace ExternalTools.Common.UI
{
	/// <summary>
	/// Styles typo des textes de l'app.
	/// Un seul asset global Resources/UITextStyle.
	/// </summary>
	[CreateAssetMenu(fileName = "UITextStyle.asset", menuName = "ExternalTools/UITextStyle")]
	public class UITextStyleModel : ScriptableObject
	{
		/// <summary>
		/// Field initializers are the defaults for new assets and for instances made with
		/// CreateInstance; values saved in an asset replace them.
		/// </summary>
		[Header("Display — grands chiffres (timer)")]
		public float displaySize = 96f;
		public float displayLineSpacing = 1.1f;

		[Header("Title — titre d'écran")]
		public float titleSize = 84f;
		public float titleLineSpacing = 1.15f;

		[Header("PopupTitle — titre de popup")]
		public float popupTitleSize = 72f;
		public float popupTitleLineSpacing = 1.15f;

		[Header("Subtitle — sous-titre")]
		public float subtitleSize = 66f;
		public float subtitleLineSpacing = 1.2f;

		[Header("Section — rubrique")]
		public float sectionSize = 60f;
		public float sectionLineSpacing = 1.2f;

		[Header("BodyLarge — corps agrandi / label proéminent")]
		public float bodyLargeSize = 54f;
		public float bodyLargeLineSpacing = 1.25f;

		[Header("Body — corps / label")]
		public float bodySize = 42f;
		public float bodyLineSpacing = 1.25f;

		[Header("Label — libellé secondaire")]
		public float labelSize = 36f;
		public float labelLineSpacing = 1.2f;

		[Header("Caption — info / méta (le plus petit, ex. jours vue année agenda)")]
		public float captionSize = 30f;
		public float captionLineSpacing = 1.2f;

		[Header("Button — label de bouton")]
		public float buttonSize = 48f;
		public float buttonLineSpacing = 1.1f;

		/// <summary>
		/// Style is a value type, so each GetStyle call returns an independent copy, and changing
		/// that copy does not alter the asset's fields.
		/// </summary>
		public struct Style
		{
			public float size;
			public float lineSpacing;

			public Style(float size, float lineSpacing)
			{
				this.size = size;
				this.lineSpacing = lineSpacing;
			}
		}

		/// <summary>
		/// Reads the fields at call time, so edits to the asset show on the next call; with the
		/// defaults, Label returns size 36 and spacing 1.2.
		/// </summary>
		public Style GetStyle(UITextStyleDefinition.TextStyleDefinitions def)
		{
			switch (def)
			{
				case UITextStyleDefinition.TextStyleDefinitions.Display:
					return new Style(displaySize, displayLineSpacing);
				case UITextStyleDefinition.TextStyleDefinitions.Title:
					return new Style(titleSize, titleLineSpacing);
				case UITextStyleDefinition.TextStyleDefinitions.PopupTitle:
					return new Style(popupTitleSize, popupTitleLineSpacing);
				case UITextStyleDefinition.TextStyleDefinitions.Subtitle:
					return new Style(subtitleSize, subtitleLineSpacing);
				case UITextStyleDefinition.TextStyleDefinitions.Section:
					return new Style(sectionSize, sectionLineSpacing);
				case UITextStyleDefinition.TextStyleDefinitions.BodyLarge:
					return new Style(bodyLargeSize, bodyLargeLineSpacing);
				case UITextStyleDefinition.TextStyleDefinitions.Body:
					return new Style(bodySize, bodyLineSpacing);
				case UITextStyleDefinition.TextStyleDefinitions.Label:
					return new Style(labelSize, labelLineSpacing);
				case UITextStyleDefinition.TextStyleDefinitions.Caption:
					return new Style(captionSize, captionLineSpacing);
				case UITextStyleDefinition.TextStyleDefinitions.Button:
					return new Style(buttonSize, buttonLineSpacing);
				// Any enum value without a case, such as a cast integer, gets Body's pair, which
				// is 42 and 1.25 by default.
				default:
					return new Style(bodySize, bodyLineSpacing);
			}
		}
	}
}
