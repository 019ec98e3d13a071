using UnityEngine;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// Test tool, shows the memory held by the managed heap, read once a second.
    /// </summary>
    public sealed class GCMemory : MonoBehaviour
    {
        public GUISkin m_skin = null;
        public Rect m_rectGui = new Rect(5f, 5f, 150f, 20f);

        private string m_memLabel = string.Empty;
        private float m_fNextRead;

        private void Update()
        {
            if (Time.unscaledTime < m_fNextRead)
                return;
            m_fNextRead = Time.unscaledTime + 1f;
            m_memLabel = "GC " + (System.GC.GetTotalMemory(false) / (1024f * 1024f)).ToString("F1") + " MB";
        }

        private void OnGUI()
        {
            if (m_skin != null)
                GUI.skin = m_skin;
            GUI.Label(m_rectGui, m_memLabel, GUI.skin.box);
        }
    }
}
