/*
 * Holds mesh faces grouped per material and turns them into drawable form by looking up the
 * material's texture.
 */
using System.Collections.Generic;
using Tao.OpenGl;
using SdlDotNet.Graphics;
using Jalromex.Filing;
using Jalromex.Core;
using Jalromex.Maths;

namespace Jalromex.Drawing
{
    /// <summary>
    /// Four corners per face, each with its own position, normal and texture-coordinate index.
    /// </summary>
    public class Face
    {
        public int[] mVerts = new int[4];
        public int[] mNorms = new int[4];
        public int[] mUVs = new int[4];
    }

    /// <summary>
    /// The faces read for one material, before they become drawable.
    /// </summary>
    public class RawMesh
    {
        public string mMaterialName;
        public List<Face> mTrianglesByIndex = new List<Face>();
    }

    public class Submesh
    {
        public string mMaterialName;
        public Face[] mFaces;

        public GLSprite mSprite;

        /// <summary>
        /// mMaterialName must be set first, because it keys the material table. That entry's
        /// TextureCRC is passed to the shared TextureLoader to fetch the surface wrapped in the
        /// sprite. The face list is copied to an array, so later changes to the list are not seen.
        /// </summary>
        internal void Finalise(ModelMaterialData materialData, List<Face> faces)
        {
            mFaces = faces.ToArray();

            long regKey = materialData.Materials[mMaterialName].TextureCRC;
            Surface texSurface = TextureLoader.Instance.GetTexture(regKey);

            mSprite = new GLSprite(texSurface);
        }
    }
}
