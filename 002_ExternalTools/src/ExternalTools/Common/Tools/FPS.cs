/*
 * Counts frames and unscaled time, and each half second turns them into an average frame rate
 * label that OnGUI draws at m_rectGui.
 */
using UnityEngine;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// Test tool, shows the frames per second, measured over half a second of real time.
    /// </summary>
    public sealed class FPS : MonoBehaviour
    {
        public GUISkin m_skin = null;
        public Rect m_rectGui = new Rect(5f, 5f, 150f, 20f);

        private string m_fpsLabel = string.Empty;
        private int m_nFrames;
        private float m_fElapsed;

        private void Update()
        {
            m_nFrames++;
            // Unscaled time ignores Time.timeScale, so pausing or slowing the game does not skew
            // the rate.
            m_fElapsed += Time.unscaledDeltaTime;
            if (m_fElapsed >= 0.5f)
            {
                // E.g. 31 frames over 0.52 s shows 59.6 FPS.
                m_fpsLabel = (m_nFrames / m_fElapsed).ToString("F1") + " FPS";
                m_nFrames = 0;
                m_fElapsed = 0f;
            }
        }

        private void OnGUI()
        {
            if (m_skin != null)
                GUI.skin = m_skin;
            GUI.Label(m_rectGui, m_fpsLabel, GUI.skin.box);
        }
    }
}
