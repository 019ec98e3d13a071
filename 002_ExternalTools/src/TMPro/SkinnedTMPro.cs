using ExternalTools.Common.UI;

using TMPro;

using UnityEngine;

namespace TMPro
{
/// <summary>
/// Runs in edit mode too, so skin colours show in the editor.
/// </summary>
[ ExecuteAlways ]
[ AddComponentMenu( "UI/Skinned TextMesh" ) ]
public class SkinnedTMPro : TextMeshPro, ISkinned
{
	#region MEMBERS

	/// <summary>
	/// Toggle to set if the element should be colored using the skin or not
	/// </summary>
	[ Header( "Skinning" ) ]
	public bool                            bUseSkinColor     = true;

	/// <summary>
	/// Toggle to set if the element should use the skin tags at initialization
	/// </summary>
	public bool                            bUseSkinTags;

	/// <summary>
	/// Color to use for this element
	/// </summary>
	public UISkinDefinition.SkinColorDefinitions skin;
	/// <summary>
	/// Private var to verify for modification
	/// </summary>
	private UISkinDefinition.SkinColorDefinitions previousSkin = 0;

	#endregion
	#region UI_BEHAVIOUR

	protected override void Awake()
	{
		base.Awake();

		// Extra padding is always turned on at start, overriding the inspector value.
		extraPadding = true;

		UpdateSkin();
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		// Subscribed while enabled and removed in OnDisable, so disabled objects are not
		// recoloured.
		UISkinManager.onSkinChanged += UpdateSkin;

		UpdateSkin();
	}

	protected override void OnDisable()
	{
		UISkinManager.onSkinChanged -= UpdateSkin;

		base.OnDisable();
	}

	#endregion

	#region INTERFACE_IMPLEMENTATION

	public void UpdateSkin()
	{
		if ( bUseSkinColor )
		{
			color = UISkinManager.currentModel.GetColor( skin );
		}

		// Tags are applied to the current text, so every call rewrites the text again.
		if ( bUseSkinTags && string.IsNullOrEmpty( text ) == false )
		{
			this.text = UISkinManager.currentModel.ApplyTags( text );
		}

		previousSkin = skin;
	}

	#endregion
}
}
