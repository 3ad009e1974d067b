/*
 * Holds the generated data for one square of the world grid at integer X, Y and turns it into live
 * world objects. Generation fills it in stages. The constructor samples height and normal from the
 * GameWorld. DetermineTerrain picks a terrain name from slope, height and wetness. SetTree,
 * AddHerb, SetObject and SetCritters record ObjData descriptions. InstantiateObjects later turns
 * those descriptions into WorldObjects, registers them with the world's ObjectManager, and keeps
 * the tree or building and herb instances that UpdateObjects, DrawObjects and the nectar and
 * beat-pulse helpers then work on.
 */
using System;
using System.Collections.Generic;
using Jalromex.Core;
using Jalromex.Maths;

namespace Proteus.World
{

    /// <summary>
    /// This contains both the data about the land at a map tile, and also can update the objects that are on its area.
    /// This class is not concerned with drawing objects. That is the responsibility of the GameWorld and the WorldObject class.
    /// </summary>
    public class MapTile
    {
        /// <summary>
        /// Herb names added through AddHerb, kept alongside mMinorObjects. RemoveObject and
        /// ClearAllObjects(Minor) remove from both lists together so they stay in step.
        /// </summary>
        private List<string> mHerbNames = new List<string>();

        /// <summary>
        /// Set by SetTree. It is null when no tree was set or the major object was cleared, while
        /// ClearTree stores an empty string instead.
        /// </summary>
        public string TreeName
        {
            get { return mTreeName; }
        } private string mTreeName;

        public List<string> HerbNames
        {
            get { return mHerbNames; }
        }

        /// <summary>
        /// Altitude
        /// </summary>
        public float AvgHeight
        {
            get { return mAvgHeight; }
        } private float mAvgHeight;

        public bool IsOnRegionGroupBoundary
        {
            get
            {
                return mIsRegionBoundary;
            }
            set
            {
                mIsRegionBoundary = value;
            }
        }
        bool mIsRegionBoundary;

        /// <summary>
        /// Setting the name also looks up its paint data in the world's init data, so mWorld must
        /// already be assigned. TerrainPaintData stays null until this setter runs, even though
        /// mTerrain starts as "bare".
        /// </summary>
        internal string Terrain
        {
            get
            {
                return mTerrain;
            }
            set
            {
                mTerrain = value;
                mTerrainPaintData = mWorld.WorldInitData.GetTPD(mTerrain);
            }
        }
        private string mTerrain = "bare";

        internal TerrainPaintData TerrainPaintData
        {
            get { return mTerrainPaintData; }
        } private TerrainPaintData mTerrainPaintData;

        internal TerrainAdditionType TerrainAddition
        {
            get { return mTerrainAddition; }
            set { mTerrainAddition = value; }
        } private TerrainAdditionType mTerrainAddition;

        public GameWorldRegion Region
        {
            get { return mGameWorldRegion; }
            set { mGameWorldRegion = value; }
        }
        private GameWorldRegion mGameWorldRegion;

        internal VegetationType Veg
        {
            get { return mVeg; }
            set { mVeg = value; }
        } private VegetationType mVeg;

        /// <summary>
        /// mMinorObjects holds the recorded descriptions. mMinorObjectInstantances holds the
        /// WorldObjects InstantiateObjects creates from them, where one herb description can yield
        /// several instances.
        /// </summary>
        private List<ObjData> mMinorObjects = new List<ObjData>();
        private List<WorldObject> mMinorObjectInstantances = new List<WorldObject>();

        internal WorldObject MajorObject
        {
            get { return mMajorObjectInstance; }
        }
        /// <summary>
        /// The live tree or building created by InstantiateObjects from mMajorObject. Critter
        /// groups are not stored here.
        /// </summary>
        private WorldObject mMajorObjectInstance;

        public string CritterGroupName {
            get { return mCritterGroupName; }
        } private string mCritterGroupName;

        /// <summary>
        /// Description of the single major object. SetObject replaces it rather than adding a
        /// second one.
        /// </summary>
        ObjData mMajorObject;
        /// <summary>
        /// The terrain's normal vector
        /// </summary>
        public Vector3f Normal
        {
            get { return mNormal; }
        } private Vector3f mNormal;

        public GameWorld World
        {
            get { return mWorld; }
        } private GameWorld mWorld;



        /// <summary>
        /// Thresholds used by DetermineTerrain and the soil tests. The level values are compared
        /// with AvgHeight, and CLIFF_SLOPE is in degrees as returned by NormalToSlope.
        /// </summary>
        public const float HIGHLAND_LEVEL = 4.0f;
        public const float SNOW_LEVEL = 6.0f;
        public const float CLIFF_SLOPE = 27.0f;
        public const float WATER_LEVEL_FUZZ = 0.005f;
        public const float BEACH_MAX_Z = 0.15f;

        public int X { get { return mX; } } private int mX;
        public int Y { get { return mY; } } private int mY;
        public Vector2i Pos { get { return new Vector2i(mX, mY); } }

        /// <summary>
        /// Seed for the tile's fixed random placement. Each placement helper that takes no
        /// generator builds a new one from it.
        /// </summary>
        public int LocalSeed { get { return mLocalSeed; } } private int mLocalSeed;
        float mVisitationTime = 0.0f;

        /// <summary>
        /// Bit flags combined with |. All sets every bit of a non-negative int.
        /// </summary>
        [Flags]
        internal enum BiomePaintFlags
        {
            None = 0,
            Grass = 0x01,
            Tree = 0x02,
            All = 0x7fffffff
        };


        /// <summary>
        /// Created by InstantiateObjects only when a herb that can ever carry nectar is placed, so
        /// it stays null on tiles without one.
        /// </summary>
        List<Herb> mNectarSources;

        /// <summary>
        /// Wetness
        /// </summary>
        float mWetness;

        public float VisitationTime
        {
            get
            {
                return mVisitationTime;
            }
            set
            {
                mVisitationTime = value;
            }
        }

        /// <summary>
        /// A map tile, with limited internal logic.
        /// </summary>
        internal MapTile(GameWorld world, int x, int y, int localSeed)
        {
            mLocalSeed = localSeed;
            mX = x;
            mY = y;
            mWorld = world;
            mAvgHeight = mWorld.GetTileCentreTerrainHeight(new Vector2i(x, y));
            mNormal = mWorld.GenerateTileNormal(new Vector2i(x, y));
            mVeg = VegetationType.None;
        }


        /// <summary>
        /// Recomputed from the stored normal on each access.
        /// </summary>
        public float Slope
        {
            get
            {
                float slope = NormalToSlope(mNormal);
                return slope;
            }
        }

        /// <summary>
        /// Gives the angle between the normal and vertical in degrees, via the arc cosine of Z. For
        /// a unit normal, (0,0,1) gives 0, and a Z of about 0.891 gives about 27, the CLIFF_SLOPE
        /// threshold. A Z outside [-1, 1] makes Math.Acos return NaN.
        /// </summary>
        public static float NormalToSlope(Vector3f normal)
        {
            float slope = (float)(Math.Acos(normal.Z) * 180.0 / Math.PI);
            return slope;
        }


        /// <summary>
        /// The centre is half a unit in from the corner, so tile (3, 7) gives (3.5, 7.5).
        /// </summary>
        internal Vector2f GetCentrePosXY()
        {
            float tilex = X + 0.5f;
            float tiley = Y + 0.5f;
            return new Vector2f(tilex, tiley);
        }

        /// <summary>
        /// The same centre point, with Z read from the terrain height at that spot.
        /// </summary>
        internal Vector3f GetCentrePos()
        {
            float tilex = X + 0.5f;
            float tiley = Y + 0.5f;
            return new Vector3f(tilex, tiley, mWorld.GetTerrainHeight(tilex, tiley));
        }


        /// <summary>
        /// The corner at the tile's integer coordinates, with Z from the terrain there.
        /// </summary>
        internal Vector3f GetCornerPos()
        {
            float tilex = X;
            float tiley = Y;
            return new Vector3f(tilex, tiley, mWorld.GetTerrainHeight(tilex, tiley));
        }

        /// <summary>
        /// Starts a new generator from LocalSeed on each call instead of using the world's shared
        /// RNG.
        /// </summary>
        internal Vector3f GetFixedRandomPosOnTile(float margin)
        {
            WwRandom rng = new WwRandom(mLocalSeed);
            return GetFixedRandomPosOnTile(rng, margin);
        }

        /// <summary>
        /// Each axis is corner + margin + (1 - margin) * r. With margin 0.1 and r between 0 and 1,
        /// x falls between X + 0.1 and X + 1.0. Passing the generator in lets callers draw a series
        /// of points from one seed.
        /// </summary>
        internal Vector3f GetFixedRandomPosOnTile(WwRandom rng, float margin)
        {
            float rx = X + margin + (1.0f - margin) * rng.RandomFloat();
            float ry = Y + margin + (1.0f - margin) * rng.RandomFloat();
            return new Vector3f(rx, ry, mWorld.GetTerrainHeight(rx, ry));
        }

        /// <summary>
        /// The clump centre uses radius as its margin, which keeps it at least radius from the
        /// tile's low X and Y edges. Each point then starts from a vector built from a random angle
        /// in [0, 2π).
        /// </summary>
        List<Vector3f> GetFixedRandomClumpListOnTile(float radius, int count)
        {
            WwRandom rng = new WwRandom(mLocalSeed);
            Vector3f centre = GetFixedRandomPosOnTile(rng, radius);
            List<Vector3f> result = new List<Vector3f>();
            for (int i = 0; i < count; ++i)
            {
                Vector3f clump = new Vector3f((float)(rng.NextDouble() * Math.PI * 2.0));
                // Squaring a random fraction before scaling pulls points toward the centre. A
                // fraction of 0.5 gives a quarter of the radius.
                clump *= (float)Math.Pow(rng.NextDouble(), 2.0) * radius;
                clump += centre;
                // Z is replaced by the terrain height at the point's new X and Y.
                clump.Z = mWorld.GetTerrainHeight(clump.X, clump.Y);
                result.Add(clump);
            }
            return result;
        }

        /// <summary>
        /// Sharing one generator makes the points successive draws rather than repeats of the first
        /// point.
        /// </summary>
        internal List<Vector3f> GetFixedRandomPosListOnTile(float margin, int count)
        {
            WwRandom rng = new WwRandom(mLocalSeed);
            List<Vector3f> result = new List<Vector3f>();
            for (int i = 0; i < count; ++i)
            {
                result.Add(GetFixedRandomPosOnTile(rng, margin));
            }
            return result;
        }

        /// <summary>
        /// Reaches the world through Region, so the tile must already belong to a region. The
        /// overload that takes a world works without one.
        /// </summary>
        internal List<MapTile> GetNeighbours(bool eightWay)
        {
            Utils.Assert(Region != null);
            return GetNeighbours(Region.World, eightWay);
        }

        /// <summary>
        /// Four-way order is left, right, down, up, and eightWay appends the diagonals. Off-map
        /// positions are skipped, so tile (0, 0) gets 2 neighbours four-way and 3 eight-way.
        /// </summary>
        internal List<MapTile> GetNeighbours(GameWorld world, bool eightWay)
        {
            List<MapTile> result = new List<MapTile>();
            AddIfPosValid(world, X - 1, Y, result);
            AddIfPosValid(world, X + 1, Y, result);
            AddIfPosValid(world, X, Y - 1, result);
            AddIfPosValid(world, X, Y + 1, result);
            if (eightWay)
            {
                AddIfPosValid(world, X - 1, Y + 1, result);
                AddIfPosValid(world, X + 1, Y - 1, result);
                AddIfPosValid(world, X - 1, Y - 1, result);
                AddIfPosValid(world, X + 1, Y + 1, result);
            }
            return result;
        }

        /// <summary>
        /// The world is a WorldSize by WorldSize square indexed from 0.
        /// </summary>
        public static void AddIfPosValid(GameWorld world, int x, int y, List<MapTile> result)
        {
            if (x >= 0 && x < world.WorldSize && y >= 0 && y < world.WorldSize)
            {
                result.Add(world.GetTile(x, y));
            }
        }

        internal ObjData SetObject(ObjData.Class objclass, string typename, Vector2f pos, float angle)
        {
            ObjData result = new ObjData(objclass, typename, pos, angle);
            SetObject(result);
            return result;
        }

        internal ObjData SetObject(ObjData.Class objclass, string typename, ObjData.Pos pos, ObjData.Angle angle)
        {
            ObjData result = new ObjData(objclass, typename, pos, angle);
            SetObject(result);
            return result;
        }

        /// <summary>
        /// A major description first goes through ClearAllObjects, which drops the old one,
        /// TreeName and any Unroadable marking. The new entry's BlocksRoads can then set Unroadable
        /// again. Minor descriptions accumulate. The database entry for the name decides the road
        /// marking in both cases.
        /// </summary>
        internal void SetObject(ObjData od)
        {
            if (od.mClass == ObjData.Class.Major)
            {
                ClearAllObjects(od.mClass);
                mMajorObject = od;
            }
            else
            {
                mMinorObjects.Add(od);
            }
            WorldDatabaseItem container = mWorld.WorldDatabase.GetItem(od.mName);
            if (container.BlocksRoads)
            {
                TerrainAddition = TerrainAdditionType.Unroadable;
            }
        }


        /// <summary>
        /// Removing a major object ignores the name and clears whatever is set. Removing a minor
        /// one drops every description and herb name that matches.
        /// </summary>
        private void RemoveObject(ObjData.Class objclass, string name)
        {
            if (objclass == ObjData.Class.Major)
            {
                ClearAllObjects(objclass);
            }
            else
            {
                mMinorObjects.RemoveAll(x => x.mName == name);
                mHerbNames.RemoveAll(x => x == name);
            }
        }

        /// <summary>
        /// Only an Unroadable addition is reset, so other terrain additions survive clearing the
        /// major object. Other class values change nothing.
        /// </summary>
        internal void ClearAllObjects(ObjData.Class objclass)
        {
            if (objclass == ObjData.Class.Major)
            {
                mMajorObject = null;
                mTreeName = null;
                if (TerrainAddition == TerrainAdditionType.Unroadable)
                {
                    TerrainAddition = TerrainAdditionType.None;
                }
            }
            else if (objclass == ObjData.Class.Minor)
            {
                mHerbNames.Clear();
                mMinorObjects.Clear();
            }
        }

        internal bool HasObject(ObjData.Class objclass)
        {
            if (objclass == ObjData.Class.Major)
            {
                return mMajorObject != null;
            }
            return mMinorObjects.Count > 0;
        }

        internal void ClearObjects()
        {
            ClearAllObjects(ObjData.Class.Minor);
            ClearAllObjects(ObjData.Class.Major);
        }


        public void ClearTree()
        {
            // call it empty instead of null, because null is ambiguous, being a problem if never set
            // due to an omitted script property, we wouldn't notice the problem!
            mTreeName = "";
        }

        /// <summary>
        /// mTreeName is assigned after SetObject because clearing the previous major object inside
        /// it resets the tree name to null.
        /// </summary>
        public void SetTree(string treeName)
        {
            SetObject(ObjData.Class.Major, treeName, ObjData.Pos.Random, ObjData.Angle.Random);
            mTreeName = treeName;
        }


        /// <summary>
        /// Replaces every minor description with this single herb.
        /// </summary>
        public void SetHerb(string herbName)
        {
            ClearAllObjects(ObjData.Class.Minor);
            AddHerb(herbName);
        }


        internal List<Herb> NectarSources
        {
            get
            {
                return mNectarSources;
            }
        }

        /// <summary>
        /// Gathers the major description, the minor ones and, when SetCritters gave a name, a
        /// critter group at the tile centre. It then creates a WorldObject per database item type
        /// and adds each to the world's ObjectManager. Each call creates fresh instances and
        /// appends them to the tile's lists, so calling it twice gives a second set.
        /// </summary>
        internal void InstantiateObjects()
        {
            List<ObjData> objs = new List<ObjData>();
            if (mMajorObject != null)
            {
                objs.Add(mMajorObject);
            }
            objs.AddRange(mMinorObjects);

            // This critter description is built only for this pass and is not kept in
            // mMajorObject.
            if(mCritterGroupName != null)
            {
                objs.Add(new ObjData(ObjData.Class.Major, mCritterGroupName, ObjData.Pos.Centre, ObjData.Angle.Random));
            }

            foreach (ObjData od in objs)
            {
                WorldDatabaseItem dbItem = mWorld.WorldDatabase.GetItem(od.mName);
                WorldObject worldObject = null;

                if (dbItem is WDBI_Herb)
                {
                    WDBI_Herb wdbiHerb = dbItem as WDBI_Herb;
                    // The herb count comes from the world's shared RNG, while the positions come
                    // from the tile's own seed.
                    int count = wdbiHerb.GetNumOnTile(mWorld.RNG);
                    List<Vector3f> positions;
                    // Clumping herbs gather around one point within the item's ClumpRadius. Others
                    // scatter across the tile with a fixed 0.1 margin.
                    if (wdbiHerb.GrowsInClumps)
                    {
                        positions = GetFixedRandomClumpListOnTile(wdbiHerb.ClumpRadius, count);
                    }
                    else
                    {
                        positions = GetFixedRandomPosListOnTile(0.1f, count);
                    }

                    bool isNectarSource = wdbiHerb.HasNectarEver();
                    // The list is created lazily on the first nectar-bearing herb.
                    if(isNectarSource && mNectarSources == null)
                    {
                        mNectarSources = new List<Herb>();
                    }

                    foreach (Vector3f pos in positions)
                    {
                        worldObject = new Herb(od.mName, pos, mWorld);
                        mWorld.ObjectManager.AddObject(worldObject);
                        mMinorObjectInstantances.Add(worldObject);
                        (worldObject as Herb).SitInGround();
                        if(isNectarSource)
                        {
                            mNectarSources.Add(worldObject as Herb);
                        }
                    }
                }
                else if (dbItem is WDBI_Tree)
                {
                    // Uses the description's local position and altitude, not the tile's fixed
                    // random position.
                    Vector3f pos = GetObjPosOnTerrain(od);
                    worldObject = new Tree(od.mName, pos, mWorld);
                    worldObject.FacingAngle = od.mAngle;
                    mWorld.ObjectManager.AddObject(worldObject);
                    mMajorObjectInstance = worldObject;

                    // Giant trees are also recorded as interesting objects under the GiantTree
                    // type.
                    if ((worldObject as Tree).IsGiant)
                    {
                        mWorld.InterestingObjectManager.AddObject(SpecialObjectType.GiantTree, worldObject);
                    }

                }
                else if (dbItem is WDBI_Building)
                {
                    Vector3f pos = GetObjPosOnTerrain(od);
                    // The special type picks the class and whether the building goes to
                    // InterestingObjectManager. Signposts, season gates and the default case are
                    // not registered there. A signpost's description must be a SignpostObjData to
                    // supply its sign data.
                    switch ((dbItem as WDBI_Building).Special)
                    {
                        case SpecialObjectType.TownBlock:
                            worldObject = new Broch(od.mName, pos, mWorld);
                            mWorld.InterestingObjectManager.AddObject(worldObject);
                            break;
                        case SpecialObjectType.Memorial:
                            worldObject = new Memorial(od.mName, pos, mWorld);
                            mWorld.InterestingObjectManager.AddObject(worldObject);
                            break;
                        case SpecialObjectType.SpiritStatue:
                            worldObject = new SpiritStatue(od.mName, pos, mWorld);
                            (worldObject as SpiritStatue).SetVariant(od.mVariant);
                            mWorld.InterestingObjectManager.AddObject(worldObject);
                            break;
                        case SpecialObjectType.Bonfire:
                            worldObject = new Bonfire(od.mName, pos, mWorld);
                            mWorld.InterestingObjectManager.AddObject(worldObject);
                            break;
                        case SpecialObjectType.Signpost:
                            worldObject = new Signpost(od.mName, pos, mWorld);
                            (worldObject as Signpost).SetDirections((od as SignpostObjData).mSignData);
                            break;
                        case SpecialObjectType.SeasonGate:
                            worldObject = new Building(od.mName, pos, mWorld);
                            worldObject.SetPossibleSeasonTrigger();
                            break;
                        case SpecialObjectType.SeasonGateClue:
                            worldObject = new Building(od.mName, pos, mWorld);
                            worldObject.SetSeasonTriggerClue();
                            (worldObject as Building).EnablePassingSound();
                            mWorld.InterestingObjectManager.AddObject(worldObject);
                            break;
                        case SpecialObjectType.Home:
                            worldObject = new Building(od.mName, pos, mWorld);
                            mWorld.InterestingObjectManager.AddObject(worldObject);
                            break;
                        default:
                            worldObject = new Building(od.mName, pos, mWorld);
                            break;
                    }
                    // Every building type then gets the stored angle, goes into ObjectManager and
                    // becomes the tile's major instance.
                    worldObject.FacingAngle = od.mAngle;
                    mWorld.ObjectManager.AddObject(worldObject);
                    mMajorObjectInstance = worldObject;
                }
                else if (dbItem is WDBI_CritterGroup)
                {
                    // Critter groups go only into ObjectManager, so this tile's update and draw
                    // loops do not reach them.
                    Vector3f pos = GetObjPosOnTerrain(od);
                    worldObject = new CritterGroup(od.mName, pos, mWorld);
                    worldObject.FacingAngle = od.mAngle;
                    mWorld.ObjectManager.AddObject(worldObject);
                }

                // A negative town id means the object has no owning town.
                if (worldObject != null && od.mOwningTownId >= 0)
                {
                    worldObject.SetOwningTown(od.mOwningTownId);
                }
            }
        }

        /// <summary>
        /// The local position is an offset from the tile's corner. The point is dropped onto the
        /// terrain surface and then raised by the description's altitude. Example: tile (4, 9),
        /// local (0.5, 0.25) and altitude 0.2 give X 4.5, Y 9.25 and the terrain height plus 0.2.
        /// </summary>
        private Vector3f GetObjPosOnTerrain(ObjData od)
        {
            Vector3f pos = new Vector3f(X + od.mLocalPos.X, Y + od.mLocalPos.Y);

            mWorld.MoveToTerrainSurface(ref pos);
            pos.Z += (od.mAltitude); // offset for specific object

            return pos;
        }


        internal void TestTweak()
        {
            for (int i = 0; i < mNectarSources.Count; ++i)
            {
                Herb nectar = mNectarSources[i];
                nectar.Tweak();

            }
        }

        internal float CountFractionOfUntrampledFlowers()
        {
            return 1.0f;
        }

        internal void AddVisitationTime(float time)
        {
            mVisitationTime += time;
        }

        /// <summary>
        /// Collects TreeName from up to eight surrounding tiles and skips nulls. A tile cleared
        /// with ClearTree contributes an empty string.
        /// </summary>
        internal List<string> GetNeighbouringTrees()
        {
            List<string> result = new List<string>();
            List<MapTile> neighbours = GetNeighbours(true);
            foreach (MapTile tile in neighbours)
            {
                if (tile.TreeName != null)
                {
                    result.Add(tile.TreeName);
                }
            }
            return result;
        }

        /// <summary>
        /// Concatenates the herb names of all eight-way neighbours, keeping duplicates.
        /// </summary>
        internal List<string> GetNeighbouringHerbs()
        {
            List<string> result = new List<string>();
            List<MapTile> neighbours = GetNeighbours(true);
            foreach (MapTile tile in neighbours)
            {
                if (tile.HerbNames != null)
                {
                    result.AddRange(tile.HerbNames);
                }
            }
            return result;
        }

        /// <summary>
        /// Checks run in order and the first match wins: steep slopes are bare even at sea level,
        /// then ocean below WATER_LEVEL_FUZZ, beach below BEACH_MAX_Z, and snow above SNOW_LEVEL.
        /// Otherwise the name is "soil" plus four letters for wetness (W/A), depth (D/S), lime
        /// (L/E) and mildness (M/C). Example: slope 10°, height 2.0 and wetness 10 give "soilWDLM".
        /// Wetness must be set before this runs.
        /// </summary>
        internal void DetermineTerrain()
        {
            if (Slope > CLIFF_SLOPE)
            {
                Terrain = "bare";
                return;
            }

            if (AvgHeight < WATER_LEVEL_FUZZ)
            {
                Terrain = "ocean";
                return;
            }

            if (AvgHeight < BEACH_MAX_Z)
            {
                Terrain = "beach";
                return;
            }
            if (AvgHeight > SNOW_LEVEL)
            {
                // Slopes under 12 degrees give the deeper "snow2" cover.
                Terrain = IsDeepSoil() ? "snow2" : "snow1";
                return;
            }

            string terrain = "soil";
            terrain += IsWetSoil() ? "W" : "A";
            terrain += IsDeepSoil() ? "D" : "S";
            terrain += IsLimeySoil() ? "L" : "E";
            terrain += IsMildSoil() ? "M" : "C";
            Terrain = terrain;
        }

        /// <summary>
        /// Reads the value stored by SetSoilWetness, which is zero until that is called.
        /// </summary>
        public bool IsWetSoil()
        {
            return mWetness > 9.0f;
        }

        /// <summary>
        /// Soil counts as deep on slopes under 12 degrees.
        /// </summary>
        public bool IsDeepSoil()
        {
            return Slope < 12.0f;
        }

        public bool IsLimeySoil()
        {
            return true;
        }

        public bool IsMildSoil()
        {
            return AvgHeight < HIGHLAND_LEVEL;
        }

        public bool IsInForest()
        {
            return TreeName != null;
        }

        /// <summary>
        /// Compares a candidate plant with each herb already on the tile. Every existing herb,
        /// conflicting or not, can set existingHerbInhibitsTrees. Herbs whose seasons overlap the
        /// candidate map to their strength on this tile, and a name listed twice just overwrites
        /// its entry. Each stored name must resolve to a WDBI_Herb.
        /// </summary>
        internal Dictionary<string, float> GetConflictingExistingHerbs(string plantName, out bool existingHerbInhibitsTrees)
        {
            WorldDatabaseItem item = mWorld.WorldDatabase.GetItem(plantName);
            existingHerbInhibitsTrees = false;
            Dictionary<string, float> conflicts = new Dictionary<string, float>();
            foreach (string herbName in mHerbNames)
            {
                WDBI_Herb existingHerb = (mWorld.WorldDatabase.GetItem(herbName) as WDBI_Herb);
                existingHerbInhibitsTrees |= existingHerb.InhibitsTrees;
                bool conflicting = existingHerb.OverlapsSeasons(item);
                if (conflicting)
                {
                    conflicts[herbName] = existingHerb.GetStrengthAt(this);
                }
            }
            return conflicts;
        }

        /// <summary>
        /// Records the description and the name together so that the herb-name queries and the
        /// object list agree.
        /// </summary>
        internal void AddHerb(string herbName)
        {
            SetObject(ObjData.Class.Minor, herbName, ObjData.Pos.Random, ObjData.Angle.Zero);
            mHerbNames.Add(herbName);
        }

        internal void RemoveHerb(string herbName)
        {
            RemoveObject(ObjData.Class.Minor, herbName);
            mHerbNames.Remove(herbName);
        }

        /// <summary>
        /// When terrain outline is produced, this value will be used for wetness
        /// </summary>
        public float Wetness
        {
            get
            {
                return mWetness;
            }
        }

        internal void SetSoilWetness(float p)
        {
            mWetness = p;
        }

        /// <summary>
        /// The name is only stored here. InstantiateObjects turns it into a critter group at the
        /// tile centre.
        /// </summary>
        internal void SetCritters(string animalName)
        {
            mCritterGroupName = animalName;
        }


        /// <summary>
        /// Appends to the caller's list, without clearing it, the herbs that have nectar right now.
        /// Tiles without nectar herbs add nothing.
        /// </summary>
        internal void AddNectarSourcesForCurrentSeason(List<Herb> nectarSources)
        {
            if(NectarSources != null)
            {
                for (int i = 0; i < NectarSources.Count; ++i)
                {
                    Herb nectarSource = NectarSources[i];
                    if(nectarSource.HasNectarNow())
                    {
                        nectarSources.Add(nectarSource);
                    }
                }
            }
        }

        /// <summary>
        /// Each object updates its graphics before its logic, with the major object first. Only
        /// instances created by InstantiateObjects are reached.
        /// </summary>
        internal void UpdateObjects (float timeDelta)
        {
            if (mMajorObjectInstance != null)
            {
                mMajorObjectInstance.UpdateGraphics(timeDelta);
                mMajorObjectInstance.Update(timeDelta);
            }

            for (int i = 0; i < mMinorObjectInstantances.Count; ++i)
            {
                WorldObject minorObject = mMinorObjectInstantances[i];
                minorObject.UpdateGraphics(timeDelta);
                minorObject.Update(timeDelta);
            }
        }

        /// <summary>
        /// Draws the major instance before the herb instances.
        /// </summary>
        internal void DrawObjects()
        {
            if (mMajorObjectInstance != null)
            {
                mMajorObjectInstance.Draw();
            }

            for (int i = 0; i < mMinorObjectInstantances.Count; ++i)
            {
                mMinorObjectInstantances[i].Draw();
            }
        }

        /// <summary>
        /// Picks herb instances by index. A positive mod takes every mod-th one, a negative mod
        /// takes all but every |mod|-th one, and zero takes none. With mod 3, indices 0, 3 and 6
        /// pulse; with -3, indices 1, 2, 4 and 5 do. Each chosen herb receives its distance from
        /// centrePos in the XY plane, and non-herb instances are skipped.
        /// </summary>
        internal void ApplySummerBeatPulse(Vector2f centrePos, float maxValue, int mod, bool beat)
        {
            for (int i = 0; i < mMinorObjectInstantances.Count; ++i)
            {
                if( (mod > 0 && (i%mod == 0)) || ((mod < 0 && (i%(-mod) != 0))))
                {
                    Herb herb = mMinorObjectInstantances[i] as Herb;
                    if (herb != null)
                    {
                        float distance = (centrePos - herb.Position.XY).Length;
                        herb.SetSummerBeatPulse(maxValue, distance, beat);
                    }
                }

            }
        }
    }
}
