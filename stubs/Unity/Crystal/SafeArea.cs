// Stand-in for Crystal.SafeArea (Safe Area Helper, Crystal Pug): fits its RectTransform's anchors to
// Screen.safeArea, and again whenever the safe area or the screen size changes.
using UnityEngine;

namespace Crystal
{
	public class SafeArea : MonoBehaviour
	{
		private Rect _lastSafeArea = new Rect(0, 0, 0, 0);
		private Vector2Int _lastScreen;

		private void Awake() => Refresh();
		private void Update() => Refresh();

		private void Refresh()
		{
			Rect area = Screen.safeArea;
			var screen = new Vector2Int(Screen.width, Screen.height);
			if (area == _lastSafeArea && screen == _lastScreen) return;
			_lastSafeArea = area;
			_lastScreen = screen;
			var rt = transform as RectTransform;
			if (rt == null || screen.x <= 0 || screen.y <= 0) return;
			rt.anchorMin = new Vector2(area.x / screen.x, area.y / screen.y);
			rt.anchorMax = new Vector2((area.x + area.width) / screen.x, (area.y + area.height) / screen.y);
		}
	}
}
