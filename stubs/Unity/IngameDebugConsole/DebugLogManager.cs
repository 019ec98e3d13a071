// Stand-in for IngameDebugConsole (yasirkula): the console manager and its popup. No console window is drawn;
// the popup shows and hides its GameObject.
using UnityEngine;

namespace IngameDebugConsole
{
	public class DebugLogPopup : MonoBehaviour
	{
		public bool IsVisible { get; private set; }
		public void Show() { IsVisible = true; gameObject.SetActive(true); }
		public void Hide() { IsVisible = false; gameObject.SetActive(false); }
	}

	public class DebugLogManager : MonoBehaviour
	{
		[SerializeField] private DebugLogPopup popupManager;
		public DebugLogPopup PopupManager => popupManager;
		public bool IsLogWindowVisible { get; private set; }
		public void ShowPopup() { IsLogWindowVisible = false; if (popupManager != null) popupManager.Show(); }
	}
}
