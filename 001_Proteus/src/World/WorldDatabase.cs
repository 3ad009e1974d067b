/*
 * Loads the world's item definitions by running a Lua script that calls back into AddItem and
 * AddBiome. InitLua must run before InitDb, because the script needs those callbacks and the
 * registered types to exist, and InitDb creates fresh dictionaries just before it runs the script.
 * Ordinary items go in a name-keyed table, and biomes go in a separate one. The remaining methods
 * answer queries over both tables: lookups by name, weighted random biome choice for a terrain and
 * vegetation pair, filtered lists of buildable items, weighted plant wheels, and critter groups
 * still under their instance limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using MonoSource;

using Jalromex;
using Jalromex.Maths;
using Jalromex.AI;
using Jalromex.Core;

using Tianxia;
using Tianxia.Model.Builder;

using LuaInterface;

namespace Proteus.World
{
	public class WorldDatabase
	{
		#region database methods
		public WorldDatabase( string filename )
		{
			// The filename given is relative to the scripts resource folder, so callers pass only
			// the script's own name.
			mDatabaseInitScriptFilename = "Resources/scripts/" + filename;
			InitLua();
			InitDb();
		}
		private void InitLua()
		{
			// The method is found by its name through reflection, so renaming AddItem or AddBiome
			// breaks the script's calls without any compile error.
			mLua.RegisterFunction( "AddItem", this, GetType().GetMethod( "AddItem" ) );
			mLua.RegisterFunction( "AddBiome", this, GetType().GetMethod( "AddBiome" ) );

			LuaHelper.LoadDefaultAssemblies( mLua );

			LuaHelper.RegisterType( mLua, "Jalromex.Animationery.AnimInitData" );
			LuaHelper.RegisterType( mLua, "Jalromex.Maths.Vector3f" );
			LuaHelper.RegisterType( mLua, "Jalromex.Maths.Vector2f" );
			LuaHelper.RegisterType( mLua, "Jalromex.Maths.Vector2i" );

			LuaHelper.RegisterType( mLua, "Proteus.World.PgTrunkInitData" );

			LuaHelper.RegisterType( mLua, "System.Drawing.Size" );
			LuaHelper.RegisterType( mLua, "System.Drawing.Color" );

			RegisterDbItemType( "Tree" );
			RegisterDbItemType( "Herb" );
			RegisterDbItemType( "Building" );
			RegisterDbItemType( "Biome" );
			RegisterDbItemType( "CritterGroup" );
		}
		private void RegisterDbItemType( string typename )
		{
			// Exposes each item class to Lua under a short alias, for example "dbTree" for
			// WDBI_Tree.
			LuaHelper.RegisterType( mLua, "db" + typename, "Proteus.World.WDBI_" + typename );
		}

		private void InitDb()
		{
			mItems = new Dictionary<string, WorldDatabaseItem>();
			mBiomeDatas = new Dictionary<string, WDBI_Biome>();
			mLua.DoFile( mDatabaseInitScriptFilename );
		}

		public void AddItem( WorldDatabaseItem newItem )
		{
			// Dictionary.Add throws on a repeated name, so every item in the script needs a unique
			// Name.
			mItems.Add( newItem.Name, newItem );
		}

		public bool HasItem( string typename )
		{
			return mItems.ContainsKey( typename );
		}

		/// <summary>
		/// threadsafe, unlike GetAll()
		/// </summary>
		public WorldDatabaseItem GetItem( string typename )
		{
			WorldDatabaseItem dbi;
			lock( thisLock ) {
				mItems.TryGetValue( typename, out dbi );
			}
			return dbi;
		}

		/// <summary>
		/// Biomes are stored in a separate collection because their generation process is
		/// fundamentally different.
		/// </summary>
		public void AddBiome( WDBI_Biome newItem )
		{
			mBiomeDatas.Add( newItem.Name, newItem );
		}
		public WDBI_Biome GetBiome( string typename )
		{
			// The indexer throws KeyNotFoundException for an unknown biome name, unlike GetItem.
			return mBiomeDatas[typename];
		}

		/// <summary>
		/// Returns a biome name, or null when no biome fits. Example: on Surface with non-forest
		/// vegetation, two non-forest biomes with AffinityLand 2 and 1 are picked in a 2:1 ratio.
		/// </summary>
		internal string PickBiomeData( WwRandom rng, GeographicRegionData.Terrain terrain, 
			GeographicRegionData.Vegetation vegetation )
		{
			RouletteWheel<String> wheel = new RouletteWheel<string>( rng );
			foreach( WDBI_Biome biome in mBiomeDatas.Values ) {

				// must be compatible with both the 64x64 vegetation and 32x32 terrain data
				if( !biome.IsForest && vegetation == GeographicRegionData.Vegetation.Forest ) {
					// The forest flag must match the vegetation exactly: forest biomes only on
					// forest cells, and non-forest biomes only elsewhere.
					continue;
				}
				if( biome.IsForest && vegetation != GeographicRegionData.Vegetation.Forest ) {
					continue;
				}

				float strength;
				switch( terrain ) {
					case GeographicRegionData.Terrain.Surface:
						strength = biome.AffinityLand;
						break;
					case GeographicRegionData.Terrain.Hill:
						strength = biome.AffinityHill;
						break;
					case GeographicRegionData.Terrain.Chasm:
						strength = biome.AffinityChasm;
						break;
					case GeographicRegionData.Terrain.Water:
						strength = biome.AffinityWater;
						break;
					default:
						strength = 0.0f;
						break;
				}
				// Zero or negative affinities are left off the wheel, so they never add weight.
				if( strength > 0.0f ) {
					wheel.AddSlice( biome.Name, strength );
				}
			}

			if( wheel.NumSlices() > 0 ){
				return wheel.Spin();
			}
			return null;
		}

		/// <summary>
		/// dd = databaseDump
		/// </summary>
		internal List<T> GetAll<T>() where T : WorldDatabaseItem
		{
			List<T> dd = new List<T>();
			// Minor deviation from classwide thread safety here. Ignoring it for speed of simulation.
			foreach( WorldDatabaseItem i in mItems.Values ) {
				if( i.IncludeInWorldBuild && i is T ) {
					dd.Add( i as T );
				}
			}

			return dd;
		}

		internal RouletteWheel<string> GetGrowablePlants<T>( WwRandom RNG ) where T : WDBI_Plant
		{
			RouletteWheel<string> rw = new RouletteWheel<string>( RNG );
			List<T> allplants = GetAll<T>();
			foreach( T plant in allplants ) {
				// Plants with zero or negative Commonness are left out, and the rest are weighted
				// by it, so a commonness of 2 is picked twice as often as 1.
				if( plant.Commonness > 0.0f ) {
					rw.AddSlice( plant.Name, plant.Commonness );
				}
			}

			return rw;
		}

		internal List<WDBI_CritterGroup> GetAvailableCritterTypes()
		{
			List<WDBI_CritterGroup> cgitems = GetAll<WDBI_CritterGroup>();

			// for each critter type, check to see if its count limit is exceeded
			for( int i = cgitems.Count - 1; i >= 0; i-- ) {
				if( cgitems[i].InstanceLimitReached() ) {
					cgitems.RemoveAt( i );
				}
			}

			return cgitems;
		}

		internal void TweakForWildMode( WwRandom rng )
		{
			WorldDatabaseItem squirrel = GetItem( "squirrel" );
			if( squirrel != null ) {
				// One chance in a hundred per call caps the squirrel entry at 20 instances.
				if( rng.RandomBool( 0.01f ) ) {
					squirrel.MaxInstances = 20;
				}
			}
		}

		#endregion

		#region data members
		// i'm sure lock(this) works, but might as well do it my way while the opportunity's here.
		private object thisLock = new object();

		private string mDatabaseInitScriptFilename;
		private Lua mLua = new Lua();
		private Dictionary<string, WorldDatabaseItem> mItems;
		private Dictionary<string, WDBI_Biome> mBiomeDatas;
		#endregion
	}
}
