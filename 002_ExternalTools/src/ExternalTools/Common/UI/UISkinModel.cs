/*
 * Stores one UI skin as a Unity asset: named colour slots in five eight-step palettes, a neutral
 * ramp, ten-step white and black ramps and role colours, plus a line height, a flag, rich-text tag
 * rules and two sprites. GetColor and GetSprite turn values of the UISkinDefinition enums into
 * these fields through switch statements, falling back to white or null. ApplyTags rewrites markup
 * in two passes. The first pass applies custom tags from the tags array, and the second turns
 * colour names into hex codes. The second pass reads colours through GetColor, so it always sees
 * what the asset currently holds.
 */
using System;
using UnityEngine;

namespace ExternalTools.Common.UI
{
	/// <summary>
	/// CreateAssetMenu adds an ExternalTools/UISkin entry to the editor's Create menu, which writes
	/// a new asset named UISkin.asset by default.
	/// </summary>
	[CreateAssetMenu(fileName = "UISkin.asset", menuName = "ExternalTools/UISkin")]
	public class UISkinModel : ScriptableObject
	{
		[Header("ID")]
		public string id;
		/// <summary>
		/// Header only labels groups in the Inspector; the two stacked here both appear above the
		/// first palette and change no data.
		/// </summary>
		[Header("Colors")]
		[Header("Palette 1")]
		public Color palette1_050;
		public Color palette1_100;
		public Color palette1_200;
		public Color palette1_300;
		public Color palette1_400;
		public Color palette1_500;
		public Color palette1_600;
		public Color palette1_700;
		[Header("Palette 2")]
		public Color palette2_050;
		public Color palette2_100;
		public Color palette2_200;
		public Color palette2_300;
		public Color palette2_400;
		public Color palette2_500;
		public Color palette2_600;
		public Color palette2_700;
		[Header("Palette 3")]
		public Color palette3_050;
		public Color palette3_100;
		public Color palette3_200;
		public Color palette3_300;
		public Color palette3_400;
		public Color palette3_500;
		public Color palette3_600;
		public Color palette3_700;
		[Header("Palette 4")]
		public Color palette4_050;
		public Color palette4_100;
		public Color palette4_200;
		public Color palette4_300;
		public Color palette4_400;
		public Color palette4_500;
		public Color palette4_600;
		public Color palette4_700;
		[Header("Palette 5")]
		public Color palette5_050;
		public Color palette5_100;
		public Color palette5_200;
		public Color palette5_300;
		public Color palette5_400;
		public Color palette5_500;
		public Color palette5_600;
		public Color palette5_700;
		[Header("Neutral")]
		public Color neutral_050;
		public Color neutral_100;
		public Color neutral_200;
		public Color neutral_300;
		public Color neutral_400;
		public Color neutral_500;
		public Color neutral_600;
		public Color neutral_700;
		[Header("White")]
		public Color white_010;
		public Color white_020;
		public Color white_030;
		public Color white_040;
		public Color white_050;
		public Color white_060;
		public Color white_070;
		public Color white_080;
		public Color white_090;
		public Color white_100;
		[Header("Black")]
		public Color black_010;
		public Color black_020;
		public Color black_030;
		public Color black_040;
		public Color black_050;
		public Color black_060;
		public Color black_070;
		public Color black_080;
		public Color black_090;
		public Color black_100;
		[Header("Others")]
		public Color alert;
		public Color warning;
		public Color success;
		public Color star;
		public Color bkg;
		public Color link;
		public Color popup_bkg;
		public Color widget_bkg;
		public Color agenda_bkg;
		public Color selection_bkg;
		public Color camera_bkg;
		[Header("Line Heights")]
		public float defaultLineHeight = 1.25f;
		public bool displayPoweredBy = true;

		/// <summary>
		/// Serializable lets Unity store and edit these rules inside the asset as the tags array.
		/// </summary>
		[Serializable]
		public class RichTagData
		{
			/// <summary>
			/// originalTag is a bare name and ApplyTags adds the brackets, so "tag" matches
			/// &lt;tag&gt; and &lt;/tag&gt;.
			/// </summary>
			public string originalTag = "tag";
			public string replacementOpeningTag = "<color=red>";
			public string replacementClosingTag = "</color>";
		}
		[Header("Text Tag replacements")]
		public RichTagData[] tags;
		
		[Header("Introduction")]
		public Sprite splashScreen;

		[Header("Logo")]
		public Sprite titleLogo;
		
		/// <summary>
		/// Looks up the serialized field for the given enum member. A value with no case, such as
		/// an integer cast to the enum, falls through to Color.white instead of throwing.
		/// </summary>
		public Color GetColor(UISkinDefinition.SkinColorDefinitions definition)
		{
			switch (definition)
			{
				case UISkinDefinition.SkinColorDefinitions.Palette1_050: return palette1_050;
				case UISkinDefinition.SkinColorDefinitions.Palette1_100: return palette1_100;
				case UISkinDefinition.SkinColorDefinitions.Palette1_200: return palette1_200;
				case UISkinDefinition.SkinColorDefinitions.Palette1_300: return palette1_300;
				case UISkinDefinition.SkinColorDefinitions.Palette1_400: return palette1_400;
				case UISkinDefinition.SkinColorDefinitions.Palette1_500: return palette1_500;
				case UISkinDefinition.SkinColorDefinitions.Palette1_600: return palette1_600;
				case UISkinDefinition.SkinColorDefinitions.Palette1_700: return palette1_700;

				case UISkinDefinition.SkinColorDefinitions.Palette2_050: return palette2_050;
				case UISkinDefinition.SkinColorDefinitions.Palette2_100: return palette2_100;
				case UISkinDefinition.SkinColorDefinitions.Palette2_200: return palette2_200;
				case UISkinDefinition.SkinColorDefinitions.Palette2_300: return palette2_300;
				case UISkinDefinition.SkinColorDefinitions.Palette2_400: return palette2_400;
				case UISkinDefinition.SkinColorDefinitions.Palette2_500: return palette2_500;
				case UISkinDefinition.SkinColorDefinitions.Palette2_600: return palette2_600;
				case UISkinDefinition.SkinColorDefinitions.Palette2_700: return palette2_700;

				case UISkinDefinition.SkinColorDefinitions.Palette3_050: return palette3_050;
				case UISkinDefinition.SkinColorDefinitions.Palette3_100: return palette3_100;
				case UISkinDefinition.SkinColorDefinitions.Palette3_200: return palette3_200;
				case UISkinDefinition.SkinColorDefinitions.Palette3_300: return palette3_300;
				case UISkinDefinition.SkinColorDefinitions.Palette3_400: return palette3_400;
				case UISkinDefinition.SkinColorDefinitions.Palette3_500: return palette3_500;
				case UISkinDefinition.SkinColorDefinitions.Palette3_600: return palette3_600;
				case UISkinDefinition.SkinColorDefinitions.Palette3_700: return palette3_700;

				case UISkinDefinition.SkinColorDefinitions.Palette4_050: return palette4_050;
				case UISkinDefinition.SkinColorDefinitions.Palette4_100: return palette4_100;
				case UISkinDefinition.SkinColorDefinitions.Palette4_200: return palette4_200;
				case UISkinDefinition.SkinColorDefinitions.Palette4_300: return palette4_300;
				case UISkinDefinition.SkinColorDefinitions.Palette4_400: return palette4_400;
				case UISkinDefinition.SkinColorDefinitions.Palette4_500: return palette4_500;
				case UISkinDefinition.SkinColorDefinitions.Palette4_600: return palette4_600;
				case UISkinDefinition.SkinColorDefinitions.Palette4_700: return palette4_700;

				case UISkinDefinition.SkinColorDefinitions.Palette5_050: return palette5_050;
				case UISkinDefinition.SkinColorDefinitions.Palette5_100: return palette5_100;
				case UISkinDefinition.SkinColorDefinitions.Palette5_200: return palette5_200;
				case UISkinDefinition.SkinColorDefinitions.Palette5_300: return palette5_300;
				case UISkinDefinition.SkinColorDefinitions.Palette5_400: return palette5_400;
				case UISkinDefinition.SkinColorDefinitions.Palette5_500: return palette5_500;
				case UISkinDefinition.SkinColorDefinitions.Palette5_600: return palette5_600;
				case UISkinDefinition.SkinColorDefinitions.Palette5_700: return palette5_700;

				case UISkinDefinition.SkinColorDefinitions.Neutral_050: return neutral_050;
				case UISkinDefinition.SkinColorDefinitions.Neutral_100: return neutral_100;
				case UISkinDefinition.SkinColorDefinitions.Neutral_200: return neutral_200;
				case UISkinDefinition.SkinColorDefinitions.Neutral_300: return neutral_300;
				case UISkinDefinition.SkinColorDefinitions.Neutral_400: return neutral_400;
				case UISkinDefinition.SkinColorDefinitions.Neutral_500: return neutral_500;
				case UISkinDefinition.SkinColorDefinitions.Neutral_600: return neutral_600;
				case UISkinDefinition.SkinColorDefinitions.Neutral_700: return neutral_700;

				case UISkinDefinition.SkinColorDefinitions.White_010: return white_010;
				case UISkinDefinition.SkinColorDefinitions.White_020: return white_020;
				case UISkinDefinition.SkinColorDefinitions.White_030: return white_030;
				case UISkinDefinition.SkinColorDefinitions.White_040: return white_040;
				case UISkinDefinition.SkinColorDefinitions.White_050: return white_050;
				case UISkinDefinition.SkinColorDefinitions.White_060: return white_060;
				case UISkinDefinition.SkinColorDefinitions.White_070: return white_070;
				case UISkinDefinition.SkinColorDefinitions.White_080: return white_080;
				case UISkinDefinition.SkinColorDefinitions.White_090: return white_090;
				case UISkinDefinition.SkinColorDefinitions.White_100: return white_100;

				case UISkinDefinition.SkinColorDefinitions.Black_010: return black_010;
				case UISkinDefinition.SkinColorDefinitions.Black_020: return black_020;
				case UISkinDefinition.SkinColorDefinitions.Black_030: return black_030;
				case UISkinDefinition.SkinColorDefinitions.Black_040: return black_040;
				case UISkinDefinition.SkinColorDefinitions.Black_050: return black_050;
				case UISkinDefinition.SkinColorDefinitions.Black_060: return black_060;
				case UISkinDefinition.SkinColorDefinitions.Black_070: return black_070;
				case UISkinDefinition.SkinColorDefinitions.Black_080: return black_080;
				case UISkinDefinition.SkinColorDefinitions.Black_090: return black_090;
				case UISkinDefinition.SkinColorDefinitions.Black_100: return black_100;

				case UISkinDefinition.SkinColorDefinitions.Alert: return alert;
				case UISkinDefinition.SkinColorDefinitions.Warning: return warning;
				case UISkinDefinition.SkinColorDefinitions.Success: return success;
				case UISkinDefinition.SkinColorDefinitions.Star: return star;
				case UISkinDefinition.SkinColorDefinitions.Bkg: return bkg;
				case UISkinDefinition.SkinColorDefinitions.Link: return link;
				case UISkinDefinition.SkinColorDefinitions.PopupBkg: return popup_bkg;
				case UISkinDefinition.SkinColorDefinitions.WidgetBkg: return widget_bkg;
				case UISkinDefinition.SkinColorDefinitions.AgendaBkg: return agenda_bkg;
				case UISkinDefinition.SkinColorDefinitions.SelectionBkg: return selection_bkg;
				case UISkinDefinition.SkinColorDefinitions.CameraBkg: return camera_bkg;
			}

			return Color.white;
		}

		/// <summary>
		/// Only two members map to sprites. Any other value returns null, and an unassigned sprite
		/// field also yields null, so callers get null in both cases.
		/// </summary>
		public Sprite GetSprite(UISkinDefinition.SkinSpriteDefinitions definition)
		{
			switch (definition)
			{
				case UISkinDefinition.SkinSpriteDefinitions.LogoTitle: return titleLogo;
				case UISkinDefinition.SkinSpriteDefinitions.SplashScreen: return splashScreen;
			}

			return null;
		}

		/// <summary>
		/// Returns a new string with the markup rewritten and leaves the caller's string as it was,
		/// since .NET strings are immutable. Custom tags are replaced first so that their
		/// replacement markup can hold colour names, which the second pass then resolves.
		/// </summary>
		public string ApplyTags(string sToReplace)
		{
			// Text without any "</" is returned untouched, so "<color=Alert>hi" keeps its enum
			// name while "<color=Alert>hi</color>" is processed.
			if (string.IsNullOrEmpty(sToReplace) || !sToReplace.Contains("</")) return sToReplace;
			if (tags != null)
			{
				foreach (RichTagData tag in tags)
				{
					// A rule fires only when its opening tag occurs, and then every opening and
					// closing occurrence is replaced. Rules apply in array order, each on the
					// output of the one before. For example, originalTag "em" with opening
					// "<color=Alert>" turns "<em>x</em>" into "<color=Alert>x</color>", and the
					// colour pass below then swaps Alert for its hex code.
					if (sToReplace.Contains("<" + tag.originalTag + ">"))
					{
						sToReplace = sToReplace.Replace("<" + tag.originalTag + ">", tag.replacementOpeningTag);
						sToReplace = sToReplace.Replace("</" + tag.originalTag + ">", tag.replacementClosingTag);	
					}
				}
			}
			
			// This check runs on the text after tag replacement. Only exact tokens "<color=" +
			// member name + ">" match, and the match is case-sensitive because enum-to-string
			// gives the member name. "<color=red>" or an existing hex code is left for the text
			// renderer.
			if (sToReplace.Contains("<color="))
			{
				foreach (UISkinDefinition.SkinColorDefinitions eColor in Enum.GetValues(typeof(UISkinDefinition.SkinColorDefinitions)))
				{
					// ToHtmlStringRGBA returns eight hex digits without '#', so the prefix is
					// added here; pure opaque white becomes <color=#FFFFFFFF>. Each enum member
					// costs one Replace over the whole string.
					sToReplace = sToReplace.Replace("<color=" + eColor + ">", "<color=#" + ColorUtility.ToHtmlStringRGBA(GetColor(eColor)) + ">");
				}
			}

			return sToReplace;
		}
	}
}
