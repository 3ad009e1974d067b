using System;
using System.IO;
using Tao.Sdl;

namespace Jalromex.Core
{
	/// <summary>
	/// The base of every game: starts SDL's video, so video modes can be listed, and makes the game's
	/// data folder the current directory before the game's own constructor loads anything.
	/// </summary>
	public abstract class Program
	{
		public delegate void OnVideoResizeEvent();

		/// <summary>
		/// Called after every video mode change, once the viewport and caption are set.
		/// </summary>
		public static OnVideoResizeEvent OnVideoResize;

		/// <summary>
		/// A file, relative to the data folder, that only the data folder holds.
		/// </summary>
		public abstract string KnownResourceFilename { get; }

		protected Program()
		{
			Sdl.SDL_Init(Sdl.SDL_INIT_VIDEO);

			// The data folder is the current directory or the nearest folder above the exe's
			// that holds the known resource; if none does, the current directory is kept.
			if (File.Exists(KnownResourceFilename))
			{
				return;
			}
			for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
			{
				if (File.Exists(Path.Combine(dir.FullName, KnownResourceFilename)))
				{
					Directory.SetCurrentDirectory(dir.FullName);
					return;
				}
			}
		}
	}
}
