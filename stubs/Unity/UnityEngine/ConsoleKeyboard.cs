// Stand-in for the device's keyboard (Unity engine, Input System): the console of the running program. Keys typed
// there reach Input.inputString and Keyboard.current on the next frame; Escape presses Keyboard.escapeKey. With no
// console, nothing is typed.
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using UnityEngine.InputSystem;

namespace UnityEngine
{
	internal static class ConsoleKeyboard
	{
		const char Escape = '\u001b';
		static readonly ConcurrentQueue<char> s_Queue = new ConcurrentQueue<char>();
		static Thread s_Reader;
		static Key s_Down;
		internal static string s_Typed = "";

		/// Starts reading the console, once: key by key from a terminal, else what its input stream holds.
		internal static void Attach()
		{
			if (s_Reader != null) return;
			s_Reader = new Thread(() =>
			{
				try
				{
					if (Console.IsInputRedirected)
						for (int c; (c = Console.In.Read()) >= 0;) s_Queue.Enqueue((char)c);
					else
						for (; ; ) { ConsoleKeyInfo k = Console.ReadKey(true); s_Queue.Enqueue(k.Key == ConsoleKey.Escape ? Escape : k.Key == ConsoleKey.Enter ? '\n' : k.KeyChar); }
				}
				catch (InvalidOperationException) { } // no console
				catch (System.IO.IOException) { }
			}) { IsBackground = true, Name = "Console keyboard" };
			s_Reader.Start();
		}

		/// Keys as the console gives them (Escape as U+001B), for the next frame.
		internal static void Type(string keys) { foreach (char c in keys) s_Queue.Enqueue(c); }

		/// At the start of a frame: what was typed since the last one, and the key pressed this frame.
		internal static void Poll()
		{
			if (s_Down != Key.None) { var k = Keyboard.current[s_Down]; k.m_Value = 0f; k.m_ReleasedFrame = Time.frameCount; s_Down = Key.None; }
			if (s_Queue.IsEmpty) { s_Typed = ""; return; }
			if (Keyboard.current == null) Keyboard.current = new Keyboard();
			var typed = new StringBuilder();
			while (s_Queue.TryDequeue(out char c))
				if (c == Escape) s_Down = Key.Escape;
				else typed.Append(c);
			s_Typed = typed.ToString();
			if (s_Down != Key.None) { var k = Keyboard.current[s_Down]; k.m_Value = 1f; k.m_PressedFrame = Time.frameCount; }
		}
	}
}
