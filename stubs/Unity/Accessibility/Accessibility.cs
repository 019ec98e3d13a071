// Stand-in for UnityEngine.Accessibility (Unity engine): the role and state flags of accessibility nodes.
using System;

namespace UnityEngine.Accessibility
{
	public enum AccessibilityRole { None = 0, Button = 1, Image = 2, StaticText = 3, SearchField = 4, KeyboardKey = 5, Header = 6, TabBar = 7, Slider = 8, Toggle = 9, Container = 10, TextField = 11, Dropdown = 12, TabButton = 13, ScrollView = 14 }

	[Flags]
	public enum AccessibilityState { None = 0, Disabled = 1, Selected = 2, Expanded = 4, Active = 8 }
}
