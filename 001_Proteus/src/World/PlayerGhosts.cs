using System.Collections.Generic;
using Jalromex.Core;
using Jalromex.Maths;

namespace Proteus.World
{
	/// <summary>
	/// Journeys of earlier players, carried from postcard to postcard: the world made from a card
	/// shows the trails of whoever walked it before as worn ground.
	/// </summary>
	public class PlayerGhosts
	{
		/// <summary>
		/// Older trails are dropped first when a card would carry more.
		/// </summary>
		const int MaxGhosts = 8;

		GameWorld mWorld;
		int mTrailLength;
		List<List<Vector2f>> mGhosts = new List<List<Vector2f>>();
		List<Vector2f> mMainGhost;

		public PlayerGhosts(GameWorld world, int trailLength)
		{
			mWorld = world;
			mTrailLength = trailLength;
		}

		/// <summary>
		/// Takes the player's latest trail points as this world's own ghost.
		/// </summary>
		public void SetMainGhost()
		{
			mMainGhost = new List<Vector2f>();
			foreach (Vector3f pos in mWorld.Player.GeneratePostcardPreTrail(mTrailLength))
			{
				mMainGhost.Add(pos.XY);
			}
		}

		/// <summary>
		/// The carried trails, then this world's own.
		/// </summary>
		List<List<Vector2f>> AllGhosts()
		{
			List<List<Vector2f>> ghosts = new List<List<Vector2f>>(mGhosts);
			if (mMainGhost != null)
			{
				ghosts.Add(mMainGhost);
			}
			return ghosts;
		}

		/// <summary>
		/// A byte count of trails, then for each a byte count of points and the points.
		/// </summary>
		internal void ReadWritePostCardData(WwBuffer buffer, bool write)
		{
			if (write)
			{
				List<List<Vector2f>> ghosts = AllGhosts();
				if (ghosts.Count > MaxGhosts)
				{
					ghosts.RemoveRange(0, ghosts.Count - MaxGhosts);
				}

				buffer.WriteByte((byte)ghosts.Count);
				foreach (List<Vector2f> ghost in ghosts)
				{
					buffer.WriteByte((byte)ghost.Count);
					foreach (Vector2f pos in ghost)
					{
						buffer.WriteVec2f(pos);
					}
				}
			}
			else
			{
				mGhosts.Clear();
				int numGhosts = buffer.ReadByte();
				for (int i = 0; i < numGhosts; i++)
				{
					List<Vector2f> ghost = new List<Vector2f>();
					int numPoints = buffer.ReadByte();
					for (int j = 0; j < numPoints; j++)
					{
						ghost.Add(buffer.ReadVec2f());
					}
					mGhosts.Add(ghost);
				}
			}
		}

		/// <summary>
		/// Each trail as a line of pixels (tile * PixelsPerTile), joining its points one pixel at a
		/// time.
		/// </summary>
		public List<List<Vector2i>> GetPixelTrails()
		{
			List<List<Vector2i>> result = new List<List<Vector2i>>();
			foreach (List<Vector2f> ghost in AllGhosts())
			{
				List<Vector2i> pixels = new List<Vector2i>();
				for (int i = 1; i < ghost.Count; i++)
				{
					Vector2f from = ghost[i - 1] * GameWorld.PixelsPerTile;
					Vector2f delta = ghost[i] * GameWorld.PixelsPerTile - from;
					int steps = (int)delta.Length + 1;
					for (int s = 0; s <= steps; s++)
					{
						Vector2i pixel = (Vector2i)(from + delta * ((float)s / steps));
						if (pixels.Count == 0 || pixel != pixels[pixels.Count - 1])
						{
							pixels.Add(pixel);
						}
					}
				}
				result.Add(pixels);
			}
			return result;
		}
	}
}
