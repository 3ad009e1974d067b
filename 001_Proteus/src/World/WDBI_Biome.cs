/*
 * Describes a terrain biome: how strongly it fits each terrain kind, whether it is a forest biome,
 * tile texture data for centre and edge tiles, and weighted tables of tree and grass types.
 * GetTree and GetGrass first roll against a density, picking the edge density on boundary tiles
 * when one is set, then spin a weighted wheel over the matching table. When the density roll fails
 * they return an empty string rather than null.
 */
using System;
using System.Collections.Generic;

using Jalromex.AI;
using Jalromex.Core;

namespace Proteus.World
{
	public class TerrainTileData
	{
		public int mSourceTextureX;
		public int mSourceTextureY;
		public int mSourceTextureCount;
		public bool mWalkable;
		public TerrainTileData( int x, int y, int count , bool walkable ) {
			mSourceTextureX = x;
			mSourceTextureY = y;
			mSourceTextureCount = count;
			mWalkable = walkable;
		}
	}

	public class WDBI_Biome : WorldDatabaseItem
	{
		public float AffinityHill;
		public float AffinityLand;
		public float AffinityChasm;
		public float AffinityWater;
		public bool IsForest;
		
		public float TreeDensity;
		/// <summary>
		/// Any negative value means no separate edge density, so boundary tiles fall back to
		/// TreeDensity; the default of -1 triggers that.
		/// </summary>
		public float TreeDensityEdges = -1.0f;
		public float GrassDensity;
		public float GrassDensityEdges = -1.0f;
		public TerrainTileData mCentralTileData;
		public TerrainTileData mEdgeTileData;
		public Dictionary<string, float> mTreeTable = new Dictionary<string,float>();
		public Dictionary<string, float> mGrassTable = new Dictionary<string, float>();

		public string HighAltitudeBiome = ""; 

		public WDBI_Biome( string name )
			: base( name ) {
		}

		public void SetTerrainTiles( int x, int y, int count, bool walkable ) {
			mCentralTileData = new TerrainTileData( x, y, count , walkable);
		}

		public void SetTerrainTilesEdge( int x, int y, int count , bool walkable) {
			mEdgeTileData = new TerrainTileData( x, y, count , walkable);
		}

		/// <summary>
		/// Dictionary.Add throws on a repeated name, so each tree type may be added only once per
		/// biome.
		/// </summary>
		public void AddTreeType( string name, float weight ) {
			mTreeTable.Add( name, weight );
		}

		public void AddGrassType( string name, float weight ) {
			mGrassTable.Add( name, weight );
		}

		internal string GetTree( WwRandom rng, bool boundaryTile ) {
			// Example: with boundaryTile true and TreeDensityEdges 0.2, the roll uses 0.2; with
			// TreeDensityEdges -1 it uses TreeDensity instead.
			float objProb = boundaryTile && TreeDensityEdges >= 0 ? TreeDensityEdges : TreeDensity;
			return RandomObject( objProb, rng, mTreeTable );
		}

		internal string GetGrass( WwRandom rng, bool boundaryTile ) {
			float objProb = boundaryTile && GrassDensityEdges >= 0 ? GrassDensityEdges : GrassDensity;
			return RandomObject( objProb, rng, mGrassTable );
		}

		/// <summary>
		/// A fresh wheel is built from the table on every call, so weights added later are picked
		/// up without any rebuild step.
		/// </summary>
		private string RandomObject( float objProb, WwRandom rng, Dictionary<string,float> itemTable ) {
			if( rng.RandomBool( objProb ) ) {
				RouletteWheel<String> wheel = new RouletteWheel<string>( rng, itemTable );
				return wheel.Spin();
			}
			return "";
		}
	}
}
