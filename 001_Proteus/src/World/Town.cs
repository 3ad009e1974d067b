/*
 * Holds a settlement's id, mission, wealth and name, and its link to a starting region. A town is
 * constructed unfounded. Found must run before GetCentreTile or GetDebugDisplayString, because
 * both read the start region. GetTint picks a display colour by indexing a fixed colour table with
 * the id.
 */
using Jalromex.Maths;
using Jalromex.Drawing;

namespace Proteus.World
{
    public class Town
    {
        private int mId;
        private GameWorld mWorld;
        private GameWorldRegion mStartRegion;
        private Town.TownMission mMission;
		string mName;
		int mWealth;

        public int Id
        {
            get { return mId; }
        }

        public GameWorld World
        {
            get { return mWorld; }
        }

        public GameWorldRegion StartRegion
        {
            get { return mStartRegion; }
        }

        public Town.TownMission Mission
        {
            get { return mMission; }
			set { mMission=value; }
        }

		public string Name
		{
			get { return mName; }
		}

		public int Wealth
		{
			get { return mWealth; }
			set { mWealth=value; }
		}

		/// <summary>
		/// The work a town is assigned. It can be replaced later through the Mission setter.
		/// </summary>
		public enum TownMission { Farming, Port, Mining, Forestry, Defence }

		public Town(TownMission mission,GameWorld world, int index )
        {
            mId = index;
            mWorld = world;

			mMission=mission;
        }

        /// <summary>
        /// Links the region and the town to each other and names the town after the region. For
        /// example, region Id 7 gives "town7".
        /// </summary>
        public void Found(GameWorldRegion startRegion)
        {
			mStartRegion=startRegion;
            mStartRegion.Town=this;

			mName="town"+startRegion.Id;
        }

		/// <summary>
		/// False until Found has set the start region.
		/// </summary>
		internal bool IsFounded()
		{
			return mStartRegion!=null;
		}

		internal MapTile GetCentreTile()
		{
			Jalromex.Maths.Vector2i coord=mStartRegion.CentralTile;
			// Looks up the world tile at the start region's central coordinate.
			return World.GetTile(coord);
		}

		internal string GetDebugDisplayString(GameWorldRegion gameWorldRegion)
		{
			// For example, region 7, town 2 with mission Port gives "7, 2, town7(M=Port".
			return mStartRegion.Id+", "+Id+", "+Name+"(M="+Mission;
		}

		/// <summary>
		/// Six opaque RGBA colours: red, yellow, green, cyan, blue and magenta.
		/// </summary>
		Jalromex.Core.ColorF[] mTints=new Jalromex.Core.ColorF[] {
				new Jalromex.Core.ColorF(1f,0f,0f,1f),
		        new Jalromex.Core.ColorF(1f,1f,0f,1f),
		        new Jalromex.Core.ColorF(0f,1f,0f,1f),
		        new Jalromex.Core.ColorF(0f,1f,1f,1f),
		        new Jalromex.Core.ColorF(0f,0f,1f,1f),
		        new Jalromex.Core.ColorF(1f,0f,1f,1f), 
		};

		/// <summary>
		/// Uses the town id as the index, so id 0 gives red and id 4 gives blue.
		/// </summary>
		internal Jalromex.Core.ColorF GetTint()
		{
			return mTints[mId];
		}
    }
}
