namespace ExternalTools.Common.Version {
	using UnityEngine;
	
	/* Standard version display */
	public sealed class ShowVersion : MonoBehaviour {
		public GUISkin m_skin;
		public Rect m_rectGui;
		// Buffers
		private string m_versionLabel;
		// Init
		private void Start() {
			// Read once; a version written later shows only on a new instance.
			m_versionLabel = Version.GetVersion();
			// Default placement uses the screen size, which is only readable at runtime.
			if(m_rectGui == default(Rect)) m_rectGui = new Rect(Screen.width-150, 5, 150, 20);
		}
		// GUI render
		private void OnGUI() {
			// A null skin keeps whatever skin is current.
			if(m_skin != null) GUI.skin = m_skin;
			GUIStyle styleToUse = GUI.skin.box;
			GUI.Label(m_rectGui, m_versionLabel, styleToUse);
		}
	}
}
