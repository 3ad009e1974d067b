/*
 * Limits every terrain tile's height to the range given at construction, using the library clamp.
 */
using Jalromex.Maths;
using Jalromex.Input;
using Jalromex;
using Jalromex.Core;

namespace Tianxia.Model.Builder
{
	public class WGS_ClampTerrain : WorldGenStep
	{
		#region Data
		
		private float mMin;
		private float mMax;
		
		#endregion
		#region Initialisation
		
		public WGS_ClampTerrain(float min, float max)
		{
			mMin = min;
			mMax = max;
		}
		
		#endregion
		#region WorldGenStep main methods
		
		public override bool DoStep(World world)
		{
			foreach (TerrainTile t in world.Terrain) {
				float val = t.Height;
				t.Height = Utils.Clamp<float>(val, mMin, mMax);
			}
			
			// Always reports success, since one pass finishes the clamp.
			return true;
		}
		
		public override string GetName()
		{
			return "ClampTerrain";
		}
		
		#endregion
	}
}
