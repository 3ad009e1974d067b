// Replaces SdlDotNet's Graphics.Video, VideoResizeEventArgs and Font: the SDL 1.2 window with an OpenGL context,
// through Tao.Sdl, with the members the project calls.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Tao.Sdl;

namespace SdlDotNet.Graphics
{
	public static class Video
	{
		/// <summary>The window's surface (not to be disposed).</summary>
		public static Surface Screen
		{
			get { return new Surface(Sdl.SDL_GetVideoSurface(), false); }
		}

		public static void SetVideoMode(int width, int height, int bitsPerPixel, bool resizable, bool openGL, bool fullScreen, bool hardwareSurface, bool frame)
		{
			Sdl.SDL_GL_SetAttribute(Sdl.SDL_GL_DOUBLEBUFFER, 1);
			Sdl.SDL_GL_SetAttribute(Sdl.SDL_GL_DEPTH_SIZE, 24);
			int flags = (resizable ? Sdl.SDL_RESIZABLE : 0) | (openGL ? Sdl.SDL_OPENGL : 0) | (fullScreen ? Sdl.SDL_FULLSCREEN : 0)
				| (hardwareSurface ? Sdl.SDL_HWSURFACE : 0) | (frame ? 0 : Sdl.SDL_NOFRAME);
			if (Sdl.SDL_SetVideoMode(width, height, bitsPerPixel, flags) == IntPtr.Zero)
			{
				throw new InvalidOperationException(Sdl.SDL_GetError());
			}
		}

		/// <summary>The fullscreen OpenGL modes, largest first; none when SDL lists none.</summary>
		public static Size[] ListModes()
		{
			Sdl.SDL_Rect[] modes = Sdl.SDL_ListModes(IntPtr.Zero, Sdl.SDL_FULLSCREEN | Sdl.SDL_OPENGL);
			Size[] sizes = new Size[modes == null ? 0 : modes.Length];
			for (int i = 0; i < sizes.Length; i++)
			{
				sizes[i] = new Size(modes[i].w, modes[i].h);
			}
			return sizes;
		}

		public static string WindowCaption
		{
			set { Sdl.SDL_WM_SetCaption(value, value); }
		}

		public static void GLSwapBuffers()
		{
			Sdl.SDL_GL_SwapBuffers();
		}

		[DllImport("libSDL-1.2.so.0")]
		static extern int SDL_GetWMInfo(byte[] info);

		/// <summary>The X11 window (Tao's SDL_SysWMinfo has no window field): version at 0, window after the display pointer.</summary>
		public static IntPtr WindowHandle
		{
			get
			{
				byte[] info = new byte[64];
				Sdl.SDL_version v = Sdl.SDL_VERSION();
				info[0] = v.major; info[1] = v.minor; info[2] = v.patch;
				if (SDL_GetWMInfo(info) != 1)
				{
					return IntPtr.Zero;
				}
				return IntPtr.Size == 8 ? new IntPtr(BitConverter.ToInt64(info, 16)) : new IntPtr(BitConverter.ToInt32(info, 8));
			}
		}
	}

	public class VideoResizeEventArgs : EventArgs
	{
		public VideoResizeEventArgs(int width, int height)
		{
			Width = width;
			Height = height;
		}

		public int Width { get; private set; }
		public int Height { get; private set; }
	}

	/// <summary>Named by an alias only; nothing draws with it.</summary>
	public class Font
	{
	}
}
