using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.UI;
using App.Guides;
using App.Managers;

namespace App.Menus
{
	/// <summary>
	/// Opens <see cref="MenuReflectivePrefs"/> (the reflective-time preferences editor) from the widget,
	/// and doubles as a guide anchor so the onboarding guide can spotlight it.
	/// </summary>
	[RequireComponent(typeof(Button))]
	public class OpenReflectivePrefsButton : MonoBehaviour
	{
		Button _button;

		void Awake()
		{
			_button = GetComponent<Button>();
			if (_button != null)
				_button.onClick.AddListener(OnClicked);
			// Registered under this name pair so the guide can find and spotlight the button.
			GuideAnchors.RegisterAs(this, "MenuWidgetReflexiveTime", "Prefs", _button);
		}

		void OnDestroy()
		{
			if (_button != null)
				_button.onClick.RemoveListener(OnClicked);
		}

		void OnClicked()
		{
			// Does nothing when the app manager or its menu manager isn't available yet.
			if (AppManager.instance == null || AppManager.instance.menuManager == null) return;
			// The preferences menu is created fresh on each click and opened with no argument.
			var menu = AppManager.instance.menuManager.CreateMenu(MenuId.MenuReflectivePrefs);
			if (menu == null) return;
			menu.Open(null);
		}
	}
}
