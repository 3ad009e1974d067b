// Replaces SdlDotNet's Graphics.Surface: an SDL 1.2 surface, through Tao.Sdl, with the members the project calls.
// Tao's SDL_Surface struct has the 32-bit layout, so the fields are read here at their offsets for the running
// pointer size. Loaded images and new surfaces are 32-bit ARGB (bytes B, G, R, A), as GL_BGRA and Bitmap read them,
// and their blits copy the alpha channel rather than blend it.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Tao.Sdl;

namespace SdlDotNet.Graphics
{
	public class Surface : IDisposable
	{
		static readonly int PtrSize = IntPtr.Size;

		// every loaded image is converted to this 1x1 surface's pixel format
		static readonly IntPtr sArgb = Create(1, 1, 32);

		IntPtr mHandle;
		bool mOwned;
		bool mTransparent;
		Color mTransparentColor;

		public Surface(string file)
		{
			IntPtr image = SdlImage.IMG_Load(file);
			if (image == IntPtr.Zero)
			{
				throw new System.IO.FileNotFoundException(Sdl.SDL_GetError(), file);
			}
			mHandle = Convert(image);
			mOwned = true;
			Sdl.SDL_FreeSurface(image);
		}

		public Surface(int width, int height) : this(width, height, 32)
		{
		}

		public Surface(int width, int height, int bitsPerPixel) : this(Create(width, height, bitsPerPixel), true)
		{
		}

		internal Surface(IntPtr handle, bool owned)
		{
			mHandle = handle;
			mOwned = owned;
		}

		static IntPtr Create(int width, int height, int bitsPerPixel)
		{
			bool argb = bitsPerPixel == 32;
			IntPtr s = Sdl.SDL_CreateRGBSurface(Sdl.SDL_SWSURFACE, width, height, bitsPerPixel,
				argb ? 0x00FF0000u : 0, argb ? 0x0000FF00u : 0, argb ? 0x000000FFu : 0, argb ? 0xFF000000u : 0);
			if (s == IntPtr.Zero)
			{
				throw new OutOfMemoryException(Sdl.SDL_GetError());
			}
			Sdl.SDL_SetAlpha(s, 0, 255);
			return s;
		}

		static IntPtr Convert(IntPtr source)
		{
			IntPtr s = Sdl.SDL_ConvertSurface(source, Marshal.ReadIntPtr(sArgb, PtrSize), Sdl.SDL_SWSURFACE);
			Sdl.SDL_SetAlpha(s, 0, 255);
			return s;
		}

		public IntPtr Handle { get { return mHandle; } }
		IntPtr Format { get { return Marshal.ReadIntPtr(mHandle, PtrSize); } }
		public int Width { get { return Marshal.ReadInt32(mHandle, 2 * PtrSize); } }
		public int Height { get { return Marshal.ReadInt32(mHandle, 2 * PtrSize + 4); } }
		int Pitch { get { return (ushort)Marshal.ReadInt16(mHandle, 2 * PtrSize + 8); } }
		public IntPtr Pixels { get { return Marshal.ReadIntPtr(mHandle, 3 * PtrSize + 8); } }
		public Rectangle Rectangle { get { return new Rectangle(0, 0, Width, Height); } }

		/// <summary>A new Bitmap holding a copy of the pixels.</summary>
		public Bitmap Bitmap
		{
			get
			{
				Bitmap bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
				BitmapData data = bitmap.LockBits(Rectangle, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
				for (int y = 0; y < Height; y++)
				{
					CopyRow(this, y, data.Scan0 + y * data.Stride);
				}
				bitmap.UnlockBits(data);
				return bitmap;
			}
		}

		static unsafe void CopyRow(Surface from, int y, IntPtr to)
		{
			long n = from.Width * 4;
			Buffer.MemoryCopy((void*)(from.Pixels + y * from.Pitch), (void*)to, n, n);
		}

		public bool Transparent
		{
			set { mTransparent = value; SetColorKey(); }
		}

		public Color TransparentColor
		{
			set { mTransparentColor = value; SetColorKey(); }
		}

		void SetColorKey()
		{
			Sdl.SDL_SetColorKey(mHandle, mTransparent ? Sdl.SDL_SRCCOLORKEY : 0, Map(mTransparentColor));
		}

		int Map(Color c)
		{
			return Sdl.SDL_MapRGBA(Format, c.R, c.G, c.B, c.A);
		}

		static Sdl.SDL_Rect ToSdl(Rectangle r)
		{
			return new Sdl.SDL_Rect((short)r.X, (short)r.Y, (short)r.Width, (short)r.Height);
		}

		public void Lock()
		{
			Sdl.SDL_LockSurface(mHandle);
		}

		public void Unlock()
		{
			Sdl.SDL_UnlockSurface(mHandle);
		}

		public void Dispose()
		{
			if (mOwned && mHandle != IntPtr.Zero)
			{
				Sdl.SDL_FreeSurface(mHandle);
			}
			mHandle = IntPtr.Zero;
		}

		public Surface CreateFlippedVerticalSurface()
		{
			Surface flipped = new Surface(Width, Height);
			for (int y = 0; y < Height; y++)
			{
				CopyRow(this, y, flipped.Pixels + (Height - 1 - y) * flipped.Pitch);
			}
			return flipped;
		}

		/// <summary>A 32-bit ARGB copy of the same size.</summary>
		public Surface CreateResizedSurface()
		{
			return new Surface(Convert(mHandle), true);
		}

		public void Blit(Surface source, Point destinationPosition, Rectangle sourceRectangle)
		{
			Blit(source, new Rectangle(destinationPosition, sourceRectangle.Size), sourceRectangle);
		}

		public void Blit(Surface source, Rectangle destinationRectangle, Rectangle sourceRectangle)
		{
			Sdl.SDL_Rect s = ToSdl(sourceRectangle);
			Sdl.SDL_Rect d = ToSdl(destinationRectangle);
			Sdl.SDL_BlitSurface(source.mHandle, ref s, mHandle, ref d);
		}

		public void Fill(Color color)
		{
			Fill(Rectangle, color);
		}

		public void Fill(Rectangle rectangle, Color color)
		{
			Sdl.SDL_Rect r = ToSdl(rectangle);
			Sdl.SDL_FillRect(mHandle, ref r, Map(color));
		}

		// The pixel accessors below read and write 32-bit ARGB surfaces.
		public Color GetPixel(Point point)
		{
			return Color.FromArgb(Marshal.ReadInt32(Pixels, point.Y * Pitch + point.X * 4));
		}

		/// <summary>The colours of the rectangle, indexed [x, y].</summary>
		public Color[,] GetColors(Rectangle rectangle)
		{
			Color[,] colors = new Color[rectangle.Width, rectangle.Height];
			for (int x = 0; x < rectangle.Width; x++)
			{
				for (int y = 0; y < rectangle.Height; y++)
				{
					colors[x, y] = GetPixel(new Point(rectangle.X + x, rectangle.Y + y));
				}
			}
			return colors;
		}

		/// <summary>Writes colors, indexed [x, y], with [0, 0] at point.</summary>
		public void SetPixels(Point point, Color[,] colors)
		{
			IntPtr pixels = Pixels;
			int pitch = Pitch;
			for (int x = 0; x < colors.GetLength(0); x++)
			{
				for (int y = 0; y < colors.GetLength(1); y++)
				{
					Marshal.WriteInt32(pixels, (point.Y + y) * pitch + (point.X + x) * 4, colors[x, y].ToArgb());
				}
			}
		}
	}
}
