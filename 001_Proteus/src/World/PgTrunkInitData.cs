/*
 * Holds the parameters for building a tree trunk and its limbs: texture source rectangle, frame
 * counts, radius, height, root depth, colour and ground-print layout. The first constructor fills
 * the trunk fields directly. The others start from a parent instance through CopyFrom and then
 * swap the colour and/or scale the size fields, so variants can be derived from one base
 * definition. SetLimbs and SetGroundPrint add the optional parts afterwards.
 */
using System.Drawing;

using Jalromex.Maths;

namespace Proteus.World
{
	public class PgTrunkInitData
	{
		public string mTextureName;
		public Vector2i mSrcPos;
		public Size mFrameSize;
		public int mNumQuads;
		public int mNumFrames;
		public float mRadius;
		public float mHeight;
		public float mRootDepth;
		public string mColorName;

		public Vector2i mLimbSrcPos;
		public Size mLimbFrameSize;
		public int mLimbNumFrames;
		public int mLimbCount;
		public float mLimbLength;
		public float mLimbWidth;

		/// <summary>
		/// CopyFrom does not copy these four ground-print fields, so a derived instance starts with
		/// these defaults, not the parent's values.
		/// </summary>
		public int mGroundPrintX = 4;
		public int mGroundPrintY = 3;
		public int mGroundPrintVars = 4;
		public int mGroundPrintSize = 16;

		public PgTrunkInitData( string texName, Vector2i srcPos, Size frameSize, int numQuads, int numFrames,
			float radius, float height, float rootDepth, string colorName ) {
			mTextureName = texName;
			mSrcPos = srcPos;
			mFrameSize = frameSize;
			mNumQuads = numQuads;
			mNumFrames = numFrames;
			mRadius = radius;
			mHeight = height;
			mRootDepth = rootDepth;
			mColorName = colorName;
		}

		public PgTrunkInitData( PgTrunkInitData parent, string colorName ) {
			CopyFrom( parent );
			mColorName = colorName;
		}

		/// <summary>
		/// X scales only the radius, and Y scales both height and root depth, so a vector of (1, 2)
		/// doubles a trunk's height and rooting but keeps its width.
		/// </summary>
		public PgTrunkInitData( PgTrunkInitData parent, string colorName, Vector2f scaleVec ) {
			CopyFrom( parent );
			mColorName = colorName;
			mRadius *= scaleVec.X;
			mHeight *= scaleVec.Y;
			mRootDepth *= scaleVec.Y;
		}

		public PgTrunkInitData( PgTrunkInitData parent, Vector2f scaleVec ) {
			CopyFrom( parent );
			mRadius *= scaleVec.X;
			mHeight *= scaleVec.Y;
			mRootDepth *= scaleVec.Y;
		}

		/// <summary>
		/// A uniform scale multiplies radius, height and root depth alike; with 0.5, radius 2,
		/// height 10 and depth 1 become 1, 5 and 0.5.
		/// </summary>
		public PgTrunkInitData( PgTrunkInitData parent, string color, float scale ) {
			CopyFrom( parent );
			mColorName = color;
			mRadius *= scale;
			mHeight *= scale;
			mRootDepth *= scale;
		}

		public PgTrunkInitData( PgTrunkInitData parent, float scale ) {
			CopyFrom( parent );
			mRadius *= scale;
			mHeight *= scale;
			mRootDepth *= scale;
		}

		public void SetGroundPrint( int x, int y, int numVars, int size ) {
			mGroundPrintX = x;
			mGroundPrintY = y;
			mGroundPrintVars = numVars;
			mGroundPrintSize = size;
		}

		/// <summary>
		/// Limb fields are copied into derived instances, so limbs set on a parent before a variant
		/// is built from it carry over.
		/// </summary>
		public void SetLimbs( string texName_Dummy, Vector2i srcPos, Size frameSize, int numFrames,
			int numLimbs, float length, float width ) {
			mLimbSrcPos = srcPos;
			mLimbFrameSize = frameSize;
			mLimbNumFrames = numFrames;
			mLimbCount = numLimbs;
			mLimbLength = length;
			mLimbWidth = width;
		}

		/// <summary>
		/// Copies all trunk and limb fields except the four ground-print ones.
		/// </summary>
		private void CopyFrom( PgTrunkInitData parent ) {
			mTextureName = parent.mTextureName;
			mSrcPos = parent.mSrcPos;
			mFrameSize = parent.mFrameSize;
			mNumQuads = parent.mNumQuads;
			mNumFrames = parent.mNumFrames;
			mRadius = parent.mRadius;
			mHeight = parent.mHeight;
			mRootDepth = parent.mRootDepth;
			mColorName = parent.mColorName;

			mLimbSrcPos = parent.mLimbSrcPos;
			mLimbFrameSize = parent.mLimbFrameSize;
			mLimbNumFrames = parent.mLimbNumFrames;
			mLimbCount = parent.mLimbCount;
			mLimbLength = parent.mLimbLength;
			mLimbWidth = parent.mLimbWidth;
		}
	}
}
