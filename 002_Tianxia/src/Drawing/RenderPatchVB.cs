/*
 * Builds a textured height-field mesh over a square grid of world cells and draws it with OpenGL,
 * using vertex buffer objects when the driver reports them and plain client-side vertex arrays
 * otherwise. Init must run first, after the static Data source is set and with a current GL
 * context. It samples heights into vertex and texture-coordinate arrays, builds a triangle index
 * list, and then either uploads all three to buffers or keeps them in memory. Draw renders from
 * whichever store Init chose, and Shutdown frees the buffers if any were made.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Tao.OpenGl;

using Jalromex.Maths;

using Tianxia.Model;

namespace Tianxia.Drawing
{
    internal class RenderPatchVB
    {
        /// <summary>
        /// Shared height source read by every instance during Init; it must be assigned before
        /// Init, which calls ReadMap for each grid point without checking for null.
        /// </summary>
        public static ITerrainData Data = null;

        float[] mVertexArray;
        float[] mTexCoordArray;
        int[] mIndexArray;

        /// <summary>
        /// Buffer names from glGenBuffersARB: slot 0 holds positions, slot 1 the indices and slot 2
        /// the texture coordinates.
        /// </summary>
        int[] mVBOs;

        /// <summary>
        /// Kept separately from the index array because that array is dropped after a VBO upload,
        /// yet Draw still needs the count.
        /// </summary>
        int mNumElements;
        Boolean mSupportVBOs;
        Boolean mSupportVertexArrays;
        /// <summary>
        /// Offset added to every grid coordinate; it stays at (0,0) in this class, so positions run
        /// from 0 to worldSize - 1.
        /// </summary>
        Vector2i mOrigin = new Vector2i(0,0);
        int mWorldSize = 0;

        public Boolean Init(int worldSize)
        {
            mWorldSize = worldSize;

            // If the extension string is null, both support flags stay false and the check below
            // throws.
            string ext = Gl.glGetString(Gl.GL_EXTENSIONS);
            if (ext != null)
            {
                mSupportVertexArrays = ext.Contains("GL_EXT_vertex_array");
                mSupportVBOs = ext.Contains("GL_ARB_vertex_buffer_object");
            }

            if (!mSupportVertexArrays && !mSupportVBOs)
                throw new System.Exception("Must have support for either Vertex Arrays or Vertex Buffer Objects.");

            int VerticesPerVertex = 3;
            int TexCoordsPerVertex = 2;

            // Each grid point takes three floats (x, y, height) and two texture floats, so
            // worldSize 4 gives 48 and 32 floats.
            int iVASize = mWorldSize * mWorldSize * VerticesPerVertex;
            int iTASize = mWorldSize * mWorldSize * TexCoordsPerVertex;

            mVertexArray = new float[iVASize];
            mTexCoordArray = new float[iTASize];

            int nVertexArrayIndex = 0;
            int nTexCoordArrayIndex = 0;
            int x;
            int nXPlusPatchOrigin;
            int y;
            int nYPlusPatchOrigin;
            float fVertZ;

            // With x in the outer loop and y in the inner one, point (x, y) lands at vertex slot x
            // * worldSize + y.
            for (x = 0; x < mWorldSize; x++)
            {
                nXPlusPatchOrigin = mOrigin.X + x;
                for (y = 0; y < mWorldSize; y++)
                {
                    nYPlusPatchOrigin = mOrigin.Y + y;
                    fVertZ = Data.ReadMap(nXPlusPatchOrigin, nYPlusPatchOrigin);

                    mVertexArray[nVertexArrayIndex] = nXPlusPatchOrigin;
                    mVertexArray[nVertexArrayIndex + 1] = nYPlusPatchOrigin;
                    mVertexArray[nVertexArrayIndex + 2] = fVertZ;

                    // Dividing by worldSize maps the grid onto the texture, so with worldSize 4
                    // the coordinates are 0, 0.25, 0.5 and 0.75; the last row stops short of 1.
                    mTexCoordArray[nTexCoordArrayIndex] = (float)nXPlusPatchOrigin / (float)mWorldSize;
                    mTexCoordArray[nTexCoordArrayIndex + 1] = (float)nYPlusPatchOrigin / (float)mWorldSize;

                    nVertexArrayIndex += VerticesPerVertex;
                    nTexCoordArrayIndex += TexCoordsPerVertex;
                }
            }

            // Two triangles per cell over (worldSize - 1) squared cells, so worldSize 4 gives 9
            // cells and 54 indices.
            List<int> indices = new List<int>();
            for (int dx = 0; dx < mWorldSize - 1; dx++)
            {
                for (int dy = 0; dy < mWorldSize - 1; dy++)
                {
                    // The checkerboard test flips the diagonal on alternate cells: cell (0,0)
                    // splits along corners 0-2, while its neighbours (1,0) and (0,1) split along
                    // 1-3.
                    if ((dx + dy) % 2 == 0)
                    {
                        //order is passed to Gl.glDrawElements to ensure culling works properly
                        //in this case, QUAD is divided into (0,1,2),(0,2,3) triangles
                        /* 3-2
                         * |/| 
                         * 0-1
                         */
                        indices.Add(dx + dy * mWorldSize);
                        indices.Add((dx + 1) + dy * mWorldSize);
                        indices.Add((dx + 1) + (dy + 1) * mWorldSize);
                        indices.Add(dx + dy * mWorldSize);
                        indices.Add((dx + 1) + (dy + 1) * mWorldSize);
                        indices.Add(dx + ((dy + 1) * mWorldSize));
                    }
                    else
                    {
                        //order is passed to Gl.glDrawElements to ensure culling works properly
                        //in this case QUAD is divided into (3,0,1),(3,1,2) triangles
                        /* 3-2
                         * |\| 
                         * 0-1
                         */
                        indices.Add((dx + 1) + dy * mWorldSize);
                        indices.Add(dx + ((dy + 1) * mWorldSize));
                        indices.Add(dx + dy * mWorldSize);
                        indices.Add(dx + ((dy + 1) * mWorldSize));
                        indices.Add((dx + 1) + dy * mWorldSize);
                        indices.Add((dx + 1) + ((dy + 1) * mWorldSize));
                    }
                }
            }

            mNumElements = indices.Count;
            mIndexArray = indices.ToArray();

            if (mSupportVBOs)
            {
                mVBOs = new int[3];
                Gl.glGenBuffersARB(3, this.mVBOs);

                // Byte sizes are sizeof(float) times the float counts computed above;
                // GL_STATIC_DRAW fits because this class writes the buffers only once, here.
                Gl.glBindBufferARB(Gl.GL_ARRAY_BUFFER_ARB, mVBOs[0]);
                Gl.glBufferDataARB(Gl.GL_ARRAY_BUFFER_ARB, new IntPtr(sizeof(Single) * iVASize), mVertexArray, Gl.GL_STATIC_DRAW_ARB);

                Gl.glBindBufferARB(Gl.GL_ARRAY_BUFFER_ARB, mVBOs[2]);
                Gl.glBufferDataARB(Gl.GL_ARRAY_BUFFER_ARB, new IntPtr(sizeof(Single) * iTASize), mTexCoordArray, Gl.GL_STATIC_DRAW_ARB);

                // The element buffer holds sizeof(int) bytes per index, matching the
                // GL_UNSIGNED_INT type that Draw passes.
                Gl.glBindBufferARB(Gl.GL_ELEMENT_ARRAY_BUFFER_ARB, mVBOs[1]);
                Gl.glBufferDataARB(Gl.GL_ELEMENT_ARRAY_BUFFER_ARB, new IntPtr(sizeof(int) * mNumElements), this.mIndexArray, Gl.GL_STATIC_DRAW_ARB);

                //unbind buffers
                Gl.glBindBufferARB(Gl.GL_ARRAY_BUFFER_ARB, 0);
                Gl.glBindBufferARB(Gl.GL_ELEMENT_ARRAY_BUFFER_ARB, 0);

                //get rid of arrays since they are now in vbo
                mVertexArray = null;
                mTexCoordArray = null;
                mIndexArray = null;
            }

            return true;
        }

        public void Shutdown()
        {
            if (!mSupportVBOs)
                return;

            Gl.glDeleteBuffersARB(3, mVBOs);
        }

        public void Draw()
        {
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            // Nearest filtering applies to whatever 2D texture is currently bound; this class
            // binds none, so the texture drawn is the one the caller bound.
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_NEAREST);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_NEAREST);

            // Without VBOs the arrays kept by Init are passed as client memory pointers, and the
            // index array is read directly as well.
            if (!mSupportVBOs)
            {
                Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);
                Gl.glEnableClientState(Gl.GL_TEXTURE_COORD_ARRAY);

                Gl.glVertexPointer(3, Gl.GL_FLOAT, 0, mVertexArray);
                Gl.glTexCoordPointer(2, Gl.GL_FLOAT, 0, mTexCoordArray);
                Gl.glDrawElements(Gl.GL_TRIANGLES, mNumElements, Gl.GL_UNSIGNED_INT, mIndexArray);

                Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
                Gl.glDisableClientState(Gl.GL_TEXTURE_COORD_ARRAY);
                return;
            }

            // Each pointer call captures the buffer bound at that moment, so the bind must come
            // first; IntPtr.Zero is then an offset into that buffer, not an address.
            Gl.glBindBufferARB(Gl.GL_ARRAY_BUFFER_ARB, mVBOs[0]);
            Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);
            Gl.glVertexPointer(3, Gl.GL_FLOAT, 0, IntPtr.Zero);

            Gl.glBindBufferARB(Gl.GL_ARRAY_BUFFER_ARB, mVBOs[2]);
            Gl.glEnableClientState(Gl.GL_TEXTURE_COORD_ARRAY);
            Gl.glTexCoordPointer(2, Gl.GL_FLOAT, 0, IntPtr.Zero);

            // With an element buffer bound, the last glDrawElements argument is an offset into it,
            // here its start.
            Gl.glBindBufferARB(Gl.GL_ELEMENT_ARRAY_BUFFER_ARB, mVBOs[1]);
            Gl.glDrawElements(Gl.GL_TRIANGLES, mNumElements, Gl.GL_UNSIGNED_INT, IntPtr.Zero);

            // Disabling the client states and unbinding below stops later drawing code from
            // reading these arrays or treating its own pointers as buffer offsets.
            Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
            Gl.glDisableClientState(Gl.GL_TEXTURE_COORD_ARRAY);

            //unbind buffers
            Gl.glBindBufferARB(Gl.GL_ARRAY_BUFFER_ARB, 0);
            Gl.glBindBufferARB(Gl.GL_ELEMENT_ARRAY_BUFFER_ARB, 0);
        }

    }
}
