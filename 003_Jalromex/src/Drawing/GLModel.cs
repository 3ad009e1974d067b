/*
 * Draws a model made of triangle submeshes, either directly or through a compiled OpenGL display
 * list. Nothing is drawn until a loader fills mSubmeshes and sets mInitialised.
 */
using System;
using Jalromex.Maths;
using Jalromex.Core;
using Tao.OpenGl;
using Jalromex.Drawing.Primitives;

namespace Jalromex.Drawing
{
	public class GLModel
	{
		protected bool mUsingDisplayLists = true;
		protected int mList = -1;
		protected GLTriangleMesh[] mSubmeshes;
		protected ModelMaterialData mMaterialData = new ModelMaterialData();
		protected bool mInitialised = false;

		public virtual bool LoadObj(string file)
		{
			return false;
		}

		/// <summary>
		/// The name needs a slash or backslash: models/car.obj gives models\ ; with neither,
		/// Substring gets -1 and throws.
		/// </summary>
		protected static string ExtractPathFromFilename(string file)
		{
			char[] chars = { '/', '\\' };
			string path = file.Substring(0, file.LastIndexOfAny(chars));
			path += '\\';
			return path;
		}

		public void OnVideoResize()
		{
			if (mUsingDisplayLists)
			{
				BuildDisplayList();
			}
		}

		public void BuildDisplayList()
		{
			// -1 means no list yet; an existing list is deleted before its replacement is
			// compiled.
			if (mList != -1)
			{
				Gl.glDeleteLists(mList, 1);
			}

			mList = Gl.glGenLists(1);
			Gl.glNewList(mList, Gl.GL_COMPILE);
			GLDraw();
			Gl.glEndList();
		}

		void ReleaseVBOs()
		{
			//not yet supported
		}

		public void Draw(float rotation, Vector3f position)
		{
			// Translation sits inside the rotation, so the model is moved by position and then
			// turned about Z through the origin.
			Gl.glPushMatrix();
			Gl.glRotatef(rotation, 0, 0, 1);
			Gl.glTranslatef(position.X, position.Y, position.Z);
			Draw();
			Gl.glPopMatrix();
		}
		public virtual void Draw()
		{
			if (mInitialised == true)
			{
				if (mUsingDisplayLists)
				{
					if (mList == -1)
					{
						BuildDisplayList();
					}
					Gl.glCallList(mList);
					return;
				}
				else
				{
					GLDraw();
				}
			}
		}

		void GLDraw()
		{
			for (int i = 0; i < mSubmeshes.Length; i++)
			{
				mSubmeshes[i].GLDraw();
			}
		}
	}
}
