/*
 * Animates chosen runs of text in a TextMeshProUGUI on the same GameObject, marked in the input by
 * <anim=Effect,params>...</anim> tags. SetText finds the character range of each tag, removes the
 * tags, gives the plain text to the text component and stores the character indices that each tag
 * occurrence covers. On every LateUpdate, while any ranges exist, the mesh is rebuilt from that
 * plain text. Each stored effect then adds its vertex offsets for the current time before the
 * geometry is uploaded, so offsets never build up across frames. A character inside nested tags
 * belongs to each enclosing effect, and their offsets add together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using TMPro;
using UnityEngine;

namespace TMPro
{
public class TextMeshProUGUIAnimatedStyle : UnityEngine.EventSystems.UIBehaviour
{
	/// <summary>
	/// Effect names in a tag are matched against these members by Enum.Parse, ignoring case, so the
	/// tag text must spell one of them.
	/// </summary>
	public enum AnimationEnum
	{
		Wave,
		Shake,
		Scale,
		Dance
	}

    /// <summary>
    /// One opened anim tag. It is a dictionary key compared by reference, so two tags with
    /// identical settings still keep separate character lists. lParameters is null when the tag has
    /// no comma; otherwise it holds every comma-separated value after the effect name.
    /// </summary>
    private class TextAnimation
	{
		public AnimationEnum eAnimation;
		public List<float> lParameters;
		public TextAnimation( AnimationEnum animation, List<float> parameters = null )
		{
			eAnimation = animation;
			lParameters = parameters;
		}
	}

	/// <summary>
	/// Matches an opening tag for removal: letters, spaces and commas, then digits, signs, dots,
	/// commas and spaces. For example, in "&lt;anim=wave,5,2&gt;" the first class takes "wave," and
	/// the second takes "5,2".
	/// </summary>
	public const string ANIM_REGEX = "<[aA][nN][iI][mM]=[ ,A-z]*[-., 0-9]*>";

	/// <summary>
	/// For each tag occurrence, the character indices it covers, counted in the tag-free text.
	/// SetText fills it and LateUpdate reads it every frame.
	/// </summary>
	private Dictionary<TextAnimation, List<int>> dicAnimatedChars = new Dictionary<TextAnimation, List<int>>();

    [NonSerialized]
    public TextMeshProUGUI textMeshPro;
    /// <summary>
    /// The input with all anim tags removed. It is assigned again every frame before the mesh is
    /// rebuilt.
    /// </summary>
    private string TextToInput;

	/// <summary>
	/// Each setting pairs a default constant with a working field. The effect method resets the
	/// field to the default and then overrides it from the tag, so values do not carry over from
	/// one tag to the next.
	/// </summary>
	private const float WAVE_AMPLITUDE = 3.0f;
	[Header( "Wave" )]
	private float waveAmplitude = WAVE_AMPLITUDE;
	private const float WAVE_SPEED = 10.0f;
	private float waveSpeed = WAVE_SPEED;
	private const float WAVE_OFFSET = 2.0f;
	private float waveOffset = WAVE_OFFSET;

	private const float SHAKE_AMPLITUDE = 3.0f;
	[Header( "Shake" )]
	private float shakeAmplitude = SHAKE_AMPLITUDE;

	private const float SCALE_AMPLITUDE = 3.0f;
	[Header( "Scale" )]
	private float ScaleAmplitude = SCALE_AMPLITUDE;
	private const float SCALE_SPEED = 10.0f;
	private float ScaleSpeed = SCALE_SPEED;
	private const float SCALE_OFFSET = -1.2f;
	private float ScaleOffset = SCALE_OFFSET;

	private const float DANCE_SPEED = 10.0f;
	[Header( "Dance" )]
	private float DanceSpeed = DANCE_SPEED;
	private const float DANCE_OFFSET = 0.02f;
	private float DanceOffset = DANCE_OFFSET;

    protected override void Awake()
    {
	    base.Awake();
        textMeshPro = GetComponent<TextMeshProUGUI>();
    }

	public void SetText( string text )
	{
        StopAllCoroutines();

        // Empty input shows a single space and discards the current mesh data instead of scanning.
        if ( string.IsNullOrEmpty( text ) )
        {
            TextToInput = " ";
            textMeshPro.text = TextToInput;
            textMeshPro.textInfo.ClearAllMeshInfo();
            return;
        }

        textMeshPro.ForceMeshUpdate();
        // The component parses the raw input so the scan below can walk its character list. The
        // scan searches that list for anim tags, so it expects them to appear there as ordinary
        // characters.
        var textInfo = textMeshPro.GetTextInfo( text );

        string testStr = "";

		// Rebuilds the parsed characters as a string so tags can be matched by position.
		for ( int c = 0; c < textInfo.characterCount; c++ )
		{
			testStr += textInfo.characterInfo[c].character.ToString();
		}

        TextToInput = text;

        Regex regex = new Regex( ANIM_REGEX );
        // The text actually shown is the same input with opening tags removed by ANIM_REGEX.
        TextToInput = regex.Replace( TextToInput, "" );
        // The closing tag is removed in any case, matching the scan below.
        TextToInput = Regex.Replace( TextToInput, "</anim>", "", RegexOptions.IgnoreCase );

		// Ranges from an earlier call are discarded before the new scan.
		dicAnimatedChars.Clear();

		// Stack of tags open at the current position. A closing tag removes the most recent one,
		// so tags nest.
		List<TextAnimation> currentAnimationTag = new List<TextAnimation>();
		for ( int c = 0; c < testStr.Length; c++ )
		{
			// The bound c + 6 < Length guarantees that the seven characters of "</anim>" exist
			// before they are indexed.
			if ( testStr[c] == '<' && c + 6 < testStr.Length)
			{
				if( testStr[c+1] == '/'
					&& (testStr[c+2] == 'A' || testStr[c+2] == 'a')
					&& (testStr[c+3] == 'N' || testStr[c+3] == 'n') 
					&& (testStr[c+4] == 'I' || testStr[c+4] == 'i') 
					&& (testStr[c+5] == 'M' || testStr[c+5] == 'm')
					&& testStr[c+6] == '>')
				{
					currentAnimationTag.RemoveAt( currentAnimationTag.Count - 1 );
					testStr = testStr.Remove(c, 7);
					// The tag has been cut out of testStr, so stepping c back re-examines the same
					// position. This keeps c equal to the character's index in the tag-free text,
					// which is the index LateUpdate looks up.
					c--;
					continue;
				}

                if ( ( testStr[ c + 1 ] == 'A' || testStr[ c + 1 ] == 'a' )
                    && ( testStr[c+2] == 'N' || testStr[c+2] == 'n' ) 
                    && ( testStr[c+3] == 'I' || testStr[c+3] == 'i' ) 
                    && ( testStr[c+4] == 'M' || testStr[c+4] == 'm' )
                    && testStr[c+5] == '=')
				{
					// The parameter text runs from just after "<anim=" up to the next '>'.
					string parameterString = testStr.Substring(c + 6, testStr.IndexOf( '>', c ) - (c+6) );
                    string effectString = parameterString;
					List<float> eParamters = null;

					// Without a comma, the whole text is the effect name and lParameters stays
					// null. With commas, the first piece is the name and every later piece is
					// parsed as a float in invariant culture; for example, "scale,4,8" gives Scale
					// with [4, 8].
					if ( parameterString.Contains( "," ) )
					{
						eParamters = new List<float>();
						string[] split = parameterString.Split( ',' );
						effectString = split[ 0 ];

						// Middle pieces are added in this loop and the last piece after it, so
						// every piece after the name ends up in order.
						if( split.Length > 2 )
						{ 
							for ( int i = 1; i < split.Length - 1; i++)
							{
								eParamters.Add(float.Parse(split[i], CultureInfo.InvariantCulture.NumberFormat));
							}
						}

						string l = split[split.Length - 1];
						eParamters.Add(float.Parse(l, CultureInfo.InvariantCulture.NumberFormat));
                            
					}

					currentAnimationTag.Add( new TextAnimation( (AnimationEnum) Enum.Parse( typeof( AnimationEnum ), effectString, true ), eParamters ) );
					// Removes "<anim=" (6 characters), the parameters and '>' (1 character).
					testStr = testStr.Remove(c, parameterString.Length + 7);
					c--;
					continue;
				}
			}

			// A character is recorded under every open tag. Outside any tag the stack is empty, so
			// the character is not recorded.
			foreach ( var textAnimation in currentAnimationTag )
			{
				if ( !dicAnimatedChars.ContainsKey( textAnimation ) )
				{
					dicAnimatedChars.Add( textAnimation, new List<int>() );
				}

				dicAnimatedChars[ textAnimation ].Add( c );
			}
		}

	    // The component now shows the stripped text, whose character indices line up with the
	    // recorded ones.
	    textMeshPro.text = TextToInput;
	}

	private void LateUpdate()
	{
        // When no tag covered any character, nothing is animated and the mesh is left untouched.
        if ( dicAnimatedChars.Count > 0 )
		{
            // Assigning the text again and forcing a mesh update restores the unanimated vertex
            // positions. The offsets added below are therefore relative to the base layout, not to
            // the previous frame.
            textMeshPro.text = TextToInput;

            textMeshPro.ForceMeshUpdate();
			var textInfo = textMeshPro.textInfo;

			// All effects write into the same vertex arrays, so several effects on one character
			// combine.
			foreach ( var animation in dicAnimatedChars )
			{
				switch ( animation.Key.eAnimation )
				{
					case AnimationEnum.Wave:
						Wave( animation.Key, animation.Value, textInfo );
						break;
					case AnimationEnum.Shake:
						Shake( animation.Key, animation.Value, textInfo );
						break;
					case AnimationEnum.Scale:
						Scale( animation.Key, animation.Value, textInfo );
						break;
					case AnimationEnum.Dance:
						Dance( animation.Key, animation.Value, textInfo );
						break;
				}
			}

            textMeshPro.UpdateGeometry( textMeshPro.mesh, 0 );
		}
	}

	/// <summary>
	/// A parameter of 0 means "use the default", so a tag cannot set a value to zero. For example,
	/// "&lt;anim=wave,0,5&gt;" keeps amplitude 3 and sets speed 5.
	/// </summary>
	private float ReadParameter( float parameter, float defaultValue )
	{
		if ( parameter == 0 )
		{
			return defaultValue;
		}
		return parameter;
	}

    /// <summary>
    /// Parameters, in order: amplitude, speed, offset. Each covered visible character moves
    /// vertically by amplitude · sin(time · speed + index · offset). With the defaults 3, 10 and 2,
    /// neighbouring characters are 2 radians apart in phase and each swings between -3 and +3
    /// units, so the run ripples.
    /// </summary>
    private void Wave( TextAnimation animation, List<int> indices, TMP_TextInfo textInfo )
	{
		waveAmplitude = WAVE_AMPLITUDE;
		waveSpeed = WAVE_SPEED;
		waveOffset = WAVE_OFFSET;

		if ( animation.lParameters != null && animation.lParameters.Count > 0 )
		{
			waveAmplitude = ReadParameter( animation.lParameters[ 0 ], WAVE_AMPLITUDE );

			if ( animation.lParameters.Count > 1 )
			{
				waveSpeed = ReadParameter( animation.lParameters[ 1 ], WAVE_SPEED );

				if ( animation.lParameters.Count > 2 )
				{
					waveOffset = ReadParameter( animation.lParameters[ 2 ], WAVE_OFFSET );
				}
			}
		}

		Vector3 vec3 = Vector3.up;

		for ( int i = 0; i < textInfo.characterCount; i++ )
		{
			if ( indices.Contains( i ) && textInfo.characterInfo[ i ].isVisible )
			{
				int nMatIndex = textInfo.characterInfo[ i ].materialReferenceIndex;
				int nVertIndex = textInfo.characterInfo[ i ].vertexIndex;

				// A character's quad is four consecutive vertices starting at vertexIndex, in the
				// sub-mesh of its material. All four move by the same amount, so the glyph keeps
				// its shape.
				var v3Vertices = textInfo.meshInfo[ nMatIndex ].vertices;

				float fCos = waveAmplitude * Mathf.Sin( ( Time.time * waveSpeed ) + i * waveOffset );

				v3Vertices[ nVertIndex + 0 ] += vec3 * fCos;
				v3Vertices[ nVertIndex + 1 ] += vec3 * fCos;
				v3Vertices[ nVertIndex + 2 ] += vec3 * fCos;
				v3Vertices[ nVertIndex + 3 ] += vec3 * fCos;
			}
		}

		// Copies the edited vertex arrays into each sub-mesh and uploads them.
		for ( int i = 0; i < textInfo.meshInfo.Length; i++ )
		{
			var meshInfo = textInfo.meshInfo[ i ];
			meshInfo.mesh.vertices = meshInfo.vertices;

            textMeshPro.UpdateGeometry( meshInfo.mesh, i );
		}
	}

    /// <summary>
    /// Single parameter: amplitude. Every frame each covered glyph jumps to a new random offset
    /// within ±amplitude on both axes, and the same offset is applied to all four corners.
    /// </summary>
    private void Shake( TextAnimation animation, List<int> indices, TMP_TextInfo textInfo )
	{
		shakeAmplitude = SHAKE_AMPLITUDE;

		if ( animation.lParameters != null && animation.lParameters.Count > 0 )
		{
			shakeAmplitude = ReadParameter( animation.lParameters[ 0 ], SHAKE_AMPLITUDE );
		}

		for ( int i = 0; i < textInfo.characterCount; i++ )
		{
			if ( indices.Contains( i ) && textInfo.characterInfo[ i ].isVisible )
			{
				int matIndex = textInfo.characterInfo[ i ].materialReferenceIndex;
				int vertIndex = textInfo.characterInfo[ i ].vertexIndex;

				var v3Vertices = textInfo.meshInfo[ matIndex ].vertices;

				var vec3Pos = new Vector3( UnityEngine.Random.Range( -shakeAmplitude, shakeAmplitude ), UnityEngine.Random.Range( -shakeAmplitude, shakeAmplitude ), 0.0f );

				v3Vertices[ vertIndex + 0 ] += vec3Pos;
				v3Vertices[ vertIndex + 1 ] += vec3Pos;
				v3Vertices[ vertIndex + 2 ] += vec3Pos;
				v3Vertices[ vertIndex + 3 ] += vec3Pos;
			}
		}

		for ( var i = 0; i < textInfo.meshInfo.Length; i++ )
		{
			var meshInfo = textInfo.meshInfo[ i ];
			meshInfo.mesh.vertices = meshInfo.vertices;
            textMeshPro.UpdateGeometry( meshInfo.mesh, i );
		}
	}

    /// <summary>
    /// Parameters, in order: amplitude, speed, offset. The factor 0.5·(1 + sin) runs from 0 to 1,
    /// so fScale swings between 0 and the amplitude; with amplitude 3 and sin = 0, each corner
    /// moves 1.5 units. The default negative offset makes the phase decrease with character index.
    /// </summary>
    private void Scale( TextAnimation animation, List<int> indices, TMP_TextInfo textInfo )
	{
		ScaleAmplitude = SCALE_AMPLITUDE;
		ScaleSpeed = SCALE_SPEED;
		ScaleOffset = SCALE_OFFSET;

		if ( animation.lParameters != null && animation.lParameters.Count > 0 )
		{
			ScaleAmplitude = ReadParameter( animation.lParameters[ 0 ], SCALE_AMPLITUDE );

			if ( animation.lParameters.Count > 1 )
			{
				ScaleSpeed = ReadParameter( animation.lParameters[ 1 ], SCALE_SPEED );

				if ( animation.lParameters.Count > 2 )
				{
					ScaleOffset = ReadParameter( animation.lParameters[ 2 ], SCALE_OFFSET );
				}
			}
		}

		for ( int i = 0; i < textInfo.characterCount; i++ )
		{
			if ( indices.Contains( i ) && textInfo.characterInfo[ i ].isVisible )
			{
				int matIndex = textInfo.characterInfo[ i ].materialReferenceIndex;
				int vertIndex = textInfo.characterInfo[ i ].vertexIndex;

				var v3Vertices = textInfo.meshInfo[ matIndex ].vertices;

				// The midpoint of the diagonal between vertices 0 and 2 is the quad's centre. Each
				// corner is then pushed outward along its unit direction from that centre, so
				// every corner moves the same distance whatever the glyph's size.
				var vec3Center = ( v3Vertices[ vertIndex + 0 ] + v3Vertices[ vertIndex + 2 ] ) * 0.5f;

				float fScale = ScaleAmplitude * ( 0.5f * ( 1.0f + Mathf.Sin( Time.time * ScaleSpeed + i * ScaleOffset ) ) );

				v3Vertices[ vertIndex + 0 ] += ( v3Vertices[ vertIndex + 0 ] - vec3Center ).normalized * fScale;
				v3Vertices[ vertIndex + 1 ] += ( v3Vertices[ vertIndex + 1 ] - vec3Center ).normalized * fScale;
				v3Vertices[ vertIndex + 2 ] += ( v3Vertices[ vertIndex + 2 ] - vec3Center ).normalized * fScale;
				v3Vertices[ vertIndex + 3 ] += ( v3Vertices[ vertIndex + 3 ] - vec3Center ).normalized * fScale;
			}
		}

		for ( int i = 0; i < textInfo.meshInfo.Length; i++ )
		{
			var meshInfo = textInfo.meshInfo[ i ];
			meshInfo.mesh.vertices = meshInfo.vertices;
            textMeshPro.UpdateGeometry( meshInfo.mesh, i );
		}
	}

    /// <summary>
    /// Parameters, in order: speed, offset. The shift is computed once per frame with no index
    /// term, so every covered glyph moves in step. The vertex pairs 0/3 and 1/2 move sideways by
    /// sin·offset and cos·offset respectively, so the two edges slide out of phase; the default
    /// offset of 0.02 keeps the motion small.
    /// </summary>
    private void Dance( TextAnimation animation, List<int> indices, TMP_TextInfo textInfo )
	{
		DanceSpeed = DANCE_SPEED;
		DanceOffset = DANCE_OFFSET;

		if ( animation.lParameters != null && animation.lParameters.Count > 0 )
		{
			DanceSpeed = ReadParameter( animation.lParameters[ 0 ], DANCE_SPEED );

			if ( animation.lParameters.Count > 1 )
			{
				DanceOffset = ReadParameter( animation.lParameters[ 1 ], DANCE_OFFSET );
			}
		}

		float _toggle = Mathf.Sin( Time.time * DanceSpeed ) * DanceOffset;
		float _toggle2 = Mathf.Cos( Time.time * DanceSpeed ) * DanceOffset;

		for ( int i = 0; i < textInfo.characterCount; i++ )
		{
			if ( indices.Contains( i ) && textInfo.characterInfo[ i ].isVisible )
			{
				int matIndex = textInfo.characterInfo[ i ].materialReferenceIndex;
				int vertIndex = textInfo.characterInfo[ i ].vertexIndex;

				var v3Vertices = textInfo.meshInfo[ matIndex ].vertices;

				v3Vertices[ vertIndex + 0 ] += Vector3.right * _toggle;
				v3Vertices[ vertIndex + 1 ] += Vector3.right * _toggle2;
				v3Vertices[ vertIndex + 2 ] += Vector3.right * _toggle2;
				v3Vertices[ vertIndex + 3 ] += Vector3.right * _toggle;

			}
		}

		for ( int i = 0; i < textInfo.meshInfo.Length; i++ )
		{
			var meshInfo = textInfo.meshInfo[ i ];
			meshInfo.mesh.vertices = meshInfo.vertices;
            textMeshPro.UpdateGeometry( meshInfo.mesh, i );
		}
	}
}
}
