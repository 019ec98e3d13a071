using ExternalTools.Common.UI;

using UnityEngine;

namespace TMPro
{
/// <summary>
/// UI text coloured from the current skin (like SkinnedTMPro) and sized from a shared text style
/// of UITextStyleManager, times its own scale and the global scale.
/// </summary>
[ AddComponentMenu( "UI/Skinned TextMeshPro - Text" ) ]
public class SkinnedTMProUGUI : TextMeshProUGUI, ISkinned
{
	#region MEMBERS

	/// <summary>
	/// Toggle to set if the element should be colored using the skin or not
	/// </summary>
	[ Header( "Skinning" ) ]
	public bool                            bUseSkinColor     = true;

	/// <summary>
	/// Toggle to set if the element should use the skin tags
	/// </summary>
	public bool                            bUseSkinTags;

	/// <summary>
	/// Color to use for this element; assigning it does not recolour, UpdateSkin does
	/// </summary>
	public UISkinDefinition.SkinColorDefinitions skin;

	[ Header( "Text style" ) ]
	[ SerializeField ]
	private UITextStyleDefinition.TextStyleDefinitions _uiTextStyle;

	/// <summary>
	/// Keeps the font size of the design instead of the style's size (line spacing still follows the style)
	/// </summary>
	public bool                            keepDesignSize;

	private float                          _designSize = -1f;
	private FontStyles                     _designStyle;
	private float                          _sizeScale = 1f;

	#endregion
	#region PROPERTIES

	/// <summary>
	/// None leaves the font size to the code that sets it. Assigning applies the style at once.
	/// </summary>
	public UITextStyleDefinition.TextStyleDefinitions uiTextStyle
	{
		get { return _uiTextStyle; }
		set { _uiTextStyle = value; ApplyTextStyle(); }
	}

	/// <summary>
	/// Font size and style as designed, read the first time they are needed
	/// </summary>
	private float designSize
	{
		get
		{
			if ( _designSize < 0f )
			{
				_designSize = fontSize;
				_designStyle = fontStyle;
			}
			return _designSize;
		}
	}

	#endregion
	#region UI_BEHAVIOUR

	protected override void Awake()
	{
		base.Awake();
		_ = designSize;
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		UISkinManager.onSkinChanged += UpdateSkin;
		UITextStyleManager.onGlobalChanged += ApplyTextStyle;

		UpdateSkin();
		ApplyTextStyle();
	}

	protected override void OnDisable()
	{
		UISkinManager.onSkinChanged -= UpdateSkin;
		UITextStyleManager.onGlobalChanged -= ApplyTextStyle;

		base.OnDisable();
	}

	#endregion
	#region INTERFACE_IMPLEMENTATION

	public void UpdateSkin()
	{
		UISkinModel model = UISkinManager.currentModel;
		if ( model == null )
			return;

		if ( bUseSkinColor && skin != UISkinDefinition.SkinColorDefinitions.None )
		{
			color = model.GetColor( skin );
		}

		if ( bUseSkinTags && string.IsNullOrEmpty( text ) == false )
		{
			text = model.ApplyTags( text );
		}
	}

	#endregion
	#region TEXT_STYLE

	/// <summary>
	/// Scales the style's size; without a style, the designed size
	/// </summary>
	public void SetSizeScale( float fScale )
	{
		_sizeScale = fScale;
		if ( _uiTextStyle == UITextStyleDefinition.TextStyleDefinitions.None )
			fontSize = designSize * fScale;
		else
			ApplyTextStyle();
	}

	/// <summary>
	/// Sets size, line spacing and boldness from the style; does nothing without a style
	/// </summary>
	public void ApplyTextStyle()
	{
		if ( _uiTextStyle == UITextStyleDefinition.TextStyleDefinitions.None )
			return;

		float fDesignSize = designSize;
		UITextStyleModel.Style style = UITextStyleManager.model.GetStyle( _uiTextStyle );
		fontSize = ( keepDesignSize ? fDesignSize : style.size ) * _sizeScale * UITextStyleManager.globalScale;
		// The style gives line height as a multiple of the font size; TMP adds spacing in hundredths of an em.
		lineSpacing = ( style.lineSpacing - 1f ) * 100f;
		fontStyle = UITextStyleManager.globalBold ? _designStyle | FontStyles.Bold : _designStyle;
	}

	#endregion
}
}
