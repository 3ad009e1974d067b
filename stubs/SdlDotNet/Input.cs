// Replaces SdlDotNet's Input namespace: Key (SDL 1.2 key codes), Keyboard, KeyModifier, KeyboardEventArgs, Mouse and
// MouseButtonEventArgs, through Tao.Sdl, with the members the project calls.
using System;
using System.Drawing;
using Tao.Sdl;

namespace SdlDotNet.Input
{
	/// <summary>SDL 1.2 key codes (printable keys are their lower-case ASCII codes).</summary>
	public enum Key
	{
		Unknown = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
		Comma = 44, Minus = 45, Period = 46, Slash = 47,
		Zero = 48, One, Two, Three, Four, Five, Six, Seven, Eight, Nine,
		Semicolon = 59, Equals = 61, LeftBracket = 91, RightBracket = 93, BackQuote = 96,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Delete = 127,
		Keypad0 = 256, Keypad1, Keypad2, Keypad4 = 260, Keypad5, Keypad7 = 263, Keypad8,
		UpArrow = 273, DownArrow, RightArrow, LeftArrow, Home = 278, End, PageUp, PageDown,
		F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightMeta, LeftMeta,
		LastKey = 323
	}

	/// <summary>SDL 1.2 modifier flags.</summary>
	[Flags]
	public enum KeyModifier
	{
		LeftShift = 1, RightShift = 2, LeftControl = 64, RightControl = 128,
		LeftAlt = 256, RightAlt = 512, LeftMeta = 1024, RightMeta = 2048
	}

	public static class Keyboard
	{
		/// <summary>Whether key events carry the typed character.</summary>
		public static bool UnicodeEnabled
		{
			set { Sdl.SDL_EnableUNICODE(value ? 1 : 0); }
		}

		public static KeyModifier ModifierKeyState
		{
			get { return (KeyModifier)Sdl.SDL_GetModState(); }
		}

		/// <summary>SDL's name of the key: the character itself for printable keys.</summary>
		public static string KeyboardCharacter(Key key)
		{
			return Sdl.SDL_GetKeyName((int)key);
		}
	}

	public class KeyboardEventArgs : EventArgs
	{
		public KeyboardEventArgs(Key key, char unicodeCharacter)
		{
			Key = key;
			UnicodeCharacter = unicodeCharacter;
		}

		public Key Key { get; private set; }
		public char UnicodeCharacter { get; private set; }
	}

	public static class Mouse
	{
		public static Point MousePosition
		{
			get
			{
				int x, y;
				Sdl.SDL_GetMouseState(out x, out y);
				return new Point(x, y);
			}
		}

		/// <summary>The movement since the last read (each read resets it).</summary>
		public static Point MousePositionChange
		{
			get
			{
				int x, y;
				Sdl.SDL_GetRelativeMouseState(out x, out y);
				return new Point(x, y);
			}
		}

		public static bool ShowCursor
		{
			set { Sdl.SDL_ShowCursor(value ? Sdl.SDL_ENABLE : Sdl.SDL_DISABLE); }
		}
	}

	public class MouseButtonEventArgs : EventArgs
	{
		public MouseButtonEventArgs(byte button)
		{
			Button = button;
		}

		/// <summary>SDL's button number: 1 left, 2 middle, 3 right, 4 wheel up, 5 wheel down.</summary>
		public byte Button { get; private set; }
	}
}
