/*
 * Loads a Wavefront OBJ mesh into shared vertex, normal and texture-coordinate arrays, with faces
 * grouped by material into submeshes, and renders it as textured OpenGL triangles, by default
 * through a compiled display list. LoadObj parses the file, hands each material group's faces to
 * its submesh through Finalise, rotates the vertices, subscribes to the program's video-resize
 * event and compiles the list. Draw does nothing until a load has succeeded. Each video resize
 * recompiles the list, and Dispose unsubscribes and releases the material data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Globalization;

using Tao.OpenGl;
using Tao.Sdl;
using Jalromex.Core;
using Jalromex.Maths;

namespace Jalromex.Drawing
{
    public class Model : IDisposable
    {
        /// <summary>
        /// Positions shared by every submesh and indexed by face corners; Z is negated on load and
        /// then rotated by TransformVertexCoordinatesFromSketchup.
        /// </summary>
        private Vector3f[] mVertices;
        private Vector3f[] mNormals;
        private PointF[] mTextureCoords;
        /// <summary>
        /// Set only at the end of a successful LoadObj; until then Draw returns at once.
        /// </summary>
        private bool mInitialised = false;
        private bool mUsingDisplayLists = true;
        /// <summary>
        /// A value of -1 means no display list is allocated yet.
        /// </summary>
        private int mList = -1;
        private ModelMaterialData mMaterialData = new ModelMaterialData();
        /// <summary>
        /// One entry per usemtl line, in file order.
        /// </summary>
        private Submesh[] mSubmeshes;

        /// <summary>
        /// Loads an object file.
        /// </summary>
        /// <param name="file">Object file.</param>
        public bool LoadObj(string file)
        {
            // Taken from the caller's name before fixPath rewrites it, so "models/ship.obj" yields
            // "models\" whatever fixPath returns.
            string path = ExtractPathFromFilename(file);

            file = Game.Instance.ModLookup.fixPath(file);
            if (!File.Exists(file))
                return false;

            // Material data is loaded before any geometry, so the Finalise calls below receive it
            // already populated.
            mMaterialData.Load(path, file);

            List<Vector3f> verts = new List<Vector3f>();
            List<Vector3f> normals = new List<Vector3f>();
            List<PointF> textureCoords = new List<PointF>();
            List<Face> faces = new List<Face>();
            Submesh curSubmesh = null;
            List<Submesh> submeshes = new List<Submesh>();

            string[] lines = File.ReadAllLines(file);
            foreach (string line in lines)
            {
                // A line containing '#' anywhere is skipped whole, not just from the '#' onward.
                if (!line.Contains("#"))
                {
                    char[] sep = { ' ' };
                    string[] parts = line.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0)
                    {
                        // A usemtl line closes the current group: its collected faces go to its
                        // submesh, then the list is cleared for the new one. Faces read before the
                        // first usemtl belong to no submesh and are cleared here.
                        if (parts[0] == "usemtl")
                        {
                            if (curSubmesh != null)
                                curSubmesh.Finalise(mMaterialData, faces);

                            curSubmesh = new Submesh();

                            curSubmesh.mMaterialName = parts[1];
                            submeshes.Add(curSubmesh);
                            faces.Clear();
                        }
                        else if (parts[0] == "v")
                        {
                            float[] vert = new float[3];
                            for (int i = 1; i < 4; i++)
                            {
                                // A failed parse writes 0 into the slot; a line with fewer than
                                // three numbers throws, because this loop does not check
                                // parts.Length.
                                float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out vert[i - 1]);
                            }
                            // Z is negated, so "v 1 2 3" is stored as (1, 2, -3).
                            verts.Add(new Vector3f(vert[0], vert[1], -vert[2]));
                        }
                        else if (parts[0] == "vn")
                        {
                            float[] normal = new float[3];
                            for (int i = 1; i < 4; i++)
                            {
                                float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out normal[i - 1]);
                            }
                            // Normals get the same Z negation but not the later rotation that
                            // vertices get.
                            normals.Add(new Vector3f(normal[0], normal[1], -normal[2]));
                        }
                        else if (parts[0] == "vt")
                        {
                            float[] uv = new float[3];
                            // Bounded by parts.Length because vt lines may carry two or three
                            // numbers; a third value is parsed but never stored.
                            for (int i = 1; i < 4 && i < parts.Length; i++)
                            {
                                float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out uv[i - 1]);
                            }
                            textureCoords.Add(new PointF(uv[0], uv[1]));
                        }
                        else if (parts[0] == "f")
                        {
                            // Only triangles are taken: a face line with exactly three corners.
                            // Quads and larger polygons are ignored.
                            if (parts.Length == 4)
                            {
                                Face f = new Face();
                                for (int i = 1; i < parts.Length; i++)
                                {
                                    char[] sep2 = { '/' };
                                    string[] subparts = parts[i].Split(sep2);
                                    // A corner of the form "v//vn" splits into three parts with an
                                    // empty middle, so its texture index fails to parse and
                                    // becomes 0. A corner with only a vertex index is skipped, and
                                    // this loop sets none of its indices.
                                    if (subparts.Length >= 2)
                                    {
                                        // OBJ indices are 1-based, so each parsed index is
                                        // decremented; "3/5/2" becomes vertex 2, texture
                                        // coordinate 4 and normal 1.
                                        if (Int32.TryParse(subparts[0], out f.mVerts[i - 1]))
                                            f.mVerts[i - 1]--;
                                        if (Int32.TryParse(subparts[1], out f.mUVs[i - 1]))
                                            f.mUVs[i - 1]--;
                                        if (subparts.Length >= 3 && Int32.TryParse(subparts[2], out f.mNorms[i - 1]))
                                            f.mNorms[i - 1]--;
                                    }
                                }
                                faces.Add(f);
                            }
                        }
                    }
                }
            }

            // The last group has no following usemtl to close it, so it is finalised here.
            if (curSubmesh != null)
                curSubmesh.Finalise(mMaterialData, faces);

            mVertices = verts.ToArray();
            mNormals = normals.ToArray();
            mTextureCoords = textureCoords.ToArray();
            mSubmeshes = submeshes.ToArray();

            // Needs mVertices already assigned, so it must follow the array copies above.
            TransformVertexCoordinatesFromSketchup();
            // Paired with the unsubscribe in Dispose.
            Program.OnVideoResize += OnVideoResize;
            mInitialised = true;
            BuildDisplayList();
            return true;
        }

        /// <summary>
        /// Applies to each vertex one matrix combining a negative quarter turn about X with a
        /// positive quarter turn about Z. The matrix is rebuilt on every iteration, but each time
        /// it is the same.
        /// </summary>
        private void TransformVertexCoordinatesFromSketchup()
        {
            // Runs the Vector4f self-checks on every model load.
            Vector4f.UnitTests();       // Check the vector transforms are working.

            for (int j = 0; j < mVertices.Length; j++)
            {
                float halfPi = (float)(Math.PI / 2.0);
                Matrix rotX = new Matrix();
                rotX.Rotate(Vector3f.UnitX, -halfPi);
                Matrix rotZ = new Matrix();
                rotZ.Rotate(Vector3f.UnitZ, halfPi);
                Matrix M = rotZ * rotX;
                mVertices[j] = mVertices[j].Transform(M);
            }
        }

        private static Vector3f[] verts = new Vector3f[4];
        private static PointF[] texcoords = new PointF[4];

        /// <summary>
        /// Returns everything before the last '/' or '\' plus a trailing backslash, so "a/b\c.obj"
        /// gives "a/b\". A name with no separator makes LastIndexOfAny return -1, and Substring
        /// then throws.
        /// </summary>
        static string ExtractPathFromFilename(string file)
        {
            char[] sep = { '/', '\\' };
            string path = file.Substring(0, file.LastIndexOfAny(sep));

            // Ensure that the path ends in a '\'
            path += '\\';
            return path;
        }

        /// <summary>
        /// Recompiles the geometry into a fresh display list each time the program raises its
        /// video-resize event.
        /// </summary>
        public void OnVideoResize()
        {
            if (mUsingDisplayLists)
            {
                BuildDisplayList();
            }
        }

        /// <summary>
        /// Deletes any previous list, allocates a new name and records DrawGL's calls in compile
        /// mode without executing them.
        /// </summary>
        public void BuildDisplayList()
        {
            if (mList != -1)
                Gl.glDeleteLists(mList, 1);

            mList = Gl.glGenLists(1);

            Gl.glNewList(mList, Gl.GL_COMPILE);
            DrawGL();
            Gl.glEndList();
        }

        private void ReleaseVBOs()
        {
        }

        public void Draw(float rotation, Vector3f position)
        {
            Draw(rotation, position, ColorF.White);
        }

        public void Draw(float rotation, Vector3f position, ColorF color)
        {
            if (!mInitialised)
                return;


            Gl.glPushMatrix();
            Gl.glTranslatef(position.X, position.Y, position.Z);
            // The rotation is in degrees about Z. It is issued after the translation, so the model
            // turns about its own origin.
            Gl.glRotatef(rotation, 0, 0, 1);

            // The colour is set outside the compiled list, because DrawGL sets none, so one list
            // serves every tint.
            Gl.glColor4f(color.R, color.G, color.B, color.A);

            if (mUsingDisplayLists)
            {
                // Lazily compiles the list if none exists yet.
                if (mList == -1)
                    BuildDisplayList();

                Gl.glCallList(mList);
            }
            else
            {
                DrawGL();
            }
            Gl.glPopMatrix();
        }

        private void DrawGL()
        {
            for (int i = 0; i < mSubmeshes.Length; i++)
            {
                DrawSubmeshGL(mSubmeshes[i]);
            }
        }

        private void DrawSubmeshGL(Submesh submesh)
        {
            // Texture and nearest-neighbour filtering are set per submesh, since each submesh
            // binds its own sprite's texture.
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, submesh.mSprite.TextureId);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_NEAREST);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_NEAREST);

            Gl.glBegin(Gl.GL_TRIANGLES);
            int len = submesh.mFaces.Length;
            for (int i = 0; i < len; i++)
            {
                Face f = submesh.mFaces[i];

                for (int j = 0; j < 3; j++)
                {
                    float u = mTextureCoords[f.mUVs[j]].X;
                    float v = mTextureCoords[f.mUVs[j]].Y;
                    // V is flipped, so an OBJ v of 0.25 is sent as 0.75.
                    Gl.glTexCoord2f(u, 1 - v);

                    // Normals are sent only if the file had any; otherwise the indices in mNorms
                    // are not read.
                    if (mNormals.Length > 0)
                    {
                        float i1 = mNormals[f.mNorms[j]].X;
                        float i2 = mNormals[f.mNorms[j]].Y;
                        float i3 = mNormals[f.mNorms[j]].Z;
                        Gl.glNormal3f(i1, i2, i3);
                    }
                    float x = mVertices[f.mVerts[j]].X;
                    float y = mVertices[f.mVerts[j]].Y;
                    float z = mVertices[f.mVerts[j]].Z;
                    Gl.glVertex3f(x, y, z);
                }
            }
            Gl.glEnd();
        }

        public void Dispose()
        {
            Program.OnVideoResize -= OnVideoResize;
            mMaterialData.Dispose();
        }
    } // class Model

} // namespace Jalromex.Drawing
