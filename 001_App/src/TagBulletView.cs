using UnityEngine;
using UnityEngine.UI;
using ExternalTools.Common.UI;

// Compact color-dot view of a single tag (color only, no label) for inline recap displays.
//   • Init( tag )  background color matches the tag's color; border skin depends on whether the tint is dark
public class TagBulletView : MonoBehaviour
{
	[SerializeField] private Image _tint;
	[SerializeField] private SkinnedImage _borderColor;

	private UserTags.Tag _tag;

	public void Init( UserTags.Tag tag )
	{
		_tag = tag;

		_tint.color = tag.color;
		// The border skin follows the tint's brightness so the dot keeps an outline on both light
		// and dark colours.
		_borderColor.skin = tag.color.IsDark( 0.5f ) ? UISkinDefinition.SkinColorDefinitions.border_tag_dark : UISkinDefinition.SkinColorDefinitions.border_tag_light;
	}

	private void OnDestroy()
	{
		_tag = null;
	}
}
