// Replaces SdlDotNet's Core.Events, TickEventArgs and QuitEventArgs: the SDL 1.2 event loop, through Tao.Sdl,
// with the members the project calls, and the mouse-button event the engine's mouse recorder reads the wheel from.
using System;
using SdlDotNet.Graphics;
using SdlDotNet.Input;
using Tao.Sdl;

namespace SdlDotNet.Core
{
	public static class Events
	{
		static bool sQuit;

		public static event EventHandler<QuitEventArgs> Quit;
		public static event EventHandler<TickEventArgs> Tick;
		public static event EventHandler<VideoResizeEventArgs> VideoResize;
		public static event EventHandler<KeyboardEventArgs> KeyboardDown;
		public static event EventHandler<KeyboardEventArgs> KeyboardUp;
		public static event EventHandler<MouseButtonEventArgs> MouseButtonDown;

		/// <summary>The frame rate the loop holds to.</summary>
		public static int TargetFps { get; set; } = 60;

		public static int Fps
		{
			set { TargetFps = value; }
		}

		/// <summary>Makes Run return once the current pass of the loop is done.</summary>
		public static void QuitApplication()
		{
			sQuit = true;
		}

		/// <summary>
		/// Hands on the pending events, then ticks, then waits out the rest of the frame; until QuitApplication.
		/// </summary>
		public static void Run()
		{
			int last = Sdl.SDL_GetTicks();
			int second = last;
			int frames = 0;
			int fps = 0;
			while (!sQuit)
			{
				Sdl.SDL_Event e;
				while (!sQuit && Sdl.SDL_PollEvent(out e) != 0)
				{
					switch (e.type)
					{
						case Sdl.SDL_QUIT:
							Quit?.Invoke(null, new QuitEventArgs());
							break;
						case Sdl.SDL_VIDEORESIZE:
							VideoResize?.Invoke(null, new VideoResizeEventArgs(e.resize.w, e.resize.h));
							break;
						case Sdl.SDL_KEYDOWN:
							KeyboardDown?.Invoke(null, new KeyboardEventArgs((Key)e.key.keysym.sym, (char)e.key.keysym.unicode));
							break;
						case Sdl.SDL_KEYUP:
							KeyboardUp?.Invoke(null, new KeyboardEventArgs((Key)e.key.keysym.sym, (char)e.key.keysym.unicode));
							break;
						case Sdl.SDL_MOUSEBUTTONDOWN:
							MouseButtonDown?.Invoke(null, new MouseButtonEventArgs(e.button.button));
							break;
					}
				}
				if (sQuit)
				{
					break;
				}
				// The window system's other messages: Windows Forms serves the clipboard's requests from here.
				System.Windows.Forms.Application.DoEvents();

				int now = Sdl.SDL_GetTicks();
				frames++;
				if (now - second >= 1000)
				{
					fps = frames;
					frames = 0;
					second = now;
				}
				Tick?.Invoke(null, new TickEventArgs((now - last) / 1000f, fps));
				last = now;

				int wait = 1000 / TargetFps - (Sdl.SDL_GetTicks() - now);
				if (wait > 0)
				{
					Sdl.SDL_Delay(wait);
				}
			}
			Sdl.SDL_Quit();
		}
	}

	public class TickEventArgs : EventArgs
	{
		public TickEventArgs(float secondsElapsed, int fps)
		{
			SecondsElapsed = secondsElapsed;
			Fps = fps;
		}

		/// <summary>Seconds since the previous tick.</summary>
		public float SecondsElapsed { get; private set; }

		/// <summary>Ticks counted in the last whole second.</summary>
		public int Fps { get; private set; }
	}

	public class QuitEventArgs : EventArgs
	{
	}
}
