// Stand-in for the Input System package (UnityEngine.InputSystem and its Controls, EnhancedTouch, Utilities, LowLevel
// namespaces): the device and control types the code reads. No device is connected here, so every `current` is null
// and there are no active touches.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
	public enum Key
	{
		None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9, Backslash = 10, LeftBracket = 11, RightBracket = 12,
		Minus = 13, Equals = 14, A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27, N = 28, O = 29, P = 30, Q = 31,
		R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40, Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47,
		Digit8 = 48, Digit9 = 49, Digit0 = 50, LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, LeftCtrl = 55, RightCtrl = 56, LeftMeta = 57, RightMeta = 58,
		ContextMenu = 59, Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65, PageDown = 66, PageUp = 67, Home = 68, End = 69,
		Insert = 70, Delete = 71, CapsLock = 72, NumLock = 73, PrintScreen = 74, ScrollLock = 75, Pause = 76, NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79,
		NumpadPlus = 80, NumpadMinus = 81, NumpadPeriod = 82, NumpadEquals = 83, Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87, Numpad4 = 88, Numpad5 = 89,
		Numpad6 = 90, Numpad7 = 91, Numpad8 = 92, Numpad9 = 93, F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105
	}

	public abstract class InputControl
	{
		public string name { get; internal set; } = "";
		public override string ToString() => name;
	}

	public abstract class InputControl<TValue> : InputControl where TValue : struct
	{
		internal TValue m_Value;
		public TValue ReadValue() => m_Value;
	}

	public class InputDevice : InputControl { }

	public class Pointer : InputDevice
	{
		public static Pointer current { get; internal set; }
		public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
		public Controls.ButtonControl press { get; } = new Controls.ButtonControl();
	}

	public class Mouse : Pointer
	{
		public static new Mouse current { get; internal set; }
		public Controls.DeltaControl scroll { get; } = new Controls.DeltaControl();
	}

	public class Touchscreen : Pointer
	{
		public static new Touchscreen current { get; internal set; }
		/// <summary>
		/// Always empty here, whereas a real Touchscreen carries a fixed set of touch controls.
		/// </summary>
		public Utilities.ReadOnlyArray<Controls.TouchControl> touches { get; } = new Utilities.ReadOnlyArray<Controls.TouchControl>(new Controls.TouchControl[0]);
	}

	public class Keyboard : InputDevice
	{
		readonly Dictionary<Key, Controls.KeyControl> m_Keys = new Dictionary<Key, Controls.KeyControl>();
		public static Keyboard current { get; internal set; }
		public Controls.KeyControl this[Key key] { get { if (!m_Keys.TryGetValue(key, out var k)) m_Keys[key] = k = new Controls.KeyControl { keyCode = key, name = key.ToString() }; return k; } }
		/// <summary>
		/// A separate control, never pressed by this[Key.LeftCtrl] or this[Key.RightCtrl]. In the
		/// package, ctrlKey is pressed whenever either Ctrl key is.
		/// </summary>
		public Controls.ButtonControl ctrlKey { get; } = new Controls.ButtonControl();
		public Controls.KeyControl escapeKey => this[Key.Escape];
		public Controls.KeyControl equalsKey => this[Key.Equals];
		public Controls.KeyControl minusKey => this[Key.Minus];
		public Controls.KeyControl numpadPlusKey => this[Key.NumpadPlus];
		public Controls.KeyControl numpadMinusKey => this[Key.NumpadMinus];
	}
}

namespace UnityEngine.InputSystem.Controls
{
	public class AxisControl : InputControl<float> { }

	public class ButtonControl : AxisControl
	{
		internal int m_PressedFrame = -1, m_ReleasedFrame = -1;
		public bool isPressed => m_Value >= 0.5f;
		public bool wasPressedThisFrame => m_PressedFrame == Time.frameCount;
		public bool wasReleasedThisFrame => m_ReleasedFrame == Time.frameCount;
	}

	public class KeyControl : ButtonControl
	{
		public Key keyCode { get; internal set; }
	}

	public class Vector2Control : InputControl<Vector2> { }

	public class DeltaControl : Vector2Control { }

	public class TouchPressControl : ButtonControl { }

	public class TouchControl : InputControl<LowLevel.TouchState>
	{
		public TouchPressControl press { get; set; } = new TouchPressControl();
	}
}

namespace UnityEngine.InputSystem.LowLevel
{
	public struct TouchState
	{
		public Vector2 position;
		public Vector2 delta;
	}
}

namespace UnityEngine.InputSystem.Utilities
{
	public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
	{
		readonly TValue[] m_Array;
		public ReadOnlyArray(TValue[] array) { m_Array = array; }
		public int Count => m_Array?.Length ?? 0;
		public TValue this[int index] => m_Array[index];
		public Enumerator GetEnumerator() => new Enumerator(m_Array);
		IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public struct Enumerator : IEnumerator<TValue>
		{
			readonly TValue[] m_Array;
			int m_Index;
			internal Enumerator(TValue[] array) { m_Array = array; m_Index = -1; }
			public bool MoveNext() => ++m_Index < (m_Array?.Length ?? 0);
			public void Reset() { m_Index = -1; }
			public TValue Current => m_Array[m_Index];
			object IEnumerator.Current => Current;
			public void Dispose() { }
		}
	}
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
	public static class EnhancedTouchSupport
	{
		public static bool enabled { get; private set; }
		/// <summary>
		/// A single Disable turns support off however many Enable calls came before. The package
		/// counts Enable calls and stays enabled until each one is matched by a Disable.
		/// </summary>
		public static void Enable() => enabled = true;
		public static void Disable() => enabled = false;
	}

	public struct Touch
	{
		public Vector2 screenPosition { get; internal set; }
		/// Requires EnhancedTouchSupport.Enable(), as in the package.
		public static Utilities.ReadOnlyArray<Touch> activeTouches
		{
			get
			{
				if (!EnhancedTouchSupport.enabled) throw new InvalidOperationException("EnhancedTouch API is not enabled; call EnhancedTouchSupport.Enable()");
				return new Utilities.ReadOnlyArray<Touch>(new Touch[0]);
			}
		}
	}

	public class TouchSimulation : MonoBehaviour
	{
		/// <summary>
		/// Does nothing here. The package's TouchSimulation adds a simulated touchscreen fed from
		/// mouse and pen input.
		/// </summary>
		public static void Enable() { }
		public static void Disable() { }
	}
}
