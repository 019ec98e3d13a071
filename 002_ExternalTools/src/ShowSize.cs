using ExternalTools.Common.Tools;
using UnityEngine;

/// <summary>
/// Test tool, show the screen width and height
/// </summary>
public sealed class ShowSize : MonoBehaviour
{
    public GUISkin m_skin = null;

    /// <summary>
    /// The default rectangle sits 150 pixels from the right edge, using the screen width at the
    /// time the component is created.
    /// </summary>
    public Rect m_rectGui = new Rect(Screen.width - 150f, 5f, 150, 20f);

    private string m_sizeLabel;

    /// <summary>
    /// Gets the size screen
    /// </summary>
	void Start ()
    {
		// The label is built once, so later resolution or DPI changes are not reflected.
		m_sizeLabel = Screen.width.ToString() + "x" + Screen.height.ToString() + " - DPI " + GlobalTools.GetDPI().ToString();

	}

    // Draw the test panel in game
    void OnGUI ()
    {
       
        if(m_skin != null)
       {
          // Assigning GUI.skin affects every later IMGUI call in this frame, not just this label.
          GUI.skin = m_skin;
       }

        GUIStyle currentStyle = GUI.skin.box;
        GUI.Label(m_rectGui, m_sizeLabel, currentStyle);

    }
}
