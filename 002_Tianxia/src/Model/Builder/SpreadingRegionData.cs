/*
 * Attaches per-region data to a SpreadingRegion and, for geographic data, keeps the region's
 * display colour in step with its terrain type. Setting Owner fires the OnAttachToRegion hook.
 * GeographicRegionData uses that hook to pass its stored terrain through the MyTerrain setter,
 * which looks up a colour in a static table built on first use and writes it to the owner.
 */
namespace Tianxia.Model.Builder
{
	public class SpreadingRegionData
	{
		private SpreadingRegion mOwner;

		internal SpreadingRegion Owner
		{
			get { return mOwner; }
			set
			{
				mOwner = value;
				// Runs after the field is set, so overrides can read Owner.
				OnAttachToRegion();
			}
		}

		protected virtual void OnAttachToRegion()
		{
		}
	}

	public class GeographicRegionData : SpreadingRegionData
	{
		Terrain mTerrain;
		int mTerrainFeatureId;
		Vegetation mVegetation;
		int mVegFeatureId;

		public Terrain MyTerrain
		{
			get { return mTerrain; }
			set { 
				mTerrain = value;
				// Owner must already be set: assigning terrain before the data is attached
				// dereferences a null owner.
				Owner.Colour = new Jalromex.Core.ColorF(GetTerrainColour(mTerrain));
			}
		}
		
		public int TerrainFeatureId
		{
			get { return mTerrainFeatureId; }
			set { mTerrainFeatureId = value; }
		}

		public Vegetation MyVegetation
		{
			get { return mVegetation; }
			set { mVegetation = value; }
		}
		
		public int VegFeatureId
		{
			get { return mVegFeatureId; }
			set { mVegFeatureId = value; }
		}

		static System.Collections.Generic.Dictionary<Terrain, System.Drawing.Color> mTerrainColours;
		
		private System.Drawing.Color GetTerrainColour(Terrain terrain)
		{
			// The table is shared by every instance and is filled on the first lookup.
			if (mTerrainColours == null)
				InitColours();
			
			// A terrain with no entry, such as Shallow_Water, throws KeyNotFoundException; alias
			// names such as Ocean or Hill share their base value's colour.
			return mTerrainColours[terrain];
		}

		private static void InitColours()
		{
			mTerrainColours = new System.Collections.Generic.Dictionary<Terrain, System.Drawing.Color>();
			mTerrainColours.Add(Terrain.Water, System.Drawing.Color.Blue);
			mTerrainColours.Add(Terrain.Water_Salt, System.Drawing.Color.SlateBlue);
			mTerrainColours.Add(Terrain.Water_Fresh, System.Drawing.Color.LightBlue);
			mTerrainColours.Add(Terrain.Plains, System.Drawing.Color.LightGreen);
			mTerrainColours.Add(Terrain.Hills, System.Drawing.Color.Gray);
			mTerrainColours.Add(Terrain.Hills_Glacial, System.Drawing.Color.LightGray);
			mTerrainColours.Add(Terrain.Hills_Mesas, System.Drawing.Color.Khaki);
			mTerrainColours.Add(Terrain.Hills_Rolling, System.Drawing.Color.Beige);
			mTerrainColours.Add(Terrain.Chasm, System.Drawing.Color.Black);
		}

		public GeographicRegionData(Terrain terrain)
		{
			// Writes the field directly because Owner is not set yet; the colour is applied later
			// in OnAttachToRegion.
			mTerrain = terrain;
			mVegetation = Vegetation.None;
		}

		protected override void OnAttachToRegion()
		{
			MyTerrain = mTerrain;			// in setter
		}

		[System.Flags]
		public enum Terrain
		{
			Water,
			Water_Salt,
			Water_Fresh,

			Plains,
			Hills,
			Hills_Glacial,
			Hills_Mesas,
			Hills_Rolling,

			Chasm,
			Shallow_Water,

			// The names the game reads these by
			Ocean = Water,
			Lake = Water_Fresh,
			Deep_Water = Water_Salt,
			Field = Plains,
			Flat = Plains,
			Surface = Plains,
			Hill = Hills,
			Mountains = Hills,
		}

		[System.Flags]
		public enum Vegetation
		{
			None,
			Scrub,	// e.g. bushes
			Forest,	// erm big trees
		}
	}
}
