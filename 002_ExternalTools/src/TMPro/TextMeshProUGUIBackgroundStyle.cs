/*
 * Draws pooled background panels behind runs of text in a TextMeshProUGUI on this object or a
 * child, marked by <background=...>...</background> tags. SetText scans the parsed characters for
 * these tags. For each opening tag it takes a BackgroundTagPanel from an ObjectPool, passes it the
 * tag's comma-separated parameters and records which character indices it covers. The tags are
 * then rewritten into padding spaces and nobr blocks in the shown text. UpdateBTP sizes and places
 * each panel over its characters; it runs after each non-empty SetText and whenever the rect or
 * the parent changes. Panels go back to the stored pool on the next SetText, on empty text and on
 * destroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using ExternalTools.Common.Pooling;

using TMPro;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Object = UnityEngine.Object;

namespace TMPro
{
public class TextMeshProUGUIBackgroundStyle : UIBehaviour
{
	/// <summary>
	/// Horizontal gap, in pixels, inserted around each background run and added to each side of its
	/// panel.
	/// </summary>
	public const int         PADDING          = 6;
	/// <summary>
	/// Matches an opening tag for rewriting. The parameter may contain digits, letters, spaces,
	/// commas, dots and signs.
	/// </summary>
	public const string      BACKGROUND_REGEX = "<[bB][aA][cC][kK][gG][rR][oO][uU][nN][dD]=[ -., 0-9A-z]*>";

	[ Serializable ]
	public class BackgroundEvent : UnityEngine.Events.UnityEvent<BackgroundTagPanel, string> { }

	#region CONSTRUCT

	/// <summary>
	/// Formats with invariant culture, so components always use '.' as the decimal separator; for
	/// example, Color.red gives "&lt;background=1,0,0,1&gt;".
	/// </summary>
	public static string GenerateTag( Color c ) { return "<background=" + c.r.ToString( CultureInfo.InvariantCulture ) + "," + c.g.ToString( CultureInfo.InvariantCulture ) + "," + c.b.ToString( CultureInfo.InvariantCulture ) + "," + c.a.ToString( CultureInfo.InvariantCulture ) + ">"; }

	public static string GenerateTag( string parameter ) { return "<background=" + parameter + ">"; }

	public static string GenerateTag( Color c, string parameter ) { return "<background=" + c.r.ToString( CultureInfo.InvariantCulture ) + "," + c.g.ToString( CultureInfo.InvariantCulture ) + "," + c.b.ToString( CultureInfo.InvariantCulture ) + "," + c.a.ToString( CultureInfo.InvariantCulture ) + "," + parameter + ">"; }

	public static string EndTag                                       { get { return "</background>"; } }

	#endregion

	#region MEMBERS

	private TextMeshProUGUI _textMeshPro;

	/// <summary>
	/// Searches this object and its children, and searches again whenever the cached component has
	/// been destroyed, because a destroyed Unity object tests false.
	/// </summary>
	private TextMeshProUGUI textMeshPro
	{
		get
		{
			if ( !_textMeshPro )
			{
				_textMeshPro = GetComponentInChildren<TextMeshProUGUI>();
			}

			return _textMeshPro;
		}
	}

	[ SerializeField ]
	private bool m_forceOverflow = true;

	[ Header( "<background=R,G,B,A,stringParameter>" ) ]
	[ Header( "<background=R,G,B,A>" ) ]
	[ Header( "<background=stringParameter>" ) ]
	[ Header( "Tag can be :" ) ]
	public BackgroundEvent                                                                           OnBackgroundClicked  = new BackgroundEvent();
	/// <summary>
	/// The character indices each panel covers in the tag-free text. It also serves as the list of
	/// panels currently taken from the pool.
	/// </summary>
	private Dictionary< BackgroundTagPanel, List< int > > dicBackgroundChars = new Dictionary< BackgroundTagPanel, List< int > >();
	/// <summary>
	/// The pool used by the last SetText call. ClearDictionary returns panels to it, so it must be
	/// the pool they were taken from.
	/// </summary>
	private ObjectPool                                    BackgroundObjectPool;
	private string                                        TextToInput;

	#endregion

	#region UI_BEHAVIOUR

	protected override void Start() { base.Start(); }

	#endregion

	public RectTransform RT
	{
		get
		{
			if ( rt == null )
			{
				rt = GetComponent<RectTransform>();
			}

			return rt;
		}
	}

	private RectTransform rt;

	#region PUBLIC

	public void SetText( string text, ObjectPool BackgroundObjectPool=null)
	{
		// Without an explicit pool, the shared TMPBackgroundManager pool is used. If that is
		// missing too, a warning is logged and the call continues.
		if(BackgroundObjectPool == null)
		{
			if( TMPBackgroundManager.backgroundPool == null )
			{
				Debug.LogWarning("No background pool set, and the default backgroundmanager can not be found", gameObject);
			}

			BackgroundObjectPool = TMPBackgroundManager.backgroundPool;
		}

		this.BackgroundObjectPool = BackgroundObjectPool;

		// Empty text returns all panels to the pool and shows a single space.
		if ( string.IsNullOrEmpty( text ) )
		{
			TextToInput = " ";
			ClearDictionary();
			textMeshPro.text = TextToInput;
			textMeshPro.textInfo.ClearAllMeshInfo();
			return;
		}
		
		if( m_forceOverflow )
		{
			textMeshPro.overflowMode = TextOverflowModes.Overflow;
		}
		
		textMeshPro.ForceMeshUpdate();
		// The raw input is parsed so the scan can find background tags in the component's
		// character list.
		var textInfo = textMeshPro.GetTextInfo( text );

		textMeshPro.text = "";
		
		string testStr = "";

		for ( int c = 0; c < textInfo.characterCount; c++ )
		{
			testStr += textInfo.characterInfo[ c ].character.ToString();
		}

		TextToInput = text;

		ClearDictionary();

		// Stack of open tags. A closing tag removes the latest panel, so backgrounds can nest.
		List< BackgroundTagPanel > currentBackgroundTagPanel = new List< BackgroundTagPanel >();
		for ( int c = 0; c < testStr.Length; c++ )
		{
			// The bound c + 12 < Length ensures the 13 characters of "</background>" are present.
			// The same bound is checked before testing for an opening tag.
			if ( testStr[ c ] == '<' && c + 12 < testStr.Length )
			{
				if ( testStr[ c + 1 ] == '/'
					 && ( testStr[ c + 2 ] == 'B' || testStr[ c + 2 ] == 'b' )
					 && ( testStr[ c + 3 ] == 'A' || testStr[ c + 3 ] == 'a' )
					 && ( testStr[ c + 4 ] == 'C' || testStr[ c + 4 ] == 'c' )
					 && ( testStr[ c + 5 ] == 'K' || testStr[ c + 5 ] == 'k' )
					 && ( testStr[ c + 6 ] == 'G' || testStr[ c + 6 ] == 'g' )
					 && ( testStr[ c + 7 ] == 'R' || testStr[ c + 7 ] == 'r' )
					 && ( testStr[ c + 8 ] == 'O' || testStr[ c + 8 ] == 'o' )
					 && ( testStr[ c + 9 ] == 'U' || testStr[ c + 9 ] == 'u' )
					 && ( testStr[ c + 10 ] == 'N' || testStr[ c + 10 ] == 'n' )
					 && ( testStr[ c + 11 ] == 'D' || testStr[ c + 11 ] == 'd' )
					 && testStr[ c + 12 ] == '>' )
				{
					testStr = testStr.Remove( c, 13 );
					currentBackgroundTagPanel.RemoveAt( currentBackgroundTagPanel.Count - 1 );
					c--;
					continue;
				}

				if ( ( testStr[ c + 1 ] == 'B' || testStr[ c + 1 ] == 'b' )
					 && ( testStr[ c + 2 ] == 'A' || testStr[ c + 2 ] == 'a' )
					 && ( testStr[ c + 3 ] == 'C' || testStr[ c + 3 ] == 'c' )
					 && ( testStr[ c + 4 ] == 'K' || testStr[ c + 4 ] == 'k' )
					 && ( testStr[ c + 5 ] == 'G' || testStr[ c + 5 ] == 'g' )
					 && ( testStr[ c + 6 ] == 'R' || testStr[ c + 6 ] == 'r' )
					 && ( testStr[ c + 7 ] == 'O' || testStr[ c + 7 ] == 'o' )
					 && ( testStr[ c + 8 ] == 'U' || testStr[ c + 8 ] == 'u' )
					 && ( testStr[ c + 9 ] == 'N' || testStr[ c + 9 ] == 'n' )
					 && ( testStr[ c + 10 ] == 'D' || testStr[ c + 10 ] == 'd' )
					 && testStr[ c + 11 ] == '='
					)
				{
					// The parameters run from just after "<background=" to the next '>' and are
					// split on commas into strings. For example, "1,0,0,1,link" gives five
					// entries; without a comma there is a single entry.
					string parameterString = testStr.Substring( c + 12, testStr.IndexOf( '>', c ) - ( c + 12 ) );
					List< string > parameters = new List< string >();

					if ( parameterString.Contains( "," ) )
					{
						parameters.AddRange( parameterString.Split( ',' ) );
					}
					else
					{
						parameters.Add( parameterString );
					}

					// Removes "<background=" (12 characters), the parameters and '>' (1
					// character). Stepping c back keeps c equal to the character's index in the
					// tag-free text.
					testStr = testStr.Remove( c, 13 + parameterString.Length );

					// Each opening tag takes a new panel from the pool, parented to this object at
					// unit scale.
					var background = BackgroundObjectPool.GetInstance().GetComponent<BackgroundTagPanel>();
					background.SetInitialTag( parameterString );
					background.SetParameters( parameters );
					background.SetOwner( this );
					background.transform.SetParent( transform );
					background.transform.localScale = Vector3.one;

					currentBackgroundTagPanel.Add( background );
					c--;
					continue;
				}
			}

			// A character is recorded under each open panel, so a panel gets a dictionary entry
			// only once it covers at least one character.
			foreach ( var panel in currentBackgroundTagPanel )
			{
				if ( !dicBackgroundChars.ContainsKey( panel ) )
				{
					dicBackgroundChars.Add( panel, new List< int >() );
				}

				dicBackgroundChars[ panel ].Add( c );
			}
		}

		Regex regex = new Regex( BACKGROUND_REGEX );
		// Each opening tag becomes a PADDING-pixel space followed by <nobr>, and each closing tag
		// becomes </nobr> followed by the same space. The run therefore stays on one line, with
		// room for the panel's margins.
		TextToInput = regex.Replace( TextToInput, "<space=" + PADDING + "px><nobr>" );
		TextToInput = TextToInput.Replace( "</background>", "</nobr><space=" + PADDING + "px>" );
		
		textMeshPro.text = TextToInput;
		// In uGUI, later siblings draw on top, so moving the text's transform last keeps it above
		// panels that share its parent.
		textMeshPro.transform.SetAsLastSibling();
		
		UpdateBTP();

		textMeshPro.Rebuild( CanvasUpdate.PreRender );
	}

	[ ContextMenu( "Update" ) ]
	private void UpdateBTP()
	{
		if ( textMeshPro == null )
		{
			return;
		}

		textMeshPro.ForceMeshUpdate();
		var textInfo = textMeshPro.textInfo;

		foreach ( var panel in dicBackgroundChars )
		{
			// Panels destroyed outside this component are skipped.
			if ( panel.Key == null )
			{
				continue;
			}
			var rt = panel.Key.GetRT();

			// Value always holds at least one index, because entries are created only when a
			// character is added.
			var topLeft = textInfo.characterInfo[ panel.Value[ 0 ] ].topLeft - Vector3.right * PADDING;
			var bottomRight = textInfo.characterInfo[ panel.Value[ panel.Value.Count - 1 ] ].bottomRight + Vector3.right * PADDING;

			for ( int i = 0; i < panel.Value.Count; i++ )
			{
				float charTop = textInfo.characterInfo[ panel.Value[ i ] ].topLeft.y;
				float charBottom = textInfo.characterInfo[ panel.Value[ i ] ].bottomRight.y;

				if ( topLeft.y < charTop )
				{
					topLeft.y = charTop;
				}

				if ( bottomRight.y > charBottom )
				{
					bottomRight.y = charBottom;
				}
			}

			// The panel is placed at its left edge and vertical middle, converted from the text's
			// local space to world space. Its height is the first line's height, not the measured
			// span.
			var localPos = new Vector3( topLeft.x, ( topLeft.y + bottomRight.y ) * 0.5f );

			panel.Key.transform.position = textMeshPro.transform.TransformPoint( localPos );
			( (RectTransform) panel.Key.transform ).sizeDelta = new Vector2( bottomRight.x - topLeft.x, textInfo.lineInfo[0].lineHeight );
		}
	}

	/// <param name="backgroundTagPanel">The backgroundpanel component that was clicked</param>
	public void OnClickBackground( BackgroundTagPanel backgroundTagPanel ) { OnBackgroundClicked.Invoke( backgroundTagPanel, backgroundTagPanel.ClickParameter ); }

	#endregion

	#region UTILS

	/// <summary>
	/// Returns the default when the parameter is 0.
	/// </summary>
	private	float ReadParameter( float parameter, float defaultValue )
	{
		if ( parameter == 0 )
		{
			return defaultValue;
		}

		return parameter;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		ClearDictionary();
	}

	/// <summary>
	/// Returns every panel whose object still exists to the stored pool, then forgets all ranges.
	/// </summary>
	private void ClearDictionary()
	{
		foreach ( var panel in dicBackgroundChars )
		{
			if ( panel.Key != null && panel.Key.gameObject != null )
			{
				BackgroundObjectPool.PoolObject( panel.Key.gameObject );
			}
		}

		dicBackgroundChars.Clear();
	}

	protected override void OnRectTransformDimensionsChange()
	{
		base.OnRectTransformDimensionsChange();

		UpdateBTP();
		// Repositions the panels now and again 0.05 s later. Invoke looks up UpdateBTP by name, so
		// renaming the method breaks the delayed call.
		Invoke( "UpdateBTP", 0.05f );
	}

	protected override void OnTransformParentChanged()
	{
		base.OnTransformParentChanged();

		UpdateBTP();
		// Same two-step repositioning as for a size change, here after the transform's parent
		// changes.
		Invoke( "UpdateBTP", 0.05f );
	}

	#endregion
}
}
