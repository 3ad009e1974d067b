/*
 * Draws a signpost building as a stack of quads, one per town direction supplied by a SignpostLoc,
 * each facing its pointer direction and tinted with that town's colour.
 */
using System.Collections.Generic;

using Jalromex;
using Jalromex.Maths;
using Jalromex.Core;

namespace Proteus.World
{
	/// <summary>
	/// Anchor pos needs to be centred in the model.
	/// </summary>
	class Signpost : Building
	{
		public Signpost( string typename, Vector3f pos, GameWorld world )
			: base( typename, pos, world ) {
			BillboardResFactor = 5;
		}

		Dictionary<int, Vector3f> mTownDirections = new Dictionary<int, Vector3f>();
		internal void SetDirections( SignpostLoc signpostLoc ) {
			mTownDirections = signpostLoc.GeneratePointerDirections();
		}

		public override void Draw() {
			float zpos = 0.0f;
			foreach( KeyValuePair<int, Vector3f> kvp in mTownDirections ) {
				// The dictionary key is used as an index into the world's towns, and that town's
				// tint is modulated by the current world tint.
				ColorF tint = this.World.Towns[kvp.Key].GetTint() * World.CurrentGeneralTintColor;
				Vector3f norm = kvp.Value;
				Vector3f pos = Position;
				pos.Z += zpos;
				DrawQuad( pos, norm, Vector3f.UnitZ, tint, mCurrentAnimation );
				// Each later pointer is raised by 0.1 so the quads sit at separate heights.
				zpos += 0.1f;
			}
		}
	}
}
